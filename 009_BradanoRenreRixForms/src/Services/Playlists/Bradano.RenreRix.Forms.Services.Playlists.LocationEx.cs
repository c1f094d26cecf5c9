using Bradano.RenreRix.Meps.JWMedia;
using Bradano.Meps.RenreRix.Userdata.Locations;

namespace Bradano.RenreRix.Forms.Services.Playlists
{
    /// <summary>
    /// Convenience methods for dealing with locations.
    /// </summary>
    public static class LocationEx
    {
        /// <summary>
        /// Converts a location to a media key builder.
        /// </summary>
        /// <param name="location">Location/locatable item.</param>
        /// <param name="mediaType">Media type the media key should represent.</param>
        /// <returns>Media key builder.</returns>
        public static MediaKey.Builder ToMediaKeyBuilder(
            this MediatorLocation location,
            MediaType mediaType) =>
        new MediaKey.Builder
        {
            KeySymbol = location.KeySymbol,
            MepsLanguage = (int?)location.MepsLanguage ?? -1,
            Track = (int?)location.Track ?? -1,
            IssueTagNumber = (int?)location.IssueTagNumber ?? 0,
            MepsDocumentId = (int?)location.MepsDocumentId ?? 0,
            MediaType = mediaType,
        };
    }
}
