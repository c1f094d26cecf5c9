/*
 * Indexes media markers by paragraph id and back, building each index only on first access.
 * Markers without a paragraph id are left out of both indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.Services.PubMedia
{
    public sealed class PubMediaParagraphMarkerLookup
    {
        private readonly Lazy<IDictionary<PubMediaParagraphId, IEnumerable<IMarker>>> _markersByParagraph;
        private readonly Lazy<IDictionary<IMarker, IEnumerable<PubMediaParagraphId>>> _paragraphsByMarker;

        private PubMediaParagraphMarkerLookup(IEnumerable<IMarker> markers)
        {
            // The Lazy holds a deferred query, not a list, so each dictionary enumerates the
            // markers again when that dictionary is first built.
            var lookupSet = new Lazy<IEnumerable<(IMarker marker, PubMediaParagraphId paragraphId)>>(() => markers
                .Select(marker => (marker, PubMediaParagraphId.FromMarker(marker)))
                .Where(entry => entry.Item2 != null));
            _markersByParagraph = new Lazy<IDictionary<PubMediaParagraphId, IEnumerable<IMarker>>>(() => lookupSet.Value
                .GroupBy(entry => entry.paragraphId, entry => entry.marker)
                .ToDictionary(group => group.Key, group => group.AsEnumerable()));
            // Markers are grouped by StartTime, and the key is the first marker of each group. The
            // value holds the paragraph ids of all markers sharing that start time, so two markers
            // at one time with paragraphs 3 and 4 give one key mapping to both.
            _paragraphsByMarker = new Lazy<IDictionary<IMarker, IEnumerable<PubMediaParagraphId>>>(() => lookupSet.Value
                .GroupBy(entry => entry.marker.StartTime)
                .ToDictionary(group => group.First().marker, group => group.Select(x => x.paragraphId)));
        }

        public IDictionary<PubMediaParagraphId, IEnumerable<IMarker>> MarkersByParagraph => _markersByParagraph.Value;

        public IDictionary<IMarker, IEnumerable<PubMediaParagraphId>> ParagraphsByMarker => _paragraphsByMarker.Value;

        public static PubMediaParagraphMarkerLookup Create(IMarkersContainer container) =>
            Create(container.Markers);

        public static PubMediaParagraphMarkerLookup Create(IEnumerable<IMarker> markers) =>
            new PubMediaParagraphMarkerLookup(markers);
    }
}
