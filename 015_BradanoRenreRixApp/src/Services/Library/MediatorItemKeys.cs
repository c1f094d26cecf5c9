using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Mediator;
using MediatorMediaType = Bradano.Meps.Mediator.Entity.MediaType;

namespace Bradano.RenreRix.App.Services.Library
{
    public static class MediatorItemKeys
    {
        /// <summary>
        /// The key a mediator item's download is installed and kept under: the mediator's key, which
        /// leaves the media type undefined, with the item's own type.
        /// </summary>
        public static MediaKey.Builder ToInstalledMediaKey(this Bradano.Meps.Mediator.Entity.IMediaItem mediatorItem, IMepsUnit mepsUnit)
        {
            var mediaKeyBuilder = mediatorItem.ToMediaKey(mepsUnit);
            mediaKeyBuilder.MediaType = mediatorItem.Type == MediatorMediaType.Audio ? MediaType.Audio : MediaType.Video;
            return mediaKeyBuilder;
        }
    }
}
