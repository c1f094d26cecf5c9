namespace Bradano.Meps.XPlat.Media.Widgets
{
    /// <summary>
    /// Where a tooltip shows relative to the point it is shown for.
    /// </summary>
    public enum TooltipPosition
    {
        Above,
        Below,
    }
}
