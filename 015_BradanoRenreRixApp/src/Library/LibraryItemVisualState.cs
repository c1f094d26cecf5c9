namespace Bradano.RenreRix.App.Library
{
    /// <summary>
    /// How a library item's download button is shown. Available is a publication whose installed
    /// copy has an update; UpdateAvailable the same for media.
    /// </summary>
    public enum LibraryItemVisualState
    {
        Idle,
        Preparing,
        Downloading,
        Installing,
        Installed,
        NotInstalled,
        Available,
        UpdateAvailable,
    }
}
