/*
 * Classifies a movement vector as a swipe along its dominant axis once it reaches
 * ManipulationThreshold (100) in either direction, inclusive. Ties between |x| and |y| count as
 * vertical, and negative y maps to SwipeUp. x = -150, y = 40 gives SwipeLeft, while x = 60, y = 80
 * gives no gesture because 80 is under the threshold.
 */
using System;

namespace Bradano.Meps.XPlat.Media.Interaction
{
    internal static class Gestures
    {
        internal const int ManipulationThreshold = 100;

        internal static bool TryDetectSwipeGesture(double x, double y, out Gesture? gesture)
        {
            if (Math.Abs(x) > Math.Abs(y))
            {
                if (x <= -ManipulationThreshold)
                {
                    gesture = Gesture.SwipeLeft;
                    return true;
                }
                else if (x >= ManipulationThreshold)
                {
                    gesture = Gesture.SwipeRight;
                    return true;
                }
            }
            else
            {
                if (y <= -ManipulationThreshold)
                {
                    gesture = Gesture.SwipeUp;
                    return true;
                }
                else if (y >= ManipulationThreshold)
                {
                    gesture = Gesture.SwipeDown;
                    return true;
                }
            }

            gesture = default;
            return false;
        }
    }
}
