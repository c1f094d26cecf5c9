/*
 * Pairs one media marker with the paragraphs it covers, grouped by document id. The constructor
 * stores both references as given, and the class exposes them through get-only properties.
 */
using System.Collections.Generic;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.Meps.Jwpub.Entity;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public sealed class JwpubParagraphMarkerViewModel
    {
        public JwpubParagraphMarkerViewModel(
            IReadOnlyDictionary<MepsDocumentId, IEnumerable<ParagraphIndex>> paragraphs,
            IMediaMarkerViewModel marker)
        {
            Paragraphs = paragraphs;
            Marker = marker;
        }

        public IReadOnlyDictionary<MepsDocumentId, IEnumerable<ParagraphIndex>> Paragraphs { get; }

        public IMediaMarkerViewModel Marker { get; }
    }
}
