/*
 * Pairs each distinct marker in a container with the verse number taken from it. Markers with no
 * verse number are dropped, and a view model is built for each one that remains.
 */
using System.Collections.Generic;
using System.Linq;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public sealed class PubMediaVerseMarkerViewModel
    {
        /// <summary>
        /// The constructor is private, so Create is the only way to build instances.
        /// </summary>
        PubMediaVerseMarkerViewModel(PubMediaVerseNumber verseNumber, IMediaMarkerViewModel viewModel)
        {
            VerseNumber = verseNumber;
            Marker = viewModel;
        }

        public PubMediaVerseNumber VerseNumber { get; }

        public IMediaMarkerViewModel Marker { get; }

        /// <summary>
        /// The query is lazy. Each enumeration runs FromMarker again and builds new view models, so
        /// callers that enumerate more than once should materialize the result. Distinct removes
        /// duplicates using the markers' own equality.
        /// </summary>
        public static IEnumerable<PubMediaVerseMarkerViewModel> Create(IMarkersContainer container)
        {
            return container.Markers
                .Distinct()
                .Select(marker => (marker, VerseNumber: PubMediaVerseNumber.FromMarker(marker)))
                .Where(entry => entry.VerseNumber != null)
                .Select(entry => new PubMediaVerseMarkerViewModel(entry.VerseNumber!, MediaMarkerViewModel.FromPubMediaMarker(entry.marker)));
        }
    }
}
