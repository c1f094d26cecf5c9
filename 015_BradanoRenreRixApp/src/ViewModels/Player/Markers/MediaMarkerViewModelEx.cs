/*
 * Sorts markers by start time and marks as unfocused those that start outside the span between the
 * earliest and latest flagged markers.
 */
using System.Collections.Generic;
using System.Linq;
using Bradano.RenreRix.App.Player.Markers;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public static class MediaMarkerViewModelEx
    {
        public static IEnumerable<IMediaMarkerViewModel> OrderAndFocus(this IDictionary<IMediaMarkerViewModel, bool> markers)
        {
            var references = markers.Where(entry => entry.Value).Select(entry => entry.Key).OrderBy(marker => marker.Start);
            // With no flagged entries the bounds become zero and TimeSpan.MaxValue, so no marker
            // with a non-negative start is unfocused.
            var firstReferenceTime = references.FirstOrDefault()?.Start ?? default;
            var lastReferenceTime = references.LastOrDefault()?.Start ?? System.TimeSpan.MaxValue;

            var sorted = markers.Keys.OrderBy(marker => marker.Start).ToList();

            // Example: starts of 10, 20, 40 and 50 seconds with 20 and 40 flagged give bounds 20
            // and 40, so 10 and 50 become unfocused; markers inside keep their current value,
            // since none is reset to false.
            foreach (var marker in sorted.Where(vm => vm.Start < firstReferenceTime || vm.Start > lastReferenceTime))
            {
                marker.IsUnfocused = true;
            }

            return sorted;
        }
    }
}
