/*
 * Sorts markers by start time and sets IsUnfocused on each marker outside the span from the
 * earliest to the latest selected start, then returns the whole sorted list.
 */
using System.Collections.Generic;
using System.Linq;
using Bradano.RenreRix.Forms.ViewModels.Player;

namespace Bradano.RenreRix.Forms.ViewModels.Media {
    public static class MediaMarkerViewModelEx {
        public static IEnumerable<IMediaMarkerViewModel> OrderAndFocus(
            this IDictionary<IMediaMarkerViewModel, bool> markers) {
            var selectedMarkers = markers.Where(entry => entry.Value)
                .Select(entry => entry.Key)
                .OrderBy(marker => marker.Start);
            // With nothing selected the bounds are Zero and MaxValue. Example: selected starts 10s
            // and 30s unfocus markers at 5s and 40s, but not one at 20s.
            var firstReferenceTime = selectedMarkers.FirstOrDefault()?.Start ?? System.TimeSpan.Zero;
            var lastReferenceTime = selectedMarkers.LastOrDefault()?.Start ?? System.TimeSpan.MaxValue;

            var orderedMarkers = markers.Keys.OrderBy(marker => marker.Start).ToList();
            foreach (var marker in orderedMarkers.Where(
                vm => vm.Start < firstReferenceTime || vm.Start > lastReferenceTime)) {
                marker.IsUnfocused = true;
            }

            return orderedMarkers;
        }
    }
}
