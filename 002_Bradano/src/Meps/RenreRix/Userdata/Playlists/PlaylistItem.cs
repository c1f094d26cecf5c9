/*
 * Wraps one stored playlist item and exposes its editable settings as observables that replay the
 * current value. Each setter writes the change into the shared PlaylistItemData record, saves it
 * through the query provider, and only then pushes the new value to subscribers. Rename, end
 * action and trim put the old values back into the record if the save throws. Paragraph and verse
 * markers are built lazily from the record's marker maps. Deletion and thumbnail replacement also
 * go through the query provider, and thumbnail replacement removes pruned image files from the
 * thumbnail directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Import;
using Bradano.Meps.RenreRix.Userdata.Operations;
using Bradano.Meps.RenreRix.Userdata.Schema;

namespace Bradano.Meps.RenreRix.Userdata.Playlists {
    internal sealed class PlaylistItem : IPlaylistItem {
        public PlaybackMediaType MediaType { get; }

        public IObservable<string> Label { get; }
        public IObservable<string> ThumbnailFilePath { get; }
        public IObservable<EndAction> EndAction { get; }
        public IObservable<TimeSpan?> StartTrimOffset { get; }
        public IObservable<TimeSpan?> EndTrimOffset { get; }
        public TimeSpan BaseDuration { get; }

        /// <summary>
        /// Built on first read and then cached as a copied list, so later changes to the record's
        /// marker maps are not reflected in it.
        /// </summary>
        public IReadOnlyList<PlaylistItemParagraphMarker> ParagraphMarkers => _paragraphMarkers.Value;
        public IReadOnlyList<PlaylistItemVerseMarker> VerseMarkers => _verseMarkers.Value;

        /// <summary>
        /// Emits the collection returned by the delete query, once per DeleteAsync call; only
        /// subscribers present at that moment receive it.
        /// </summary>
        internal IObservable<IEnumerable<string>> Deleted { get; }
        /// <summary>
        /// Shared mutable record; the setters write into its PlaylistItem before saving, so it
        /// holds the values that are sent to the query provider.
        /// </summary>
        internal PlaylistItemData Dto { get; }

        internal PlaylistItem(
            PlaylistItemData playlistItemData,
            IPlaylistQueryProvider queries,
            IIndependentMediaImporter independentMediaImporter,
            DirectoryInfo thumbnailDirectory,
            Func<Task<IReadOnlyList<IReorderOption>>> getReorderOptionsAsync)
        {
            Dto = playlistItemData;

            _queries = queries;
            _independentMediaImporter = independentMediaImporter;
            // Must be assigned before the thumbnail subject below is seeded, because
            // GetValidThumbnailPath reads this directory.
            _thumbnailDirectory = thumbnailDirectory;
            _getReorderOptionsAsync = getReorderOptionsAsync;

            var playlistItem = Dto.PlaylistItem;

            _labelSubject = new BehaviorSubject<string>(playlistItem.Label);
            _thumbnailFilePathSubject = new BehaviorSubject<string>(GetValidThumbnailPath(playlistItem.ThumbnailFilePath));
            _endActionSubject = new BehaviorSubject<EndAction>(playlistItem.EndAction);
            // A null tick value means no trim and maps to a null TimeSpan; otherwise ticks convert
            // directly, e.g. 50,000,000 ticks becomes 5 seconds.
            _startTrimOffset = new BehaviorSubject<TimeSpan?>(playlistItem.StartTrimOffsetTicks is {} startTrimTicks
                ? TimeSpan.FromTicks(startTrimTicks)
                : default(TimeSpan?));
            _endTrimOffset = new BehaviorSubject<TimeSpan?>(playlistItem.EndTrimOffsetTicks is {} endTrimTicks
                ? TimeSpan.FromTicks(endTrimTicks)
                : default(TimeSpan?));

            // Markers are sorted by start time, and each marker's paragraph mapping rows are
            // turned into paragraph ranges by ParseParagraphMarker.
            _paragraphMarkers = new Lazy<IReadOnlyList<PlaylistItemParagraphMarker>>(() =>
                playlistItemData.MarkerParagraphMap
                    .OrderBy(entry => entry.Key.StartTimeTicks)
                    .Select(entry => ParseParagraphMarker(entry.Key, entry.Value))
                    .ToList());
            // Verse ids are cast to uint, so they are expected to be non-negative.
            _verseMarkers = new Lazy<IReadOnlyList<PlaylistItemVerseMarker>>(() =>
                playlistItemData.MarkerVerseMap
                    .OrderBy(entry => entry.Key.StartTimeTicks)
                    .Select(entry => new PlaylistItemVerseMarker(
                        (uint)entry.Value.VerseId,
                        entry.Key.Label,
                        TimeSpan.FromTicks(entry.Key.StartTimeTicks),
                        TimeSpan.FromTicks(entry.Key.DurationTicks),
                        TimeSpan.FromTicks(entry.Key.EndTransitionDurationTicks)))
                    .ToList());

            MediaType = playlistItemData.MediaType;
            BaseDuration = playlistItemData.Duration;

            Label = _labelSubject.AsObservable();
            // Every emitted path, including the seeded one, is checked against the disk again, so
            // a thumbnail file that has gone missing since it was set is reported as the default
            // image name.
            ThumbnailFilePath = _thumbnailFilePathSubject.Select(GetValidThumbnailPath).AsObservable();
            EndAction = _endActionSubject.AsObservable();
            StartTrimOffset = _startTrimOffset.AsObservable();
            EndTrimOffset = _endTrimOffset.AsObservable();
            Deleted = _deletedSubject.AsObservable();
        }

        public async Task RenameAsync(string newName) {
            // An unchanged name returns early, which avoids a database write and a duplicate
            // emission.
            if (newName == Dto.PlaylistItem.Label) {
                return;
            }

            var oldLabel = Dto.PlaylistItem.Label;
            Dto.PlaylistItem.Label = newName;
            // The label is published only after the update completes, so a failed save leaves
            // subscribers and the in-memory record on the old name.
            try {
                await _queries.UpdatePlaylistItemAsync(Dto.PlaylistItem).ConfigureAwait(false);
            } catch {
                Dto.PlaylistItem.Label = oldLabel;
                throw;
            }

            _labelSubject.OnNext(Dto.PlaylistItem.Label);
        }

        /// <summary>
        /// Follows the same sequence as RenameAsync: write to the record, save, restore on failure,
        /// then publish.
        /// </summary>
        public async Task SetEndActionAsync(EndAction endAction) {
            if (endAction == Dto.PlaylistItem.EndAction) {
                return;
            }

            var oldEndAction = Dto.PlaylistItem.EndAction;
            Dto.PlaylistItem.EndAction = endAction;
            try {
                await _queries.UpdatePlaylistItemAsync(Dto.PlaylistItem).ConfigureAwait(false);
            } catch {
                Dto.PlaylistItem.EndAction = oldEndAction;
                throw;
            }

            _endActionSubject.OnNext(Dto.PlaylistItem.EndAction);
        }

        public async Task TrimAsync(TimeSpan? startOffset, TimeSpan? endOffset) {
            // Ticks are compared as nullable longs, so null to null counts as unchanged while null
            // to zero counts as a change.
            var startChanged = Dto.PlaylistItem.StartTrimOffsetTicks != startOffset?.Ticks;
            var endChanged = Dto.PlaylistItem.EndTrimOffsetTicks != endOffset?.Ticks;
            if (!startChanged && !endChanged) {  // No validation here, the client is expected to only update the ones that are dirty
                return;
            }

            var oldStartTicks = Dto.PlaylistItem.StartTrimOffsetTicks;
            var oldEndTicks = Dto.PlaylistItem.EndTrimOffsetTicks;
            // Both offsets are written even if only one changed; the unchanged one is written back
            // with its same value.
            Dto.PlaylistItem.StartTrimOffsetTicks = startOffset?.Ticks;
            Dto.PlaylistItem.EndTrimOffsetTicks = endOffset?.Ticks;
            try {
                await _queries.UpdatePlaylistItemAsync(Dto.PlaylistItem).ConfigureAwait(false);
            } catch {
                Dto.PlaylistItem.StartTrimOffsetTicks = oldStartTicks;
                Dto.PlaylistItem.EndTrimOffsetTicks = oldEndTicks;
                throw;
            }

            // Only the offsets that actually changed are published; e.g. with a stored start of 10
            // s and a null end, TrimAsync(10 s, 30 s) emits only on EndTrimOffset.
            if (startChanged) {
                _startTrimOffset.OnNext(startOffset);
            }
            if (endChanged) {
                _endTrimOffset.OnNext(endOffset);
            }
        }

        /// <summary>
        /// The thumbnail is imported first so the item can reference the new media's file path.
        /// After the save, the provider prunes independent media that is no longer referenced and
        /// returns the names that were pruned.
        /// </summary>
        public async Task SetThumbnailAsync(Thumbnail thumbnail) {
            var newlyAddedMedia = await _independentMediaImporter.ImportThumbnailAsync(thumbnail).ConfigureAwait(false);

            var thumbnailName = newlyAddedMedia.FilePath;
            Dto.PlaylistItem.ThumbnailFilePath = thumbnailName;

            await _queries.UpdatePlaylistItemAsync(Dto.PlaylistItem).ConfigureAwait(false);

            // Materialized so the Contains checks below do not enumerate the query result again
            // for every file.
            var prunedFiles = (await _queries.PruneUnreferencedIndependentMediaAsync().ConfigureAwait(false)).ToList();

            // Remove the prunned files from disk.
            var filesToBeDeleted = _thumbnailDirectory.EnumerateFiles()
                .Where(file => prunedFiles.Contains(file.Name));

            foreach (var file in filesToBeDeleted) {
                file.Delete();
            }

            // Published last, so subscribers get the new path only after the save and the file
            // cleanup have finished.
            _thumbnailFilePathSubject.OnNext(thumbnailName);
        }

        public async Task DeleteAsync() {
            _deletedSubject.OnNext(await _queries.DeletePlaylistItemAsync(Dto.PlaylistItem.PlaylistItemId).ConfigureAwait(false));
        }

        /// <summary>
        /// Delegates to the function supplied at construction; this class keeps no reorder state of
        /// its own.
        /// </summary>
        public Task<IReadOnlyList<IReorderOption>> GetReorderOptionsAsync() {
            return _getReorderOptionsAsync();
        }

        public bool Equals(IPlaylistItem other) {
            return this.Equals(other as object);
        }

        /// <summary>
        /// Equality uses only the playlist item id, so two wrappers over the same row compare
        /// equal; null or any other type is unequal.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is PlaylistItem other
                && Dto.PlaylistItem.PlaylistItemId == other.Dto.PlaylistItem.PlaylistItemId;
        }

        public override int GetHashCode() => Dto.PlaylistItem.GetHashCode();

        /// <summary>
        /// Returns the saved name only when it is non-null and a file with that name exists in the
        /// thumbnail directory; otherwise the default thumbnail name is used.
        /// </summary>
        private string GetValidThumbnailPath(string savedPath) {
            return savedPath != null && File.Exists(Path.Combine(_thumbnailDirectory.FullName, savedPath))
                ? savedPath
                : "default_thumbnail.png";
        }

        /// <summary>
        /// Groups a marker's paragraph mappings by document and collapses runs of consecutive
        /// paragraph indexes into ranges. For example, document 7 with indexes 8, 3, 4, 5 sorts to
        /// 3, 4, 5, 8 and yields ranges (7, first 3, count 3) and (7, first 8, count 1). A repeated
        /// index starts a new range, since 3 followed by 3 is not 3 + 1.
        /// </summary>
        private PlaylistItemParagraphMarker ParseParagraphMarker(
            PlaylistItemMarkerDto marker,
            IEnumerable<PlaylistItemMarkerParagraphMapDto> paragraphMappings)
        {
            // MarkerIndexWithinParagraph is taken from the first mapping of each document group in
            // input order, not sorted order, and is applied to every range of that document.
            return new PlaylistItemParagraphMarker(
                paragraphMappings.GroupBy(mapping => mapping.MepsDocumentId)
                    .SelectMany(docIdGroup =>
                        docIdGroup.OrderBy(mapping => mapping.ParagraphIndex)
                            .Aggregate(new List<ContiguousGroupAccumulator>(), (accumulator, next) => {
                                // Take a running accumulator of contiguous ranges of document paragraphs
                                // placed inside this marker. If this paragraph is contiguous with the previous
                                // one, just save it as a count to the latest in the accumulator, otherwise,
                                // add a new contiguous range.
                                if (accumulator.Any() && next.ParagraphIndex == accumulator.Last().First + accumulator.Last().Count) {
                                    accumulator.Last().Count += 1;
                                } else {
                                    accumulator.Add(new ContiguousGroupAccumulator {
                                        First = (uint)next.ParagraphIndex,
                                        Count = 1,
                                    });
                                }
                                return accumulator;
                            })
                            .Select(range => new PlaylistItemMarkerParagraphRange(
                                    (uint)docIdGroup.Key,
                                    range.First,
                                    range.Count,
                                    (uint)docIdGroup.First().MarkerIndexWithinParagraph)))
                    .ToList(),
                marker.Label,
                TimeSpan.FromTicks(marker.StartTimeTicks),
                TimeSpan.FromTicks(marker.DurationTicks),
                TimeSpan.FromTicks(marker.EndTransitionDurationTicks));
        }

        /// <summary>
        /// Mutable so the Aggregate step can extend the last range's Count in place instead of
        /// replacing the entry.
        /// </summary>
        private sealed class ContiguousGroupAccumulator {
            internal uint First { get; set; }
            internal uint Count { get; set; }
        }

        // Only subscribe to the Subject stream versions of these properties publically.
        // Keep the BehaviorSubjects private so we don't call OnNext accidentally.
        private readonly ISubject<string> _labelSubject;
        private readonly ISubject<string> _thumbnailFilePathSubject;
        private readonly ISubject<EndAction> _endActionSubject;
        private readonly ISubject<TimeSpan?> _startTrimOffset;
        private readonly ISubject<TimeSpan?> _endTrimOffset;

        /// <summary>
        /// A plain Subject rather than a BehaviorSubject, because deletion is a one-off event with
        /// no current value to replay.
        /// </summary>
        private readonly ISubject<IEnumerable<string>> _deletedSubject = new Subject<IEnumerable<string>>();
        private readonly IPlaylistQueryProvider _queries;
        private readonly IIndependentMediaImporter _independentMediaImporter;
        private readonly DirectoryInfo _thumbnailDirectory;
        private readonly Func<Task<IReadOnlyList<IReorderOption>>> _getReorderOptionsAsync;
        private readonly Lazy<IReadOnlyList<PlaylistItemParagraphMarker>> _paragraphMarkers;
        private readonly Lazy<IReadOnlyList<PlaylistItemVerseMarker>> _verseMarkers;
    }
}
