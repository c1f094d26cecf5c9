namespace Bradano.RenreRix.App.Strings
{
    /// <summary>
    /// Texts of the playlist page's coaching tips, kept with the app's texts in AppResources.resx.
    /// </summary>
    public static class GeneralStrings
    {
        public static string message_playlist_thumbnail_missing => AppResources.ResourceManager.GetString(nameof(message_playlist_thumbnail_missing), AppResources.Culture);

        public static string network_status_override_tip_title => AppResources.ResourceManager.GetString(nameof(network_status_override_tip_title), AppResources.Culture);

        public static string network_status_override_tip_description => AppResources.ResourceManager.GetString(nameof(network_status_override_tip_description), AppResources.Culture);
    }
}
