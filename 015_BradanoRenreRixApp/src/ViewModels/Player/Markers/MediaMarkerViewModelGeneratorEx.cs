using System.Collections.Generic;
using System.Linq;
using Validation;

using Bradano.Meps.Jwpub.Entity;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    /// <summary>
    /// Provides generation of marker view models from editions, 
    /// hiding the details about internal use of the edition.
    /// </summary>
    public static class MediaMarkerViewModelGeneratorEx
    {
        /// <summary>
        /// Generates media marker view models for the current edition and the given media key.
        /// </summary>
        public static IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(
            this IMediaMarkerViewModelGenerator generator,
            IPublication publication,
            MediaKey mediaKey)
        {
            // Both checks throw before any lookup, so a null publication or key fails at once
            // rather than returning an empty sequence.
            Requires.NotNull(publication, nameof(publication));
            Requires.NotNull(mediaKey, nameof(mediaKey));

            var edition = publication.GetDocument(mediaKey);
            // A publication with no document for this media key yields no markers instead of an
            // error, so callers can always enumerate the result.
            if (edition == null)
            {
                return Enumerable.Empty<JwpubParagraphMarkerViewModel>();
            }

            // The found document is passed as the edition, together with the publication it came
            // from.
            return generator.GetMediaMarkerViewModels(
                edition,
                publication);
        }
    }
}
