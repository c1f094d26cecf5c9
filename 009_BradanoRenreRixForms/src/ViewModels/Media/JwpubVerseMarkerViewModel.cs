/*
 * Pairs one media marker with a single Bible verse id. Both are stored as given at construction
 * and exposed through get-only properties.
 */
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.Meps.Jwpub.Entity;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public sealed class JwpubVerseMarkerViewModel
    {
        public JwpubVerseMarkerViewModel(
            BibleVerseId verseId,
            IMediaMarkerViewModel marker)
        {
            VerseId = verseId;
            Marker = marker;
        }

        public BibleVerseId VerseId { get; }

        public IMediaMarkerViewModel Marker { get; }
    }
}
