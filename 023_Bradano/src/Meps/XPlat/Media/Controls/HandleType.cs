namespace Bradano.Meps.XPlat.Media.Controls
{
    /// <summary>
    /// The draggable parts of the range seek bar: the two trim handles and the playhead.
    /// </summary>
    public enum HandleType
    {
        Left,
        Right,
        PositionBar,
    }
}
