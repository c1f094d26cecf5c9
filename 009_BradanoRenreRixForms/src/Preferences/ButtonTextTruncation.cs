namespace Bradano.RenreRix.Forms.Preferences
{
    /// <summary>
    /// Where a button's text that does not fit is cut short.
    /// </summary>
    public enum ButtonTextTruncation
    {
        Middle,
    }
}
