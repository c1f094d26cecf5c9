/*
 * Pairs a media marker with the paragraphs it covers, grouped by document id, in an immutable
 * holder that stores both constructor arguments unchanged, without null checks, and exposes them
 * read-only.
 */
using System.Reactive;
using ReactiveUI;
using System.Reactive.Disposables;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.Meps.Jwpub.Database;
using Bradano.Meps.Jwpub.Entity;
using System.Collections.Generic;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class JwpubParagraphMarkerViewModel
    {
        public JwpubParagraphMarkerViewModel(IReadOnlyDictionary<MepsDocumentId, IEnumerable<ParagraphIndex>> paragraphs, IMediaMarkerViewModel marker)
        {
            Paragraphs = paragraphs;
            Marker = marker;
        }

        public IReadOnlyDictionary<MepsDocumentId, IEnumerable<ParagraphIndex>> Paragraphs { get; }

        public IMediaMarkerViewModel Marker { get; }
    }
}
