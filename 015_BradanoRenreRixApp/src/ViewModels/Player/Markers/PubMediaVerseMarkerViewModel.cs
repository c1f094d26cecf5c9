/*
 * Builds verse-numbered marker view models from a markers container. Each distinct marker with a
 * non-null parsed verse number becomes one entry. Its media marker view model gets a dialog built
 * from the marker's label and a share-link factory for that verse. The sequence is deferred, so
 * each enumeration runs the query again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class PubMediaVerseMarkerViewModel
    {
        private PubMediaVerseMarkerViewModel(PubMediaVerseNumber verseNumber, IMediaMarkerViewModel viewModel)
        {
            VerseNumber = verseNumber;
            Marker = viewModel;
        }

        public static IEnumerable<PubMediaVerseMarkerViewModel> Create(IMarkersContainer container, Func<PubMediaVerseNumber, IShareLinkViewModel> getShareViewModel)
        {
            // The share view model is handed over as a delegate rather than built here. Each
            // closure captures its own entry, so every dialog asks for the share link of its own
            // verse. Markers whose number parses to null are dropped before any view model is
            // made.
            return container.Markers.Distinct().Select(marker => (Marker: marker, Number: PubMediaVerseNumber.FromMarker(marker))).Where(entry => entry.Number != null).Select(entry =>
                new PubMediaVerseMarkerViewModel(entry.Number, MediaMarkerViewModel.FromPubMediaMarker(entry.Marker, dialogInfo => dialogInfo.CreateViewModel(entry.Marker.Label, () => getShareViewModel(entry.Number)))));
        }

        public PubMediaVerseNumber VerseNumber { get; }
        public IMediaMarkerViewModel Marker { get; }
    }
}
