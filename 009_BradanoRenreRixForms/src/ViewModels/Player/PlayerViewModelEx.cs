/*
 * LINQ helpers that find markers by playback position and step to the previous or next marker.
 * Each helper ignores markers flagged IsReference. Each follows the Try pattern, returning whether
 * it found a match and handing the result back through an out argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    internal static class PlayerViewModelEx
    {
        internal static bool TryGetMarkersForPosition(this IEnumerable<IMediaMarkerViewModel> markers,
            TimeSpan position,
            out IReadOnlyList<IMediaMarkerViewModel> matchingMarkers)
        {
            matchingMarkers = markers
                .Where(vm => !vm.IsReference)
                .Where(vm => position >= vm.Start && position < (vm.Start + vm.Duration))
                .ToList();

            return matchingMarkers.Count > 0;
        }

        internal static bool TryGetPreviousMarker(this IEnumerable<IMediaMarkerViewModel> markers,
            IMediaMarkerViewModel selectedMarker,
            out IMediaMarkerViewModel previousMarker)
        {
            var originals = markers.Where(vm => !vm.IsReference);

            // With no selection, this returns the last non-reference marker. Otherwise it reverses
            // the sequence, skips entries until it reaches the selected marker (compared by
            // reference), then skips one more to reach its predecessor. If the selected marker is
            // the first one or is not in the sequence, the result is null.
            previousMarker = selectedMarker == null ? 
                originals.LastOrDefault() : 
                originals.Reverse().SkipWhile(x => x != selectedMarker).Skip(1).FirstOrDefault();

            return previousMarker != null;
        }

        internal static bool TryGetNextMarker(this IEnumerable<IMediaMarkerViewModel> markers,
            IMediaMarkerViewModel selectedMarker,
            out IMediaMarkerViewModel nextMarker)
        {
            var originals = markers.Where(vm => !vm.IsReference);

            // With no selection, this returns the first non-reference marker. If the selected
            // marker is the last one or is not in the sequence, the result is null and the method
            // returns false.
            nextMarker = selectedMarker == null ?
                originals.FirstOrDefault() :
                originals.SkipWhile(x => x != selectedMarker).Skip(1).FirstOrDefault();

            return nextMarker != null;
        }
    }
}
