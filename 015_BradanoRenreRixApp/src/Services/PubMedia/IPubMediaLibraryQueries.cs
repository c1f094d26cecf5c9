/*
 * Declares lookups that resolve media files for many kinds of key: a Mediator item or location, a
 * Bible chapter or book, multimedia entities, a track, a document, a catalog publication, or a
 * whole publication. Each query takes a dialog interaction view model and an IConditionalExecutor
 * guard with its key and returns the matching media files asynchronously. QueryJwpub differs by
 * returning a single Uri instead of a list of files.
 */
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaType = Bradano.RenreRix.Meps.JWMedia.MediaType;

namespace Bradano.RenreRix.App.Services.PubMedia
{
    public interface IPubMediaLibraryQueries
    {
        Task<IEnumerable<IMediaFile>> Query(IMediaItem mediatorItem,
            IDialogInteractionViewModel interactions, IConditionalExecutor guard);

        /// <summary>
        /// The chapter query takes the language as a plain int.
        /// </summary>
        Task<IEnumerable<IMediaFile>> Query(ChapterLocation bibleChapter, int language,
            IDialogInteractionViewModel interactions, IConditionalExecutor guard);
        Task<IEnumerable<IMediaFile>> Query(IPublicationKey bibleKey,
            BookNumber bookNumber,
            IDialogInteractionViewModel interactions, IConditionalExecutor guard);
        Task<IEnumerable<IMediaFile>> Query(MediatorLocation location,
            MediaType mediaType, IDialogInteractionViewModel interactions,
            IConditionalExecutor guard);
        Task<IEnumerable<IMediaFile>> Query(Multimedia multimedia,
            IDialogInteractionViewModel interactions, IConditionalExecutor guard);
        Task<IEnumerable<IMediaFile>> Query(ExtractMultimedia multimedia,
            IDialogInteractionViewModel interactions, IConditionalExecutor guard);
        /// <summary>
        /// The publication variation is optional and falls back to its type's default value.
        /// </summary>
        Task<IEnumerable<IMediaFile>> Query(TrackNumber track,
            IPublicationKey publicationKey, IDialogInteractionViewModel interactions,
            IConditionalExecutor guard,
            PublicationVariation publicationVariation = default);
        /// <summary>
        /// The two document overloads take either a DocumentLocation with a publication key or a
        /// raw int document id with a catalog publication.
        /// </summary>
        Task<IEnumerable<IMediaFile>> Query(DocumentLocation documentId,
            IPublicationKey publicationKey,
            IDialogInteractionViewModel interactions, IConditionalExecutor guard);
        Task<IEnumerable<IMediaFile>> Query(int documentId,
            Bradano.Meps.RenreRix.Catalog.ICatalogPublication targetPub,
            IDialogInteractionViewModel interactions, IConditionalExecutor guard);
        /// <summary>
        /// Publication-wide query with no narrower key than the publication itself.
        /// </summary>
        Task<IEnumerable<IMediaFile>> QueryPublicationMedia(IPublicationKey publicationKey, IDialogInteractionViewModel interactions, IConditionalExecutor guard);

        Task<System.Uri> QueryJwpub(IPublicationKey publicationKey, IDialogInteractionViewModel interactions, IConditionalExecutor guard);
    }
}
