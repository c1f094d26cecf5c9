/*
 * Converts paragraph marker view models into PlaylistItemParagraphMarker records, keyed by the
 * view model they came from. For each document, a marker's paragraph numbers are sorted and
 * collapsed into runs of consecutive numbers. Each run becomes a range holding the document key,
 * first paragraph, run length, and the marker's position among all markers whose runs start at the
 * same paragraph, ordered by Start. A first pass over the markers builds that position table, and
 * a second pass reads it, so the input is enumerated twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.XPlat.Http;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.Services.Playlists
{
    public static class PlaylistEx
    {
        public static IReadOnlyDictionary<JwpubParagraphMarkerViewModel, PlaylistItemParagraphMarker>
            CreatePlaylistItemMarkers(
            this IEnumerable<JwpubParagraphMarkerViewModel> markers)
        {
            // Builds a lookup from document key to a run's first paragraph to the markers
            // beginning a run there, sorted by Start; markers with equal Start keep their input
            // order because OrderBy is stable.
            var markersByLocation = markers
                .SelectMany(marker => from entry in marker.Paragraphs
                                      from paragraph in entry.Value.Select(paragraph => paragraph.Value).GroupContiguousParagraphs()
                                      select (entry.Key, First: paragraph.First, Marker: (IMediaMarkerViewModel)marker.Marker))
                .GroupBy(entry => entry.Key, entry => (entry.First, entry.Marker))
                .ToDictionary(
                    group => group.Key,
                    group => group.GroupBy(docPara => docPara.First, docPara => docPara.Marker)
                                  .ToDictionary(
                                      paraGroup => paraGroup.Key,
                                      paraGroup => paraGroup.OrderBy(marker => marker.Start).ToList()));
            // IndexOf gives the marker's slot in that sorted list. For example, if markers
            // starting at 10s and 4s both begin a run at paragraph 3 of one document, the 10s
            // marker gets index 1. The lookup finds every key because the first pass grouped the
            // same runs. The same view model appearing twice makes ToDictionary throw.
            return markers.ToDictionary(
                jwpubMarker => jwpubMarker,
                jwpubMarker => new PlaylistItemParagraphMarker(
                    from docGroup in jwpubMarker.Paragraphs
                    from paragraphRange in docGroup.Value.Select(paragraph => paragraph.Value).GroupContiguousParagraphs()
                    select new PlaylistItemMarkerParagraphRange(
                        (uint)docGroup.Key.Value,
                        (uint)paragraphRange.First,
                        (uint)paragraphRange.Count,
                        (uint)markersByLocation[docGroup.Key][paragraphRange.First].IndexOf(jwpubMarker.Marker)),
                    jwpubMarker.Marker.Label,
                    jwpubMarker.Marker.Start,
                    jwpubMarker.Marker.Duration,
                    jwpubMarker.Marker.EndTransitionDuration));
        }

        /// <summary>
        /// Sorts paragraph numbers and folds them into runs. For example, 7, 3, 4, 5 gives (First
        /// 3, Count 3) and (First 7, Count 1). Empty input gives an empty list.
        /// </summary>
        private static IReadOnlyList<ContiguousGroupAccumulator> GroupContiguousParagraphs(
            this IEnumerable<int> paragraphs)
        {
            return paragraphs
                .OrderBy(paragraph => paragraph)
                .Aggregate(new List<ContiguousGroupAccumulator>(), (accumulator, next) =>
                {
                    if (accumulator.Any())
                    {
                        var last = accumulator.Last();
                        // Only a number exactly one past the run's last paragraph extends it.
                        // Anything else starts a new run, including a repeated number, so 3, 3
                        // gives two runs of length 1.
                        if (next == last.First + last.Count)
                        {
                            last.Count++;
                        }
                        else
                        {
                            accumulator.Add(new ContiguousGroupAccumulator
                            {
                                First = next,
                                Count = 1,
                            });
                        }
                    }
                    else
                    {
                        accumulator.Add(new ContiguousGroupAccumulator
                        {
                            First = next,
                            Count = 1,
                        });
                    }

                    return accumulator;
                });
        }

        /// <summary>
        /// Mutable run that the fold extends in place through Count; equality and hashing use both
        /// First and Count.
        /// </summary>
        private sealed class ContiguousGroupAccumulator
        {
            internal int First { get; set; }

            internal int Count { get; set; }

            public override bool Equals(object obj)
            {
                return obj is ContiguousGroupAccumulator other
                    && First == other.First
                    && Count == other.Count;
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = -269139299;
                    hashCode = hashCode * -1521134295 + First.GetHashCode();
                    hashCode = hashCode * -1521134295 + Count.GetHashCode();
                    return hashCode;
                }
            }
        }
    }
}
