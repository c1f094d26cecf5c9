namespace Bradano.Meps.XPlat.Media.Interaction
{
    /// <summary>
    /// Gestures the recognizer reports on the player.
    /// </summary>
    public enum Gesture
    {
        TapOneFinger,
        TapTwoFingers,
        SwipeLeft,
        SwipeRight,
        SwipeUp,
        SwipeDown,
    }
}
