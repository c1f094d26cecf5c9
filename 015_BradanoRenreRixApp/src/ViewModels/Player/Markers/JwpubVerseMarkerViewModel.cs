/*
 * Pairs a media marker with one Bible verse id in an immutable holder that stores both constructor
 * arguments unchanged, without null checks, and exposes them read-only.
 */
using System.Reactive;
using ReactiveUI;
using System.Reactive.Disposables;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.Meps.Jwpub.Database;
using Bradano.Meps.Jwpub.Entity;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class JwpubVerseMarkerViewModel
    {
        public JwpubVerseMarkerViewModel(BibleVerseId verseId, IMediaMarkerViewModel marker)
        {
            VerseId = verseId;
            Marker = marker;
        }

        public BibleVerseId VerseId { get; }

        public IMediaMarkerViewModel Marker { get; }
    }
}
