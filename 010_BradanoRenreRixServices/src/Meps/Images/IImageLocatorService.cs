/*
 * Declares image lookup for publications and catalog items. LocateImage overloads take a logical
 * size and return an observable string, optionally for one ImageType. OpenBestImage variants
 * return a stream for a document, a Bible chapter or a mediator location, optionally narrowed by a
 * playlist marker.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Services.Meps.Images
{
    public interface IImageLocatorService
    {
        /// <summary>
        /// The size is in logical units; IGraphicsService.PixelScale is the factor to physical
        /// pixels.
        /// </summary>
        IObservable<string> LocateImage(IPublicationCard pubCard, SizeF desiredLogicalSize);

        IObservable<string> LocateImage(IPublicationCard pubCard, SizeF desiredLogicalSize, ImageType imageType);

        IObservable<string> LocateImage(ICatalogPublication catalogItem, SizeF desiredLogicalSize);

        Task<bool> CheckHasImageTypeAsync(IPublicationCard pubCard, ImageType imageType);

        Task<Stream> OpenBestImageAsync(PublicationLocation publication, DocumentLocation document, PlaylistItemParagraphMarker marker = null);

        Task<Stream> OpenBestImageAsync(PublicationLocation publication, BibleChapterLocation chapter, PlaylistItemVerseMarker marker = null);

        IObservable<Stream> OpenBestImage(MediatorLocation location);
    }
}
