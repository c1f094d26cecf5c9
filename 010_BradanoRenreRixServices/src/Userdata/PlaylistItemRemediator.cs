/*
 * Repairs playlist items whose markers carry the value uint.MaxValue by rebuilding them from
 * another marker source: a publication's document markers, a Bible's chapter markers, or the
 * markers carried by media files. Each RemediateAsync overload first looks up where the item sits
 * using one snapshot of the playlist's LocationMap. A GetUpdatedMarkers overload then keeps the
 * source markers that overlap the time window of the old markers. UpdateDocumentPlaylistItem or
 * UpdateBiblePlaylistItem then adds a replacement item that copies the old item's label, trims,
 * end action, duration and thumbnail. UpdatePlaylistItem places that replacement at the old item's
 * index and then deletes the old item. The Bible info used for verse-id and book lookups is
 * resolved once, lazily, and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.RenreRix.Services.Userdata;

namespace Bradano.RenreRix.Services.UserData
{
    public sealed class PlaylistItemRemediator : IPlaylistItemRemediator
    {
        private readonly IMepsUnit _mepsUnit;
        private readonly IFileStorage _fileStorage;
        /// <summary>
        /// Resolved on first use, not at construction, so a missing entry only surfaces as First's
        /// InvalidOperationException when a Bible lookup first needs it.
        /// </summary>
        private readonly Lazy<BibleInfo> _pubMediaBibleInfo;

        /// <summary>
        /// Either argument may be null, in which case the instance is taken from the global service
        /// locator.
        /// </summary>
        public PlaylistItemRemediator(IMepsUnit mepsUnit = null, IFileStorage fileStorage = null)
        {
            _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            _fileStorage = fileStorage ?? ServiceLocator.Current.GetInstance<IFileStorage>();
            _pubMediaBibleInfo = new Lazy<BibleInfo>(() =>
            {
                return _mepsUnit.GetBibleInfos().First(info => info.Name == "NWTR");
            });
        }

        /// <summary>
        /// Either check on its own is enough: a paragraph range starting at uint.MaxValue, or a
        /// verse marker whose id is uint.MaxValue. An item with neither is left alone.
        /// </summary>
        public bool NeedsRemediation(IPlaylistItem playlistItem)
        {
            if (playlistItem.ParagraphMarkers.Any(
                marker => marker.Ranges.Any(
                    range => range.StartParagraphIndex == uint.MaxValue)))
            {
                return true;
            }

            if (playlistItem.VerseMarkers.Any(item => item.VerseId == uint.MaxValue))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the first LocationMap emission is used. The item's publication and document are the
        /// keys of the first map entries whose item set contains it.
        /// </summary>
        public Task<IPlaylistItem> RemediateAsync(IPlaylist playlist, IPlaylistItem playlistItem, IPublication publication)
        {
            return playlist.LocationMap
                .Take(1)
                .Select(locations => {
                    return (
                        locations.ItemsByPublication.FirstOrDefault(entry => entry.Value.Contains(playlistItem)).Key,
                        locations.ItemsByDocument.FirstOrDefault(entry => entry.Value.Contains(playlistItem)).Key
                    );
                })
                .Select(location => {
                    // FirstOrDefault over a dictionary yields a default pair whose Key is null
                    // when nothing matches, so a null here means the item is missing from that
                    // map. The exception then faults the returned task.
                    if (location.Item1 is null || location.Item2 is null) {
                        throw new ArgumentException("The playlist item does not represent a document.");
                    }
                    return location;
                })
                .SelectMany(location => UpdateDocumentPlaylistItem(
                    playlist: playlist,
                    playlistItem: playlistItem,
                    pubLocation: location.Item1,
                    docLocation: location.Item2,
                    updatedMarkers: GetUpdatedMarkers(playlistItem.ParagraphMarkers, publication, location.Item2).ToList()))
                .ToTask();
        }

        /// <summary>
        /// Same flow as the document overload, but the item is located through the Bible-chapter
        /// map and its verse markers are rebuilt from the Bible's media markers.
        /// </summary>
        public Task<IPlaylistItem> RemediateAsync(IPlaylist playlist, IPlaylistItem playlistItem, IBible bible)
        {
            return playlist.LocationMap
                .Take(1)
                .Select(locations => {
                    return (
                        locations.ItemsByPublication.FirstOrDefault(entry => entry.Value.Contains(playlistItem)).Key,
                        locations.ItemsByBibleChapter.FirstOrDefault(entry => entry.Value.Contains(playlistItem)).Key
                    );
                })
                .Select(location => {
                    if (location.Item1 is null || location.Item2 is null) {
                        throw new ArgumentException("The playlist item does not represent a Bible chapter.");
                    }
                    return location;
                })
                .SelectMany(location => UpdateBiblePlaylistItem(
                    playlist: playlist,
                    playlistItem: playlistItem,
                    pubLocation: location.Item1,
                    bibleLocation: location.Item2,
                    updatedMarkers: GetUpdatedMarkers(playlistItem.VerseMarkers, bible, location.Item2).ToList()))
                .ToTask();
        }

        /// <summary>
        /// Unlike the other overloads, a missing marker source or publication location returns the
        /// original item instead of failing. The Bible-chapter map is checked before the document
        /// map, so an item listed in both is treated as a Bible item.
        /// </summary>
        public async Task<IPlaylistItem> RemediateAsync(
            IPlaylist playlist,
            IPlaylistItem playlistItem,
            IEnumerable<IMediaFile> mediaFiles)
        {
            // Only the first media file that has a marker container supplies markers; containers
            // on later files are ignored.
            var markers = mediaFiles.Select(file => file.Markers).FirstOrDefault(container => container != null)?.Markers;
            if (markers is null) {
                return playlistItem;
            }

            var locationMap = await playlist.LocationMap.FirstAsync();
            var pubLocation = locationMap.ItemsByPublication.FirstOrDefault(entry => entry.Value.Contains(playlistItem)).Key;
            if (pubLocation is null) {
                return playlistItem;
            }

            var bibleLocation = locationMap.ItemsByBibleChapter.FirstOrDefault(entry => entry.Value.Contains(playlistItem)).Key;
            if (bibleLocation is not null) {
                var book = GetBibleBook(pubLocation, bibleLocation);
                // A null book and a chapter number absent from the book both end in the same
                // exception.
                var chapter = (book?.Chapters.FirstOrDefault(chapterLocation => chapterLocation.ChapterNumber == bibleLocation.Chapter)) ??
                    throw new InvalidOperationException($"Bad Bible location - Book: {bibleLocation.BookNumber} Chapter: {bibleLocation.Chapter}");

                return await UpdateBiblePlaylistItem(
                    playlist: playlist,
                    playlistItem: playlistItem,
                    pubLocation: pubLocation,
                    bibleLocation: bibleLocation,
                    updatedMarkers: GetUpdatedMarkers(playlistItem.VerseMarkers, markers, chapter).ToList());
            }
            
            var docLocation = locationMap.ItemsByDocument.FirstOrDefault(entry => entry.Value.Contains(playlistItem)).Key;
            if (docLocation is not null) {
                var updatedMarkers = GetUpdatedMarkers(
                    docLocation,
                    playlistItem.ParagraphMarkers,
                    markers);
                return await UpdateDocumentPlaylistItem(
                    playlist: playlist,
                    playlistItem: playlistItem,
                    pubLocation: pubLocation,
                    docLocation: docLocation,
                    updatedMarkers: updatedMarkers.ToList());
            }

            return playlistItem;
        }

        /// <summary>
        /// The item list is read once to find the old item's position. The replacement is added at
        /// that index before the old item is deleted, so it takes the old item's place. If adding
        /// fails, the delete never runs and the original stays in the playlist. The emitted value
        /// is the new item, not the deleted one.
        /// </summary>
        private IObservable<IPlaylistItem> UpdatePlaylistItem(IPlaylist playlist, IPlaylistItem playlistItem, Func<uint, Task<IPlaylistItem>> addPlaylistItemAsync)
        {
            return playlist.PlaylistItems
                .Take(1)
                .Select(items => (uint)items.ToList().IndexOf(playlistItem))
                .Select(index => addPlaylistItemAsync(index))
                .Merge()
                .Select(newItem => Observable.FromAsync(() => playlistItem.DeleteAsync()).Select(_ => newItem))
                .Merge()
                .Take(1);
        }

        private IObservable<IPlaylistItem> UpdateDocumentPlaylistItem(
            IPlaylist playlist,
            IPlaylistItem playlistItem,
            PublicationLocation pubLocation,
            DocumentLocation docLocation,
            IReadOnlyList<PlaylistItemParagraphMarker> updatedMarkers)
        {
            // With no overlapping markers there is nothing to rebuild, so the original item is
            // returned and the playlist is not touched.
            if (!updatedMarkers.Any()) {
                return Observable.Return(playlistItem);
            }

            return UpdatePlaylistItem(playlist, playlistItem, async index =>
            {
                // The stream is disposed only when the lambda ends, after the add call has been
                // awaited, so it stays open while the new thumbnail is read from it.
                using var thumbnail = await OpenExistingThumbnailAsync(playlistItem).FirstAsync();
                var label = await playlistItem.Label.FirstAsync();
                var mediaType = playlistItem.MediaType;
                var endAction = await playlistItem.EndAction.FirstAsync();
                var baseDuration = playlistItem.BaseDuration;
                // The reopened stream is always passed on labelled as JPEG, whatever the stored
                // file holds.
                var newThumbnail = new Thumbnail(thumbnail, "image/jpeg");
                var startTrim = await playlistItem.StartTrimOffset.FirstAsync();
                var endTrim = await playlistItem.EndTrimOffset.FirstAsync();

                return await playlist.AddDocumentPlaylistItemAsync(
                    pubLocation,
                    docLocation,
                    updatedMarkers,
                    mediaType,
                    label,
                    endAction,
                    baseDuration,
                    newThumbnail,
                    startTrim,
                    endTrim,
                    index);
            });
        }

        private IObservable<IPlaylistItem> UpdateBiblePlaylistItem(
            IPlaylist playlist,
            IPlaylistItem playlistItem,
            PublicationLocation pubLocation,
            BibleChapterLocation bibleLocation,
            IReadOnlyList<PlaylistItemVerseMarker> updatedMarkers)
        {
            if (!updatedMarkers.Any()) {
                return Observable.Return(playlistItem);
            }

            return UpdatePlaylistItem(playlist, playlistItem, async index =>
            {
                using var thumbnail = await OpenExistingThumbnailAsync(playlistItem).FirstAsync();
                var label = await playlistItem.Label.FirstAsync();
                var mediaType = playlistItem.MediaType;
                // No bookmark is carried over to the rebuilt Bible item.
                var bookmark = null as uint?;
                var endAction = await playlistItem.EndAction.FirstAsync();
                var baseDuration = playlistItem.BaseDuration;
                var newThumbnail = new Thumbnail(thumbnail, "image/jpeg");
                var startTrim = await playlistItem.StartTrimOffset.FirstAsync();
                var endTrim = await playlistItem.EndTrimOffset.FirstAsync();

                return await playlist.AddBiblePlaylistItemAsync(
                    pubLocation,
                    bibleLocation,
                    updatedMarkers,
                    mediaType,
                    label,
                    bookmark,
                    endAction,
                    baseDuration,
                    newThumbnail,
                    startTrim,
                    endTrim,
                    index);
            });
        }
        
        /// <summary>
        /// Gets the user-data folder, resolves each thumbnail path the item emits to a file there,
        /// and opens it for reading. Only the first opened stream is emitted.
        /// </summary>
        private IObservable<Stream> OpenExistingThumbnailAsync(IPlaylistItem playlistItem)
        {
            return Observable.FromAsync(() => _fileStorage.GetFolder(RenviniaFileStorage.UserDataFolderPath))
                .SelectMany(userdataFolder => playlistItem.ThumbnailFilePath.Select(userdataFolder.GetFile))
                .Merge()
                .Select(file => file.OpenRead())
                .Merge()
                .Take(1);
        }

        private IEnumerable<PlaylistItemVerseMarker> GetUpdatedMarkers(
            IEnumerable<PlaylistItemVerseMarker> incompleteMarkers, IEnumerable<IMarker> markers, ChapterLocation chapter)
        {
            // The window runs from the earliest marker start to the latest marker end. Markers at
            // 10s lasting 5s and at 20s lasting 3s give a window of 10s to 23s. Min and Max throw
            // on an empty sequence, so this needs at least one old marker.
            var start = incompleteMarkers.Min(marker => marker.MarkerStartTime);
            var end = incompleteMarkers.Max(marker => marker.MarkerStartTime + marker.MarkerDuration);

            // Media markers are keyed by verse number, so each one is turned into a verse id for
            // this book and chapter. Markers whose verse has no id are dropped.
            return markers
                .Where(marker => marker.VerseNumber.HasValue && IsInRange(start, end, marker.StartTime, marker.Duration))
                .Select(marker => (
                    _mepsUnit.GetVerseId(_pubMediaBibleInfo.Value, chapter.BookNumber, chapter.ChapterNumber, marker.VerseNumber.Value),
                    marker))
                .Where(verseMarker => verseMarker.Item1.HasValue)
                .Select(verseMarker => new PlaylistItemVerseMarker(
                    (uint)(int)verseMarker.Item1.Value,
                    verseMarker.marker.Label,
                    verseMarker.marker.StartTime,
                    verseMarker.marker.Duration,
                    verseMarker.marker.EndTransitionDuration ?? TimeSpan.Zero));
        }

        private IEnumerable<PlaylistItemVerseMarker> GetUpdatedMarkers(
            IEnumerable<PlaylistItemVerseMarker> incompleteMarkers, IBible bible, BibleChapterLocation bibleLocation)
        {
            // If no book with videos matches the chapter's book number, the element type's default
            // value is used for the lookup.
            var book = bible.BooksWithVideos.FirstOrDefault(book => (int)book == bibleLocation.BookNumber);
            // The window is kept in ticks because the Bible's media markers report their start and
            // duration as ticks.
            var startTicks = incompleteMarkers.Min(marker => marker.MarkerStartTime).Ticks;
            var endTicks = incompleteMarkers.Max(marker => marker.MarkerStartTime + marker.MarkerDuration).Ticks;
            return bible.GetMediaMarkers(book, bibleLocation.Chapter)
                .Where(entry => IsInRange(startTicks, endTicks, entry.Value.StartTimeTicks, entry.Value.DurationTicks))
                .Select(entry => new PlaylistItemVerseMarker(
                    (uint)entry.Key.Value,
                    entry.Value.Label,
                    TimeSpan.FromTicks(entry.Value.StartTimeTicks),
                    TimeSpan.FromTicks(entry.Value.DurationTicks),
                    TimeSpan.FromTicks((long)entry.Value.EndTransitionDurationTicks)));
        }

        private IEnumerable<PlaylistItemParagraphMarker> GetUpdatedMarkers(
            IEnumerable<PlaylistItemParagraphMarker> incompleteMarkers, IPublication publication, DocumentLocation docLocation)
        {
            var start = incompleteMarkers.Min(marker => marker.MarkerStartTime);
            var end = incompleteMarkers.Max(marker => marker.MarkerStartTime + marker.MarkerDuration);

            // The document is found by its id. Its media markers are converted to playlist markers
            // before the window filter, so the filter works on TimeSpan values.
            return publication.GetMediaMarkers(publication.FindDocumentById((int)docLocation.MepsDocumentId))
                .ToPlaylistItemMarkers()
                .Where(marker => IsInRange(start, end, marker.MarkerStartTime, marker.MarkerDuration));
        }

        private IEnumerable<PlaylistItemParagraphMarker> GetUpdatedMarkers(DocumentLocation docLocation,
            IEnumerable<PlaylistItemParagraphMarker> incompleteMarkers, IEnumerable<IMarker> remoteMarkers)
        {
            var start = incompleteMarkers.Min(marker => marker.MarkerStartTime);
            var end = incompleteMarkers.Max(marker => marker.MarkerStartTime + marker.MarkerDuration);
            
            // Markers without a paragraph id are removed before the lookup is built, because only
            // paragraph-linked markers can be grouped by document.
            remoteMarkers = remoteMarkers
                .Where(marker => marker.MepsParagraphId.HasValue && IsInRange(start, end, marker.StartTime, marker.Duration));

            // The lookup may hold markers from several documents; only those for this item's
            // document are returned.
            return PubMediaParagraphMarkerLookup.Create(remoteMarkers)
                .GetParagraphMarkers((int)docLocation.MepsDocumentId).Values;
        }

        private bool IsInRange(TimeSpan rangeStart, TimeSpan rangeEnd, TimeSpan markerStart, TimeSpan markerDuration) =>
            IsInRange(rangeStart.Ticks, rangeEnd.Ticks, markerStart.Ticks, markerDuration.Ticks);

        /// <summary>
        /// A marker counts when its start lies inside the window, with both ends inclusive.
        /// Otherwise it counts only when its end falls strictly inside. With a window of 10s to
        /// 23s, a marker at 8s lasting 4s ends at 12s and counts, and one starting at 23s counts.
        /// One at 8s lasting 20s ends at 28s and does not count, even though it spans the whole
        /// window.
        /// </summary>
        private bool IsInRange(long rangeStart, long rangeEnd, long markerStart, long markerDuration)
        {
            if (markerStart < rangeStart || markerStart > rangeEnd) {
                var end = markerStart + markerDuration;
                return end > rangeStart && end < rangeEnd;
            }
            return true;
        }

        /// <summary>
        /// Looks the book up against the shared Bible info, in the language the publication
        /// location records.
        /// </summary>
        private BibleBook GetBibleBook(
            PublicationLocation pubLocation, BibleChapterLocation bibleLocation) =>
            _mepsUnit.GetBibleBook(
                (int)bibleLocation.BookNumber,
                _pubMediaBibleInfo.Value,
                _mepsUnit.GetLanguage((int)pubLocation.MepsLanguage).Id);
    }
}
