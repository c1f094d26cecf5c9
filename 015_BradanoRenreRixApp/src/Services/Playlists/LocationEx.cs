/*
 * Turns a stored MediatorLocation into a MediaKey.Builder for a chosen media type, so a saved
 * location can be resolved back to a media key.
 */
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.Meps.XPlat.Http;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.Services.Playlists
{
    public static class LocationEx
    {
        public static MediaKey.Builder ToMediaKeyBuilder(
            this MediatorLocation location,
            MediaType mediaType)
        {
            // A missing language or track becomes -1, while a missing issue tag or document id
            // becomes 0; for example, a location with no Track gives Track = -1.
            var mediaKeyBuilder = new MediaKey.Builder
            {
                KeySymbol = location.KeySymbol,
                MepsLanguage = (int?)location.MepsLanguage ?? -1,
                Track = (int?)location.Track ?? -1,
                IssueTagNumber = (int?)location.IssueTagNumber ?? 0,
                MepsDocumentId = (int?)location.MepsDocumentId ?? 0,
                MediaType = mediaType
            };
            return mediaKeyBuilder;
        }
    }
}
