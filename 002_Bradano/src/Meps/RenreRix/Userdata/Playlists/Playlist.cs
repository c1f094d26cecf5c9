/*
 * Manages one playlist stored as a tag record. Its name, items, cover image and location map are
 * exposed as observables, and every change goes through a query provider. The item list is first
 * loaded from storage, and each later change replaces it with a whole new list pushed into a
 * subject. Add methods either resolve a location or import a file, then create the item record,
 * wrap it and insert it into the published list. Deleting an item or the whole playlist removes
 * media files that storage reports as no longer referenced from the independent media directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.RenreRix.Userdata.Import;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Operations;
using Bradano.Meps.RenreRix.Userdata.Reactive;
using Bradano.Meps.RenreRix.Userdata.Schema;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    internal sealed class Playlist : IPlaylist
    {
        /// <summary>
        /// Receives each complete replacement list built by PublishPlaylistItemsAsync; these lists
        /// follow the initial load in _playlistItems.
        /// </summary>
        private readonly Subject<IReadOnlyList<PlaylistItem>> _playlistItemsSubject = new Subject<IReadOnlyList<PlaylistItem>>();
        private readonly Subject<Unit> _deletedSubject = new Subject<Unit>();
        /// <summary>
        /// A single-slot gate that lets only one list update read and republish the items at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _itemsUpdateGate = new SemaphoreSlim(1, 1);
        private readonly TagDto _tagDto;
        private readonly IPlaylistQueryProvider _queries;
        private readonly IIndependentMediaImporter _independentMediaImporter;
        private readonly DirectoryInfo _independentMediaDirectory;
        /// <summary>
        /// A BehaviorSubject hands new Name subscribers the current name at once; it changes only
        /// after a rename that storage accepts.
        /// </summary>
        private readonly ISubject<string> _nameSubject;
        private readonly IObservable<IReadOnlyList<PlaylistItem>> _playlistItems;

        internal Playlist(TagDto dto, IPlaylistQueryProvider queries, IIndependentMediaImporter independentMediaImporter, DirectoryInfo independentMediaDirectory)
        {
            _tagDto = dto;
            _queries = queries;
            _independentMediaImporter = independentMediaImporter;
            _independentMediaDirectory = independentMediaDirectory;
            _nameSubject = new BehaviorSubject<string>(dto.Name);
            // The stream emits the loaded list, then every list pushed to the subject. Replay(1)
            // gives late subscribers the newest list, and the FirstAsync and Take(1) reads
            // elsewhere rely on this to see current state.
            _playlistItems = Observable.FromAsync(LoadPlaylistItems)
                                       .Concat(_playlistItemsSubject)
                                       .Replay(1)
                                       .LazyConnect();

            // Each item's thumbnail path is itself a stream, and Switch follows only the newest
            // one, so only the current first item sets the cover. An empty playlist falls back to
            // the default image.
            CoverImagePath = _playlistItems.Select(items => items.FirstOrDefault()?.ThumbnailFilePath ?? Observable.Return("default_thumbnail.png"))
                                           .Switch();

            Name = _nameSubject.AsObservable();
            PlaylistItems = _playlistItems;
            Deleted = _deletedSubject.AsObservable();
            // A new location map is built for every emitted item list, so it always matches the
            // latest items.
            LocationMap = _playlistItems.Select(playlistItems => new PlaylistItemLocationMap(playlistItems, independentMediaDirectory));
        }

        public IObservable<string> CoverImagePath { get; }
        public IObservable<IReadOnlyList<IPlaylistItem>> PlaylistItems { get; }
        public IObservable<IPlaylistItemLocationMap> LocationMap { get; }
        public IObservable<string> Name { get; }
        internal IObservable<Unit> Deleted { get; }

        public async Task<IPlaylistItem> AddDocumentPlaylistItemAsync(PublicationLocation publication, DocumentLocation document, IEnumerable<PlaylistItemParagraphMarker> paragraphMarkers, PlaybackMediaType mediaType, string label, EndAction endAction, TimeSpan baseDuration, Thumbnail thumbnail = null, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null)
        {
            // Documents are located by document id, track and issue, with book and chapter null.
            // The Bible overload below passes book and chapter instead and no track or issue.
            var location = await _queries.GetGuaranteedLocationAsync(null, null, document.MepsDocumentId, document.Track, publication.IssueTagNumber, publication.KeySymbol, publication.MepsLanguage, LocationType.DocumentOrBibleChapter).ConfigureAwait(false);
            // FirstAsync awaits the single wrapped item that the registration chain emits after
            // storage and the published list are both updated.
            return await RegisterPlaylistItem(location, mediaType.ParseMajorType(), label, endAction, _tagDto.TagId, baseDuration, thumbnail, paragraphMarkers, Enumerable.Empty<PlaylistItemVerseMarker>(), trimStartOffset, trimEndOffset, playlistPosition).FirstAsync();
        }

        public async Task<IPlaylistItem> AddBiblePlaylistItemAsync(PublicationLocation publicationLocation, BibleChapterLocation chapterLocation, IEnumerable<PlaylistItemVerseMarker> verseMarkers, PlaybackMediaType mediaType, string label, uint? documentId, EndAction endAction, TimeSpan baseDuration, Thumbnail thumbnail = null, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null)
        {
            var location = await _queries.GetGuaranteedLocationAsync(chapterLocation.BookNumber, chapterLocation.Chapter, documentId, null, null, publicationLocation.KeySymbol, publicationLocation.MepsLanguage, LocationType.DocumentOrBibleChapter).ConfigureAwait(false);
            return await RegisterPlaylistItem(location, mediaType.ParseMajorType(), label, endAction, _tagDto.TagId, baseDuration, thumbnail, Enumerable.Empty<PlaylistItemParagraphMarker>(), verseMarkers, trimStartOffset, trimEndOffset, playlistPosition).FirstAsync();
        }

        public async Task<IPlaylistItem> AddMediatorPlaylistItemAsync(MediatorLocation mediaLocation, PlaybackMediaType mediaType, string label, EndAction endAction, TimeSpan baseDuration, Thumbnail thumbnail = null, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null)
        {
            // The location type depends on the media type: Video maps to MediatorVideo and every
            // other value maps to MediatorAudio.
            var location = await _queries.GetGuaranteedLocationAsync(null, null, mediaLocation.MepsDocumentId, mediaLocation.Track, mediaLocation.IssueTagNumber, mediaLocation.KeySymbol, mediaLocation.MepsLanguage, mediaType == PlaybackMediaType.Video ? LocationType.MediatorVideo : LocationType.MediatorAudio).ConfigureAwait(false);
            return await RegisterPlaylistItem(location, mediaType.ParseMajorType(), label, endAction, _tagDto.TagId, baseDuration, thumbnail, Enumerable.Empty<PlaylistItemParagraphMarker>(), Enumerable.Empty<PlaylistItemVerseMarker>(), trimStartOffset, trimEndOffset, playlistPosition).FirstAsync();
        }

        public Task<IPlaylistItem> AddRemotePlaylistItemAsync(string displayName, Uri remoteMedia, uint? playlistPosition = null)
        {
            throw new NotSupportedException();
        }

        public async Task<IPlaylistItem> AddIndependentPlaylistItemAsync(Stream file, string filename, string mimeType, string label, EndAction endAction, TimeSpan duration, Thumbnail thumbnail = null, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null)
        {
            // The thumbnail is imported before the media file. With no thumbnail, the item is
            // stored with a null thumbnail filename.
            var thumbnailFilename = thumbnail == null 
                                        ? null
                                        : (await _independentMediaImporter.ImportThumbnailAsync(thumbnail).ConfigureAwait(false)).FilePath;

            // Take(1) waits until a current item list is available. Then the file is imported, a
            // playlist item record is created from the resulting media, and that record is
            // inserted into the published list.
            return await _playlistItems.Take(1)
                                       .SelectMany(_ => _independentMediaImporter.ImportAsync(file, mimeType, filename).ToObservable())
                                       .SelectMany(mediaDto => _queries.CreatePlaylistItemAsync(mediaDto, label, thumbnailFilename, endAction, _tagDto.TagId, duration, trimStartOffset, trimEndOffset, playlistPosition).ToObservable())
                                       .SelectMany(playlistItem => RegisterPlaylistItem(playlistItem, playlistPosition))
                                       .FirstAsync();
        }

        public async Task<RenameResult> RenameAsync(string newName)
        {
            // Null, empty or whitespace-only names are rejected before storage is touched.
            if (string.IsNullOrWhiteSpace(newName))
                return RenameResult.InvalidName;

            var result = await _queries.RenamePlaylistAsync(_tagDto, newName).ConfigureAwait(false);
            // A false result from storage is reported as NameTaken, and the name stream keeps its
            // old value.
            if (!result)
                return RenameResult.NameTaken;

            _nameSubject.OnNext(newName);
            return RenameResult.Success;
        }

        public async Task DeleteAsync()
        {
            // Storage returns the names of media files that no deleted item still uses. They are
            // matched against files in the independent media directory.
            var unreferencedMediaPaths = await _queries.DeletePlaylistAsync(_tagDto).ConfigureAwait(false);
            PruneIndependentMedia(unreferencedMediaPaths);

            // Deleted fires only after the storage delete and file pruning have finished.
            _deletedSubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// Identity is the tag id alone, so two instances for the same tag compare equal and hash
        /// alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Playlist other && _tagDto.TagId == other._tagDto.TagId;
        }

        public override int GetHashCode()
        {
            return _tagDto.TagId.GetHashCode();
        }

        private IObservable<IPlaylistItem> RegisterPlaylistItem(LocationDto location, MepsMajorMultimediaType mediaType, string label, EndAction endAction, int playlistTagId, TimeSpan duration, Thumbnail thumbnail, IEnumerable<PlaylistItemParagraphMarker> paragraphMarkers, IEnumerable<PlaylistItemVerseMarker> verseMarkers, TimeSpan? trimStartOffset, TimeSpan? trimEndOffset, uint? playlistPosition)
        {
            // ImportThumbnailAsync is called here, so the thumbnail import starts before the chain
            // below is subscribed. Without a thumbnail, the chain receives a null filename.
            var thumbnailFilename = thumbnail != null 
                                        ? _independentMediaImporter.ImportThumbnailAsync(thumbnail).ToObservable().Select(media => media.FilePath)
                                        : Observable.Return<string>(null);

            return _playlistItems.Take(1)
                                 .SelectMany(_ => thumbnailFilename)
                                 .SelectMany(x => _queries.CreatePlaylistItemAsync(label, endAction, x, location, playlistTagId, duration, mediaType, paragraphMarkers, verseMarkers, trimStartOffset, trimEndOffset, playlistPosition).ToObservable())
                                 .SelectMany(playlistItem => RegisterPlaylistItem(playlistItem, playlistPosition));
        }

        /// <summary>
        /// Wraps a stored item record and inserts it into the published list, then emits the
        /// wrapped item once the new list has been published.
        /// </summary>
        private IObservable<IPlaylistItem> RegisterPlaylistItem(PlaylistItemData playlistItem, uint? playlistPosition)
        {
            return _playlistItems.Take(1)
                                 .Select(_ => AttachPlaylistItem(playlistItem))
                                 .SelectMany(attachedPlaylistItem => Observable.FromAsync(() => PublishPlaylistItemsAsync(playlistItems =>
                                 {
                                     var currentItems = playlistItems.ToList();
                                     if (playlistPosition.HasValue)
                                     {
                                         var position = playlistPosition.Value;
                                         // The position is a zero-based index into the current
                                         // list: inserting at 0 into [A, B] gives [new, A, B].
                                         // List.Insert throws if the position exceeds the item
                                         // count.
                                         currentItems.Insert((int)position, attachedPlaylistItem);
                                     }
                                     else
                                     {
                                         // With no position given, the item goes to the end of the
                                         // list.
                                         currentItems.Add(attachedPlaylistItem);
                                     }

                                     return currentItems;
                                 })).Select(_ => attachedPlaylistItem));
        }

        private async Task PublishPlaylistItemsAsync(Func<IReadOnlyList<PlaylistItem>, List<PlaylistItem>> update)
        {
            // Updates run one at a time, each on the latest list, so none overwrites another.
            await _itemsUpdateGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The latest list is read inside the gate, so each update builds on the result of
                // the update before it.
                var currentItems = await _playlistItems.FirstAsync();
                // The update function gets the current list and returns a new one, which every
                // subscriber then receives.
                _playlistItemsSubject.OnNext(update(currentItems));
            }
            finally
            {
                _itemsUpdateGate.Release();
            }
        }

        private async Task<IReadOnlyList<PlaylistItem>> LoadPlaylistItems()
        {
            var playlistTagItemDtos = await _queries.GetAllPlaylistItemsAsync(_tagDto.TagId).ConfigureAwait(false);
            // Loaded records are wrapped the same way as newly added ones, so their deletion and
            // reordering behave the same.
            return playlistTagItemDtos.Select(AttachPlaylistItem).ToList();
        }

        private PlaylistItem AttachPlaylistItem(PlaylistItemData data)
        {
            // The reorder callback captures only the item id, so options are computed from
            // whatever list is current when they are requested.
            var playlistItem = new PlaylistItem(data, _queries, _independentMediaImporter, _independentMediaDirectory, () => GetReorderOptionsAsync(data.PlaylistItem.PlaylistItemId));

            // The Deleted event carries the media names that storage reports as unreferenced.
            // Take(1) ends the subscription after the first deletion.
            playlistItem.Deleted                                                     // first, when we experience a deleted event from the playlist item
                        .Select(PruneIndependentMedia)                               // remove it's file
                        .Select(_ => Observable.FromAsync(() => PublishPlaylistItemsAsync(   // then, take the playlist's current items
                                                   currentPlaylists => currentPlaylists.Except(new[] { playlistItem }).ToList()))) // remove the item being deleted and publish the result
                        .Take(1)                                                     // handle only the first deleted event
                        .Merge()                                                     // and flatten the inner sequence into our outer stream
                        .Subscribe();

            return playlistItem;
        }

        /// <summary>
        /// Offers one option for every position except the item's current one: four items with the
        /// target at index 1 give options 0, 2 and 3.
        /// </summary>
        private async Task<IReadOnlyList<IReorderOption>> GetReorderOptionsAsync(int itemId)
        {
            var playlistItems = await _playlistItems.FirstAsync();
            var itemsList = playlistItems.ToList();
            // First throws if no item in the current list has this id.
            var index = itemsList.IndexOf(itemsList.First(item => item.Dto.PlaylistItem.PlaylistItemId == itemId));

            return Enumerable.Range(0, itemsList.Count)
                             .Except(new[] { index })
                             .Select(position => new ReorderOption((uint) position, () => ReorderAsync(itemId, position)))
                             .ToList();
        }

        /// <summary>
        /// Pairs a target position with a deferred move, so nothing changes until SelectAsync is
        /// called.
        /// </summary>
        private sealed class ReorderOption : IReorderOption
        {
            private readonly Func<Task> _selectAsync;

            public ReorderOption(uint position, Func<Task> selectAsync)
            {
                _selectAsync = selectAsync;
                Position = position;
            }

            public uint Position { get; }

            public Task SelectAsync()
            {
                return _selectAsync();
            }
        }

        private async Task ReorderAsync(int itemId, int newPosition)
        {
            // Storage performs the move and returns the full ordered list of item ids, and the
            // published list is rebuilt in that order.
            var newItemOrder = await _queries.MovePlaylistItemAsync(_tagDto.TagId, itemId, newPosition).ConfigureAwait(false);

            await PublishPlaylistItemsAsync(currentItems =>
            {
                var itemsById = currentItems.ToDictionary(item => item.Dto.PlaylistItem.PlaylistItemId);
                // Every returned id must exist in the current list; otherwise the dictionary
                // lookup throws and nothing is published.
                return newItemOrder.Select(id => itemsById[id]).ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns Unit so it can be used inside a Select. Files are matched by name only, and
        /// files not in the list are left in place.
        /// </summary>
        private Unit PruneIndependentMedia(IEnumerable<string> unreferencedMediaPaths)
        {
            var paths = unreferencedMediaPaths.ToList();
            var previousMedia = _independentMediaDirectory.EnumerateFiles().Where(file => paths.Contains(file.Name));
            foreach (var file in previousMedia)
                file.Delete();

            return Unit.Default;
        }
    }
}
