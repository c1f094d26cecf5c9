using System.Collections.Generic;
using Validation;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    /// <summary>
    /// Extension methods for <see cref="IMediaMarkerViewModelGenerator"/>.
    /// </summary>
    public static class MediaMarkerViewModelGeneratorEx
    {
        /// <summary>
        /// Creates an enumerable collection of <see cref="JwpubParagraphMarkerViewModel"/>
        /// </summary>
        /// <param name="generator">The view model generator</param>
        /// <param name="publication">The publication</param>
        /// <param name="mediaKey">The media key</param>
        public static IEnumerable<JwpubParagraphMarkerViewModel>
            GetMediaMarkerViewModels(this IMediaMarkerViewModelGenerator generator,
                                     IPublication publication,
                                     MediaKey mediaKey)
        {
            // Both arguments are checked up front, so a null fails here with the parameter name
            // instead of later inside the generator.
            Requires.NotNull(publication, nameof(publication));
            Requires.NotNull(mediaKey, nameof(mediaKey));

            // A publication with no document for this media key yields an empty sequence rather
            // than null, so callers can enumerate the result without a null check.
            var document = publication.GetDocument(mediaKey);
            return document == null
                       ? new JwpubParagraphMarkerViewModel[] { }
                       : generator.GetMediaMarkerViewModels(document, publication);
        }
    }
}
