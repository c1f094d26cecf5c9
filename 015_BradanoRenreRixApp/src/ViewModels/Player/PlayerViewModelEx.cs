/*
 * Helpers for a player view model's markers: setting the focused playback range after markers
 * load, and finding markers by position or by their neighbours in sequence. Every lookup skips
 * reference markers and reports success through a bool with an out value, so callers never need to
 * handle an exception.
 */
namespace Bradano.RenreRix.App.ViewModels.Player
{
    using Bradano.RenreRix.App.Player;
    using Bradano.RenreRix.App.Player.Markers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    internal static class PlayerViewModelEx
    {
        public static async Task LoadAndFocus(this IPlayerViewModel player)
        {
            // Markers must finish loading before the current item's ChildViewModels are read, or
            // the filter could see an incomplete list.
            await player.MarkersViewModel.TryLoadingAsync();
            
            var focusable = 
                player.CurrentItem.ChildViewModels
                    .Where(marker => 
                        !marker.IsUnfocused && 
                        !marker.ReferenceType.HasValue)
                    .ToList();

            // With no focusable markers, the focus range is left unchanged.
            if (!focusable.Any())
                return;

            var lastMarker = focusable.Last();
            // A zero end transition falls back to 150 ms. For example, a last marker starting at
            // 10 s with a 5 s duration ends focus at 14.85 s.
            var endTransitionDuration = lastMarker.EndTransitionDuration == TimeSpan.Zero
                ? TimeSpan.FromMilliseconds(150)
                : lastMarker.EndTransitionDuration;

            // The range runs from the first marker to the last in list order, not from the
            // earliest start to the latest end.
            player.SetFocusPlayback(
                focusable.First().Start,
                lastMarker.Start + lastMarker.Duration - endTransitionDuration);
        }

        internal static bool TryGetMarkersForPosition(
            this IEnumerable<IMediaMarkerViewModel> markers, 
            TimeSpan position, 
            out IReadOnlyList<IMediaMarkerViewModel> matchingMarkers)
        {
            // The interval is half-open, so a position exactly at a marker's end matches only a
            // marker that starts there. No match yields an empty list, not null.
            matchingMarkers =
                markers
                    .Where(vm => !vm.IsReference)
                    .Where(vm => position >= vm.Start && position < vm.Start + vm.Duration)
                    .ToList();

            return matchingMarkers.Count > 0;
        }

        internal static bool TryGetPreviousMarker(
            this IEnumerable<IMediaMarkerViewModel> markers, 
            IMediaMarkerViewModel? selectedMarker,
            out IMediaMarkerViewModel? previousMarker)
        {
            var filteredMarkers =
                markers
                    .Where(vm => !vm.IsReference);
            // With no selection, the last marker is used. Otherwise the sequence is reversed and
            // walked past the selected marker, which is compared by reference. If the selection is
            // missing or is a reference marker, the result is null.
            previousMarker =
                selectedMarker == null
                    ? filteredMarkers.LastOrDefault()
                    : filteredMarkers
                        .Reverse()
                        .SkipWhile(x => x != selectedMarker)
                        .Skip(1)
                        .FirstOrDefault();
               
            return previousMarker != null;
        }

        internal static bool TryGetNextMarker(
            this IEnumerable<IMediaMarkerViewModel> markers, 
            IMediaMarkerViewModel? selectedMarker,
            out IMediaMarkerViewModel? nextMarker)
        {
            var filteredMarkers =
                markers
                    .Where(vm => !vm.IsReference);
            // This mirrors the previous-marker lookup in forward order: no selection gives the
            // first marker, and the selected marker being last gives null.
            nextMarker =
                selectedMarker == null
                    ? filteredMarkers.FirstOrDefault()
                    : filteredMarkers
                        .SkipWhile(x => x != selectedMarker)
                        .Skip(1)
                        .FirstOrDefault();

            return nextMarker != null;
        }
    }
}
