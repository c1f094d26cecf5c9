/*
 * Turns paragraph-marker view models into playlist item markers, each carrying its label, start,
 * duration, end transition duration and the runs of consecutive paragraphs it covers in each
 * location. The markers are walked twice: first to index which markers share each location and run
 * start, then to build each marker's runs with its position in that shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.Services.Playlists
{
    /// <summary>
    /// Convenience methods for playlist conversions.
    /// </summary>
    public static class PlaylistEx
    {
        /// <summary>
        /// Creates playlist item markers from the specified markers.
        /// </summary>
        /// <param name="markers">Markers to convert.</param>
        /// <returns>Playlist item markers.</returns>
        public static IReadOnlyDictionary<JwpubParagraphMarkerViewModel, PlaylistItemParagraphMarker> CreatePlaylistItemMarkers(
            this IEnumerable<JwpubParagraphMarkerViewModel> markers)
        {
            // Maps each location to the first paragraph of each run, then to the markers whose run
            // starts there, sorted by Start; markers at 5 s and 2 s on the same run get indexes 1
            // and 0.
            var markersByLocation = markers
                .SelectMany(
                    marker =>
                        marker.Paragraphs.SelectMany(
                            entry =>
                                entry.Value.Select(paragraph => paragraph.Value).GroupContiguousParagraphs().Select(
                                    paragraph => (location: entry.Key, paragraph: paragraph.First, marker.Marker))))
                .GroupBy(
                    entry => entry.location,
                    entry => (entry.paragraph, entry.Marker))
                .ToDictionary(
                    group => group.Key,
                    group => group.GroupBy(
                            docPara => docPara.paragraph, docPara => docPara.Marker).ToDictionary(
                                paraGroup => paraGroup.Key, paraGroup => paraGroup
                                    .OrderBy(marker => marker.Start).ToList()));

            // Runs are regrouped with the same GroupContiguousParagraphs call, so each run's First
            // is a key in markersByLocation; ToDictionary throws if one view model appears twice
            // in markers.
            return markers.ToDictionary(
                jwpubMarker => jwpubMarker,
                jwpubMarker => new PlaylistItemParagraphMarker(
                    jwpubMarker.Paragraphs.SelectMany(
                        docGroup =>
                            docGroup.Value.Select(paragraph => paragraph.Value).GroupContiguousParagraphs().Select(
                                paragraphRange =>
                                    new PlaylistItemMarkerParagraphRange(
                                        (uint)docGroup.Key.Value,
                                        (uint)paragraphRange.First,
                                        (uint)paragraphRange.Count,
                                        (uint)markersByLocation[
                                            docGroup.Key][
                                                paragraphRange.First].IndexOf(jwpubMarker.Marker)))),
                            jwpubMarker.Marker.Label,
                            jwpubMarker.Marker.Start,
                            jwpubMarker.Marker.Duration,
                            jwpubMarker.Marker.EndTransitionDuration));
        }

        /// <summary>
        /// Sorts paragraph numbers ascending and folds them into runs of consecutive values, e.g.
        /// 7, 1, 3, 2 become {First 1, Count 3} and {First 7, Count 1}; empty input yields an empty
        /// list.
        /// </summary>
        private static IReadOnlyList<ContiguousGroupAccumulator> GroupContiguousParagraphs(
            this IEnumerable<int> paragraphs) =>
        paragraphs.OrderBy(
                paragraph => paragraph).Aggregate(
                    new List<ContiguousGroupAccumulator>(),
                    (accumulator, next) =>
                    {
                        // A value extends the last run only when it equals First + Count; a
                        // repeated number does not, so it opens a run of its own.
                        if (accumulator.Any() && next == accumulator.Last().First + accumulator.Last().Count)
                        {
                            accumulator.Last().Count++;
                        }
                        else
                        {
                            // The first value, or one after a gap, opens a run of length one.
                            accumulator.Add(new ContiguousGroupAccumulator { First = next, Count = 1 });
                        }

                        return accumulator;
                    });

        /// <summary>
        /// Mutable so the aggregate can grow the last run in place.
        /// </summary>
        private sealed class ContiguousGroupAccumulator
        {
            public int First { get; set; }

            public int Count { get; set; }

            public override bool Equals(object obj) =>
                obj is ContiguousGroupAccumulator accumulator && First == accumulator.First && Count == accumulator.Count;
        }
    }
}
