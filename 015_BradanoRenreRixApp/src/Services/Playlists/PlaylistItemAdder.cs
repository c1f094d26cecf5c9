/*
 * Turns media files, documents, Bible chapters or verse selections and mediator items into
 * playlist items, each with an end action and, where one can be found or made, a thumbnail. The
 * public methods resolve their inputs, such as the language, the duration or the
 * highest-resolution stream source. They then call a few private builders, which open or render a
 * thumbnail and pass everything to the playlist's own add method. An independent file is probed
 * for metadata and rewound. Images are resized or re-encoded; videos with a parseable filename are
 * copied to a temp folder, sideloaded, and resolved to a Bible chapter, then a document, then a
 * mediator item. Selected markers are split into adjacent runs, which Rx Concat adds one after
 * another; any dependency not passed in comes from the service locator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using MoreLinq;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.Meps.FilenameParsing;
using Bradano.RenreRix.IO;

using Bradano.Meps.XPlat.IO;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Media.Metadata;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Utilities;
using Bradano.RenreRix.Services.Userdata;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.References;

namespace Bradano.RenreRix.App.Services.Playlists
{
    public sealed partial class PlaylistItemAdder : IPlaylistItemAdder
    {
        // 4K Ultra HD
        private const int ImageMaxWidth = 3840;
        /// <summary>
        /// AddImageAsync scales JPEG and HEIC input to fit within these bounds; PNG and GIF streams
        /// are stored at their original size.
        /// </summary>
        private const int ImageMaxHeight = 2160;

        // 16:9 aspect ratio
        private const int ImageThumbnailWidth = 445;
        /// <summary>
        /// Bounds for every thumbnail generated here: video frames, verse and document frames, and
        /// the image thumbnail made in AddImageAsync.
        /// </summary>
        private const int ImageThumbnailHeight = 250;

        /// <summary>
        /// Quality passed to every ResizeAsync and CreateThumbnailAsync call in this class.
        /// </summary>
        private const int JpegCompressionQuality = 80;

        /// <summary>
        /// Playback length given to every item built by AddImageAsync, because a still image has no
        /// duration of its own.
        /// </summary>
        private static readonly TimeSpan ImageDuration = TimeSpan.FromSeconds(4);

        /// <summary>
        /// Its DefaultEndAction observable is read with FirstAsync when an item is added, so the
        /// preference current at that moment is used.
        /// </summary>
        private readonly IPlaylistPreferences _playlistPreferences;
        /// <summary>
        /// Used only for video files whose filename the filename parser accepts.
        /// </summary>
        private readonly IMediaSideloader _sideloader;
        /// <summary>
        /// Queried in AddFromSideload for the sideloaded key, first as a Bible and then as a
        /// publication.
        /// </summary>
        private readonly IPublicationCollection _publicationCollection;
        private readonly IMepsUnit _mepsUnit;
        private readonly IFileStorage _fileStorage;
        /// <summary>
        /// Supplies thumbnail images whenever no video source is available to render a frame from.
        /// </summary>
        private readonly IImageLocatorService _imageLocator;

        /// <summary>
        /// Each argument that is null is taken from CommonServiceLocator, so callers can inject
        /// some dependencies and leave the rest to the locator.
        /// </summary>
        public PlaylistItemAdder(
            IImageLocatorService imageLocator = null,
            IMepsUnit mepsUnit = null,
            IPlaylistPreferences playlistPreferences = null,
            IMediaSideloader sideloader = null,
            IPublicationCollection publicationCollection = null,
            IFileStorage fileStorage = null)
        {
            // Lookups run here in the constructor, so a missing registration surfaces when the
            // adder is created rather than when it is first used.
            _imageLocator = imageLocator ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IImageLocatorService>();
            _mepsUnit = mepsUnit ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IMepsUnit>();
            _playlistPreferences = playlistPreferences ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IPlaylistPreferences>();
            _sideloader = sideloader ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IMediaSideloader>();
            _publicationCollection = publicationCollection ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IPublicationCollection>();
            _fileStorage = fileStorage ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IFileStorage>();
        }

        /// <exception cref="InvalidOperationException">Thrown when the attached file is neither an image nor a video.</exception>
        public async Task<IPlaylistItem> AddIndependentItemAsync(IPlaylist destination, Stream mediaStream, string path, string filename, string title = null, uint? position = null)
        {
            // Local function that captures mediaStream, path, filename, title and position. It is
            // used directly for videos whose filename doesn't parse, and as the fallback when a
            // sideload doesn't report success.
            async Task<IPlaylistItem> AddVideoAsync()
            {
                // Reading metadata consumes the stream, so it is rewound before the playlist
                // stores it.
                var videoMetadata = await MediaFiles.GetVideoFileMetadataAsync(mediaStream, filename).ConfigureAwait(false);
                mediaStream.Seek(0, SeekOrigin.Begin);

                // The thumbnail frame is rendered from the file at path, not from mediaStream.
                var mediaSource = (VideoSource)path;

                // The frame time is half the duration, capped at one second. A 10 s video gives
                // min(5, 1) = 1 s, and a 1.5 s clip gives 0.75 s, so short clips still get a frame
                // inside their length.
                using (var thumbnailStream = await mediaSource.CreateThumbnailAsync(TimeSpan.FromSeconds(Math.Min(videoMetadata.Duration.TotalSeconds / 2, 1)), ImageThumbnailWidth, ImageThumbnailHeight, JpegCompressionQuality).ConfigureAwait(false))
                {
                    // The label comes from the title argument, then from a non-blank embedded
                    // title, then from the filename without its extension ("clip.mp4" gives
                    // "clip"). A null thumbnail stream gives a null Thumbnail.
                    return await destination.AddIndependentPlaylistItemAsync(mediaStream, filename, videoMetadata.MimeType, title ?? (string.IsNullOrWhiteSpace(videoMetadata.Title) ? Path.GetFileNameWithoutExtension(filename) : videoMetadata.Title), await _playlistPreferences.DefaultEndAction.FirstAsync(), videoMetadata.Duration, thumbnailStream == null ? (Thumbnail)null : new Thumbnail(thumbnailStream, "image/jpeg"), playlistPosition: position).ConfigureAwait(false);
                }
            }

            // An unrecognized file returns null to the caller; only a recognized type other than
            // image or video throws.
            var metadata = await MediaFiles.GetGenericFileMetadataAsync(mediaStream, filename).ConfigureAwait(false);
            if (metadata == null)
            {
                return null;
            }

            // GetGenericFileMetadataAsync read from the stream, so it is rewound before either
            // branch reads the content again.
            mediaStream.Seek(0, SeekOrigin.Begin);

            switch (metadata.MediaFileType)
            {
                case MediaFileType.Image:
                    // Images take the resize and thumbnail path with the preference-derived end
                    // action, since no end action is passed.
                    return await AddImageAsync(metadata, destination, mediaStream, filename, title: title, position: position);

                case MediaFileType.Video:
                    // Only filenames the parser recognizes are tried as sideloads; any other video
                    // becomes a plain independent item.
                    if (!FilenameParser.TryParse(filename, out _))
                    {
                        return await AddVideoAsync();
                    }

                    // Either of these results means the file is now installed as a media card; any
                    // other result falls back to AddVideoAsync.
                    var validSideloadResults = new[] { MediaSideloadAttemptResult.SuccessfullySideloaded, MediaSideloadAttemptResult.PreviousInstallationOverwritten };

                    // Without a temp folder nothing can be sideloaded, and null is returned
                    // instead of the plain-video fallback.
                    var tempFolder = await _fileStorage.GetFolder(RenviniaFileStorage.TempFolderPath).ConfigureAwait(false);
                    if (tempFolder == null)
                    {
                        return null;
                    }

                    // The copy keeps the filename the parser accepted above; ReplaceExisting
                    // overwrites a leftover file of the same name.
                    var tempFile = await tempFolder.CreateFile(filename, CollisionOption.ReplaceExisting).ConfigureAwait(false);
                    // The write stream is disposed before ProcessAsync starts, so the copy is
                    // complete when the sideloader reads the file.
                    using (var readWriteStream = await tempFile.OpenReadWrite().ConfigureAwait(false))
                    {
                        await mediaStream.CopyToAsync(readWriteStream).ConfigureAwait(false);
                    }

                    // Take(1) keeps only the first status the sideloader emits, SelectMany maps it
                    // to an observable of one item, and FirstAsync awaits that item.
                    return await _sideloader.ProcessAsync(new List<IFile>() { tempFile }, new CancellationTokenSource()).Take(1).SelectMany(status =>
                    {
                        if (!validSideloadResults.Contains(status.MediaSideloadAttemptResult))
                        {
                            // The video is added as an ordinary independent item.
                            return AddVideoAsync().ToObservable();
                        }
                        // Resolves the installed card to a Bible chapter, document or mediator
                        // item, in that order.
                        return AddFromSideload(destination, status.MediaCard);
                    }).FirstAsync();
            }

            // Reached for every MediaFileType other than Image and Video.
            throw new InvalidOperationException($"Only image and video files are supported, {path} does not qualify.");
        }

        public Task<IEnumerable<IPlaylistItem>> AddInstalledDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, string label, IMediaCard mediaCard, uint? position = null)
        {
            // Installed media: the duration and the frame source both come from the media card,
            // the source from its file path.
            return AddDocumentPlaylistItemsAsync(playlist, publicationLocation, documentLocation, mediaType, bibleInfo, markers, mediaCard.Duration, label, (VideoSource)mediaCard.FilePath, position);
        }

        public Task<IEnumerable<IPlaylistItem>> AddStreamingDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, string label, StreamOptions streamOptions, uint? position = null)
        {
            // Streaming media: the duration comes from the stream options, and frames are rendered
            // from the highest-resolution source.
            return AddDocumentPlaylistItemsAsync(playlist, publicationLocation, documentLocation, mediaType, bibleInfo, markers, streamOptions.Duration, label, GetHighestResolutionSource(streamOptions), position);
        }

        public Task<IPlaylistItem> AddDocumentPlaylistItemAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, IEnumerable<PlaylistItemParagraphMarker> markers, PlaybackMediaType mediaType, string label, TimeSpan duration)
        {
            // The typed null picks the private overload that takes a thumbnail source and makes it
            // use the image locator instead of rendering a frame.
            return AddDocumentPlaylistItemAsync(playlist, publicationLocation, documentLocation, markers, mediaType, label, duration, (VideoSource)null);
        }

        public Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, MediatorLocation location, PlaybackMediaType mediaType, string label, StreamOptions streamOptions, uint? position = null)
        {
            // Only the duration is taken from the stream options; the thumbnail is looked up by
            // mediator location.
            return AddMediatorPlaylistItemAsync(playlist, location, mediaType, label: label, duration: streamOptions.Duration, position: position);
        }

        public Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, Bradano.Meps.Mediator.Entity.IMediaItem mediatorItem, uint? position = null)
        {
            // The mediator duration is in seconds, so 90 becomes a TimeSpan of 1:30.
            return AddMediatorPlaylistItemAsync(playlist, mediatorItem.ToMediatorLocation(_mepsUnit), mediatorItem.Type.ToUserdataType(), label: mediatorItem.Title, duration: TimeSpan.FromSeconds(mediatorItem.Duration), position: position);
        }

        public Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, Multimedia multimedia, string label, TimeSpan duration, uint? position = null)
        {
            return AddMediatorPlaylistItemAsync(playlist, multimedia.ToMediatorLocation(), multimedia.MultimediaType.ToUserdataType(), label, duration, position);
        }

        public Task<IPlaylistItem> AddLocalMediatorPlaylistItemAsync(IPlaylist playlist, IMediaCard mediaCard, uint? position = null)
        {
            // A local card supplies its key, title and duration directly.
            return AddMediatorPlaylistItemAsync(playlist, mediaCard.MediaKey.ToMediatorLocation(), mediaCard.MediaKey.MediaType.ToUserdataType(), mediaCard.Title, mediaCard.Duration, position);
        }

        public Task<IEnumerable<IPlaylistItem>> AddInstalledBiblePlaylistItemsAsync(IPlaylist playlist, IMediaCard mediaCard, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, uint? position = null)
        {

            // A null language or a null Id fails the pattern match and throws, so no item is added
            // with an unresolved language.
            if (!(_mepsUnit.GetLanguage(mediaCard.MediaKey.MepsLanguage)?.Id is LanguageId languageId)) { throw new Exception($"Unknown language: {mediaCard.MediaKey.MepsLanguage}"); }

            return CreateBiblePlaylistItemsForInstalledPubAsync(playlist, languageId, bibleInfo, chapterLocation, verseMarkers, mediaCard.Duration, (VideoSource)mediaCard.FilePath, position);
        }

        public Task<IPlaylistItem> AddStreamingBiblePlaylistItemAsync(IPlaylist playlist, LanguageId languageId, Bradano.Meps.PubMedia.Metadata.IMediaFile mediaFile, BibleInfo bibleInfo, ChapterLocation chapterLocation)
        {
            // Adds the whole chapter as one item with no markers and no position argument.
            return AddBibleChapterPlaylistItemAsync(playlist, languageId: languageId, bibleInfo: bibleInfo, chapterLocation: chapterLocation, duration: TimeSpan.FromSeconds(mediaFile.Duration));
        }

        public Task<IEnumerable<IPlaylistItem>> AddStreamingBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, StreamOptions streamOptions, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, uint? position = null)
        {
            return CreateBiblePlaylistItemsForInstalledPubAsync(playlist, languageId, bibleInfo, chapterLocation, verseMarkers, streamOptions.Duration, GetHighestResolutionSource(streamOptions), position);
        }

        public Task<IEnumerable<IPlaylistItem>> AddStreamingBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, StreamOptions streamOptions, ChapterLocation chapterLocation, IEnumerable<PubMediaVerseMarkerViewModel> verseMarkers, uint? position = null)
        {
            // The Bible info is picked by the fixed name "NWTR"; First throws if the unit has no
            // entry with that name.
            return CreateBiblePlaylistItemsForRemotePubAsync(playlist, languageId, streamOptions.Duration, _mepsUnit.GetBibleInfos().First(info => info.Name == "NWTR"), chapterLocation, verseMarkers, GetHighestResolutionSource(streamOptions), position);
        }

        public Task<IPlaylistItem> AddImageFromMarkerAsync(IMediaMarkerViewModel marker, IPlaylist playlist)
        {
            // A null end action lets AddImageAsync derive one from the preferences.
            return AddImageFromMarkerAsync(marker, playlist, endAction: null);
        }

        private static VideoSource GetHighestResolutionSource(StreamOptions options)
        {
            // Entries are sorted by key in descending order and the first source is taken; an
            // empty collection makes First throw.
            return options.SourceResolutions.OrderByDescending(entry => entry.Key).First().Value;
        }

        private Task<IEnumerable<IPlaylistItem>> CreateBiblePlaylistItemsForInstalledPubAsync(IPlaylist playlist, LanguageId languageId, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, TimeSpan duration, VideoSource mediaSource, uint? position = null)
        {
            // Installed markers already carry verse ids, so each one is just paired with its
            // marker model.
            return CreateBiblePlaylistItemsAsync(playlist, languageId, bibleInfo, chapterLocation, verseMarkers.Select(verseMarker => ((int)verseMarker.VerseId, verseMarker.Marker)), duration, mediaSource, position);
        }

        private Task<IEnumerable<IPlaylistItem>> CreateBiblePlaylistItemsForRemotePubAsync(IPlaylist playlist, LanguageId languageId, TimeSpan duration, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<PubMediaVerseMarkerViewModel> verseMarkers, VideoSource mediaSource, uint? position = null)
        {
            // Remote markers carry verse numbers, which are turned into verse ids for this book
            // and chapter. Verses the unit can't resolve are dropped and produce no item.
            var verses = verseMarkers.Select(verseMarker =>
            {
                var verseId = _mepsUnit.GetVerseId(bibleInfo, chapterLocation.BookNumber, chapterLocation.ChapterNumber, (int)verseMarker.VerseNumber);
                return (verseId == null ? null : (int?)verseId, verseMarker.Marker);
            }).Where(verse => verse.Item1 != null);
            // The filter leaves only entries whose Item1 has a value, so the cast to int can't
            // fail.
            return CreateBiblePlaylistItemsAsync(playlist, languageId, bibleInfo, chapterLocation, verses.Select(verse => ((int)verse.Item1, verse.Item2)), duration, mediaSource, position);
        }

        private async Task<IEnumerable<IPlaylistItem>> CreateBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<(int, IMediaMarkerViewModel)> verseMarkers, TimeSpan duration, VideoSource mediaSource, uint? position = null)
        {
            IEnumerable<IPlaylistItem> newItems;

            // With nothing selected the whole chapter becomes one item; with a selection, each run
            // of selected verses becomes its own item.
            var hasSelectedMarkers = verseMarkers.Any(verseMarker => verseMarker.Item2.Selected);
            if (!hasSelectedMarkers)
            {
                newItems = new List<IPlaylistItem>
                {
                    await AddBibleChapterPlaylistItemAsync(playlist, languageId, bibleInfo, chapterLocation, duration, position)
                };
            }
            else
            {
                var clues = _mepsUnit.GetBibleCluesInfo(bibleInfo, languageId);

                // Reference markers are removed first. GroupAdjacent then splits the rest into
                // runs with the same Selected value, and only the selected runs are kept. For
                // verses 1 to 5 with 2, 3 and 5 selected, the groups are [2,3] and [5]. Each
                // item's duration is the sum of its markers' durations. With position 4 the groups
                // go to positions 4 and 5; a null position stays null for every group.
                var groupedMarkers = verseMarkers
                    .Where(verseMarker => !verseMarker.Item2.IsReference)
                    .GroupAdjacent(verseMarker => verseMarker.Item2.Selected)
                    .Where(group => group.Key)
                    .Select(group => group.ToList())    // We have to call `ToList` on the group because
                    .ToList();                          // observables assume enumerables are uniquely defined.

                // Concat adds the groups one after another, so the items keep verse order in the
                // playlist. Each later group is placed one position after the group before it.
                newItems =
                    await Observable.Concat
                    (
                        groupedMarkers.Select((group, index) => Observable.FromAsync(() => AddBibleVerseGroupPlaylistItemAsync
                        (
                            playlist,
                            languageId,
                            chapterLocation,
                            group.Select(verseMarker => new PlaylistItemVerseMarker(
                                (uint)verseMarker.Item1,
                                verseMarker.Item2.Label,
                                verseMarker.Item2.Start,
                                verseMarker.Item2.Duration,
                                verseMarker.Item2.EndTransitionDuration)),
                            PlaybackMediaType.Video,
                            GetGroupLabel(group, languageId, bibleInfo, clues),
                            group.Select(marker => marker.Item2.Duration).Aggregate((accum, next) => accum.Add(next)),
                            mediaSource,
                            position + (uint)index
                        )))
                    ).ToList().FirstAsync();
            }

            // Holds either one item per selected run or the single chapter item.
            return newItems;
        }

        private string GetGroupLabel(IEnumerable<(int, IMediaMarkerViewModel)> group, LanguageId languageId, BibleInfo bibleInfo, BibleCluesInfo clues)
        {
            // The group is a run in verse order, so its first and last ids mark the ends of the
            // range. The first citation returned is formatted with the standard book abbreviation.
            var verseMarker = group.First();
            return ReferenceFormatting.FormatVerseLocation(
                _mepsUnit.GetBibleChapterCitations(bibleInfo, languageId, verseMarker.Item1, group.Last().Item1).First(),
                clues,
                ReferenceFormatting.BookNameFormat.StandardAbbreviation);
        }

        #region Document Marker Playlist Item

        /// <summary>
        /// Builds items for a document whose paragraph markers may be selected along with their
        /// image or other references. Unlike the Bible path, a selected reference also counts as a
        /// selection here.
        /// </summary>
        private async Task<IEnumerable<IPlaylistItem>> AddDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, TimeSpan duration, string label, VideoSource thumbnailSource, uint? position = null)
        {
            // Binds the fixed document arguments and the frame source, so that each call site
            // supplies only the markers, label, duration, position and end action.
            Task<IPlaylistItem> AddItemAsync(IEnumerable<PlaylistItemParagraphMarker> paragraphMarkers, string groupLabel, TimeSpan itemDuration, uint? pos = null, EndAction? endAction = null)
            {
                return AddDocumentPlaylistItemAsync(playlist, publicationLocation, documentLocation, paragraphMarkers, mediaType, groupLabel, itemDuration, thumbnailSource, pos, endAction);
            }

            // Each entry is (model, paragraph marker, selected flag). The marker comes first,
            // followed by its selected non-video references as (reference, null, true). Awaiting
            // ToList waits until every References observable completes.
            var contiguousMarkers =
                await Observable.Merge(markers
                    .Select(entry => (entry.Key, entry.Value, entry.Key.Selected))
                    .Select(entry =>
                    {
                        return Observable.StartWith(
                            entry.Item1.References
                                .SelectMany(references => references
                                    .Where(reference => reference.Selected && reference.ReferenceType != MediaReferenceType.Video)
                                    .Select(reference => (reference, null as PlaylistItemParagraphMarker, true))),
                            new[] { entry });
                    })).ToList();

            // True if any marker or any selected reference is flagged; otherwise the whole
            // document becomes one item with the given label and duration.
            if (contiguousMarkers.Any(marker => marker.Item3))
            {
                // The clues provide the RangeSeparator used to join the first and last labels of a
                // multi-marker item.
                var clues = _mepsUnit.GetBibleCluesInfo(bibleInfo, _mepsUnit.GetLanguage((int)documentLocation.MepsLanguage).Id);

                // Handles one run of selected entries. The run is split into adjacent sub-runs of
                // images and non-images. A non-image sub-run becomes one document item holding its
                // paragraph markers, and each image becomes its own image item.
                IObservable<IEnumerable<IPlaylistItem>> AddMarkerGroupAsync(IReadOnlyList<(IMediaMarkerViewModel, PlaylistItemParagraphMarker, bool)> markerGroup)
                {
                    var groups = markerGroup
                        .GroupAdjacent(marker => marker.Item1.ReferenceType != MediaReferenceType.Image)
                        .ToList();
                    // The comparison is by reference, so it picks out exactly the final sub-run
                    // even if two sub-runs look alike.
                    var lastGroup = groups.Last();

                    // Concat subscribes to each item's observable only after the previous one
                    // completes, so items are added in run order.
                    return Observable.Concat
                    (
                        groups
                            .Select(group =>
                            {
                                // Every sub-run except the last gets Continue, so playback moves
                                // through the run. The last gets null, which the builders replace
                                // with the preference default (Stop becomes Freeze for images).
                                var groupEndAction = group != lastGroup ? EndAction.Continue : (EndAction?)null;

                                // A non-image sub-run with markers labelled "A" and "C" is
                                // labelled "A", RangeSeparator, "C"; a single entry keeps its own
                                // label. Its duration is the sum of the MarkerDuration values.
                                if (group.First().Item1.ReferenceType != MediaReferenceType.Image)
                                {
                                    return new[]
                                    {
                                        AddItemAsync(
                                            group.Select(marker => marker.Item2),
                                            group.Count() > 1 ? group.First().Item1.Label + clues.RangeSeparator + group.Last().Item1.Label : group.First().Item1.Label,
                                            group.Select(marker => marker.Item2.MarkerDuration).Aggregate((accum, next) => accum.Add(next)),
                                            position,
                                            groupEndAction)
                                    };
                                }

                                // Each image in the sub-run becomes an independent item, and all
                                // of them share the sub-run's end action.
                                return group.Select(item => AddImageFromMarkerAsync(item.Item1, playlist, groupEndAction));
                            })
                            .SelectMany(groupedItems => groupedItems.Select(task => task.ToObservable()))
                    ).ToList();
                }

                // Grouping on the flag splits the list into selected runs separated by unselected
                // markers. Unselected runs are empty after the Where and are dropped, and the
                // items from each run are flattened into one list.
                return await Observable.Concat
                    (
                        contiguousMarkers
                            .GroupAdjacent(marker => marker.Item3)
                            .Select(group => group.Where(marker => marker.Item3).ToList())
                            .Where(group => group.Any())
                            .Select(group => AddMarkerGroupAsync(group))
                    )
                    .SelectMany(newItems => newItems)
                    .ToList();
            }
            else
            {
                var newItem = await AddItemAsync(
                    Enumerable.Empty<PlaylistItemParagraphMarker>(),
                    label,
                    duration,
                    position);
                return new[] { newItem };
            }
        }

        /// <summary>
        /// The label is the book's standard singular name and the chapter number; book "Genesis"
        /// with chapter 3 gives "Genesis 3".
        /// </summary>
        private Task<IPlaylistItem> AddBibleChapterPlaylistItemAsync(IPlaylist playlist, LanguageId languageId, BibleInfo bibleInfo, ChapterLocation chapterLocation, TimeSpan duration, uint? position = null)
        {
            var bookName = _mepsUnit.GetBibleBook((int)chapterLocation.BookNumber, bibleInfo, languageId).Names.StandardSingularBookName;
            return AddBibleVerseGroupPlaylistItemAsync(playlist, languageId, chapterLocation, Enumerable.Empty<PlaylistItemVerseMarker>(), PlaybackMediaType.Video, label: $"{bookName} {chapterLocation.ChapterNumber}", duration: duration, position: position);
        }

        /// <summary>
        /// A frame is rendered at the first marker's start only when a source exists and markers
        /// were given. Chapter items, which have no markers, therefore use the image the locator
        /// finds.
        /// </summary>
        private async Task<IPlaylistItem> AddBibleVerseGroupPlaylistItemAsync(IPlaylist playlist, LanguageId languageId, ChapterLocation chapterLocation, IEnumerable<PlaylistItemVerseMarker> markers, PlaybackMediaType mediaType, string label, TimeSpan duration, VideoSource thumbnailSource = null, uint? position = null)
        {
            // The location combines the language id, a fixed key symbol and a null third
            // component.
            var publicationLocationToAdd = new PublicationLocation((uint)languageId, "nwt", null);
            // The enum values are converted to uint through int for the userdata location type.
            var chapterLocationToAdd = new BibleChapterLocation((uint)(int)chapterLocation.BookNumber, (uint)(int)chapterLocation.ChapterNumber);

            using (var imageOrThumbnailStream
                = thumbnailSource != null && markers.Any()
                    ? await thumbnailSource.CreateThumbnailAsync(markers.First().MarkerStartTime, ImageThumbnailWidth, ImageThumbnailHeight, JpegCompressionQuality).ConfigureAwait(false)
                    : await _imageLocator.OpenBestImageAsync(publicationLocationToAdd, chapterLocationToAdd).ConfigureAwait(false))
            {
                // The end action always comes from the preferences here, unlike the document
                // builder, which accepts an override.
                return await playlist.AddBiblePlaylistItemAsync(
                            publicationLocationToAdd,
                            chapterLocationToAdd,
                            markers,
                            mediaType,
                            label,
                            (uint?)null,
                            endAction: await _playlistPreferences.DefaultEndAction.FirstAsync(),
                            duration,
                            imageOrThumbnailStream == null ? null : new Thumbnail(imageOrThumbnailStream, "image/jpeg"), playlistPosition: position);
            }
        }

        private async Task<IPlaylistItem> AddDocumentPlaylistItemAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, IEnumerable<PlaylistItemParagraphMarker> markers, PlaybackMediaType mediaType, string label, TimeSpan duration, VideoSource thumbnailSource, uint? position = null, EndAction? endAction = null)
        {
            // With a source, the frame is taken at the first marker's start or, without markers,
            // at new TimeSpan(500), which is 500 ticks. Without a source, the image is found by
            // document location.
            using (var imageOrThumbnailStream = thumbnailSource != null ? await thumbnailSource.CreateThumbnailAsync(markers.Any() ? markers.First().MarkerStartTime : new TimeSpan(500), ImageThumbnailWidth, ImageThumbnailHeight, JpegCompressionQuality).ConfigureAwait(false) : await _imageLocator.OpenBestImageAsync(publicationLocation, documentLocation).ConfigureAwait(false))
            {
                // An explicit end action, such as Continue from a marker run, wins over the
                // preference default.
                return await playlist.AddDocumentPlaylistItemAsync(
                            publicationLocation,
                            documentLocation,
                            markers,
                            mediaType,
                            label,
                            endAction ?? await _playlistPreferences.DefaultEndAction.FirstAsync(),
                            duration,
                            imageOrThumbnailStream == null ? null : new Thumbnail(imageOrThumbnailStream, "image/jpeg"), playlistPosition: position);
            }
        }
        #endregion

        #region Mediator and Sideload Marker Playlist Item

        private async Task<IPlaylistItem> AddMediatorPlaylistItemAsync(IPlaylist destination, MediatorLocation location, PlaybackMediaType mediaType, string label, TimeSpan duration, uint? position = null)
        {
            // A null stream from the locator results in an item without a thumbnail.
            using (var imageStream = await _imageLocator.OpenBestImage(location))
            {
                return await destination.AddMediatorPlaylistItemAsync(location, mediaType, label, await _playlistPreferences.DefaultEndAction.FirstAsync(), duration, imageStream == null ? null : new Thumbnail(imageStream, "image/jpeg"), playlistPosition: position);
            }
        }

        /// <summary>
        /// Loads the marker's image from disk and adds it as an independent item under the marker's
        /// label.
        /// </summary>
        private async Task<IPlaylistItem> AddImageFromMarkerAsync(IMediaMarkerViewModel marker, IPlaylist playlist, EndAction? endAction)
        {
            // The file stays open until AddImageAsync has finished adding the item.
            using (var mediaStream = File.OpenRead(marker.ImagePath))
            {
                var filename = Path.GetFileName(marker.ImagePath);
                var metadata = await MediaFiles.GetGenericFileMetadataAsync(mediaStream, filename).ConfigureAwait(false);
                // Line breaks in the label become spaces, so "One\r\nTwo" gives "One Two"; a blank
                // result falls back to the filename with its extension.
                return await AddImageAsync(metadata, playlist, mediaStream, filename, endAction, title: marker.Label.Replace("\r\n", " ") is string s && !string.IsNullOrWhiteSpace(s) ? s : filename);
            }
        }

        /// <summary>
        /// Prepares the stored image by resizing, re-encoding or passing it through, then makes a
        /// JPEG thumbnail and settles the end action before adding an independent item.
        /// </summary>
        private async Task<IPlaylistItem> AddImageAsync(IMediaFileMetadata metadata, IPlaylist destination, Stream mediaStream, string filename, EndAction? endAction = null, string title = null, uint? position = null)
        {
            var mimeType = metadata.MimeType;
            // The caller's metadata read leaves the stream past its start, so it is rewound before
            // decoding.
            mediaStream.Position = 0;

            Stream imageStream;
            switch (metadata.MediaFormat)
            {
                case MediaFormat.JPEG:
                    // JPEG input is resized to fit 3840 × 2160 with no target codec given, and its
                    // MIME type is left unchanged.
                    imageStream = await ImageTools.ResizeAsync(mediaStream, ImageMaxWidth, ImageMaxHeight, JpegCompressionQuality, null);
                    break;

                case MediaFormat.HeicImage:
                    // HEIC is re-encoded during the resize, so the stored MIME type is changed
                    // to JPEG.
                    imageStream = await ImageTools.ResizeAsync(mediaStream, ImageMaxWidth, ImageMaxHeight, JpegCompressionQuality, ImageCodec.Jpeg);
                    mimeType = "image/jpeg";
                    break;

                case MediaFormat.PNG:
                case MediaFormat.GIF:
                    // PNG and GIF are stored unchanged, but the PNG codec is checked first because
                    // it is used below to read the image for the thumbnail.
                    switch (await ImageTools.IsCodecSupportedAsync(ImageCodec.Png))		// See https://support.microsoft.com/en-us/help/3114634/save-and-convert-png-files-with-full-alpha-channel-support-in-windows
                    {
                        case CodecSupported.NotFound:
                            // A missing or unsupported codec throws a codec-specific exception;
                            // any other result falls through to the pass-through.
                            throw new CodecNotFoundException(ImageCodec.Png);

                        case CodecSupported.Unsupported:
                            throw new CodecUnsupportedException(ImageCodec.Png);
                    }
                    // The original stream is stored as is, and the same stream feeds the thumbnail
                    // resize.
                    imageStream = mediaStream;
                    break;

                default:
                    // Any other image format is rejected before anything is added.
                    throw new InvalidOperationException($"Unsupported image format: {metadata.MediaFormat}.");
            }

            // We always want to resize the thumbnail, even in the case of PNG images that support alpha channels,
            // since image thumbnails are currently not generated by the app.
            using (var thumbnailStream = await ImageTools.ResizeAsync(imageStream, ImageThumbnailWidth, ImageThumbnailHeight, JpegCompressionQuality, ImageCodec.Jpeg))
            {
                // For images, a default end action of Stop becomes Freeze, so a still picture stays
                // on screen instead of ending playback.
                if (endAction == null)
                {
                    // An end action passed in, such as Continue from a marker run, skips this
                    // mapping and is kept.
                    var defaultEndAction = await this._playlistPreferences.DefaultEndAction.FirstAsync();
                    endAction = defaultEndAction == EndAction.Stop ? EndAction.Freeze : defaultEndAction;
                }

                // The label is the title or the filename without its extension; the thumbnail is
                // the JPEG resize made above.
                return await destination.AddIndependentPlaylistItemAsync(
                    imageStream,
                    filename,
                    mimeType,
                    label: title ?? Path.GetFileNameWithoutExtension(filename),
                    endAction: endAction.Value,
                    duration: ImageDuration,
                    new Thumbnail(thumbnailStream, mimeType),
                    playlistPosition: position).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Merges the reference observables of all markers, keeps the selected image references and
        /// adds each one. Scan emits a growing list, first [a] and then [a, b]. Images added
        /// through SelectMany run concurrently, so list order follows completion.
        /// </summary>
        private IObservable<IEnumerable<IPlaylistItem>> AddSelectedImages(IEnumerable<IMediaMarkerViewModel> markers, IPlaylist playlist)
        {
            return markers.Select(marker => marker.References)
                .Merge()
                .SelectMany(images => images)
                .Where(reference => reference.ReferenceType == MediaReferenceType.Image && reference.Selected)
                .SelectMany(image => AddImageFromMarkerAsync(image, playlist))
                .Scan(Enumerable.Empty<IPlaylistItem>(), (accum, next) => accum.Concat(new[] { next }));
        }

        /// <summary>
        /// Tries the installed key as a Bible chapter, then as a publication document, then as a
        /// mediator item. Each stage emits null when it doesn't apply, and the next stage handles
        /// that null.
        /// </summary>
        private IObservable<IPlaylistItem> AddFromSideload(IPlaylist playlist, IMediaCard mediaCard)
        {
            var mediaKey = mediaCard.MediaKey;
            // The language is resolved once and reused for the book lookup.
            var language = _mepsUnit.GetLanguage(mediaKey.MepsLanguage).Id;
            // The key is built from the media key's language, key symbol and issue tag number.
            var pubKey = new PublicationKey(mediaKey.MepsLanguage, mediaKey.KeySymbol, mediaKey.IssueTagNumber);

            return _publicationCollection.OpenBibleAsync(pubKey).ToObservable()
                .SelectMany(bible =>
                {
                    // Not a Bible: the null goes on to the publication stage.
                    if (bible == null) return Observable.Return<IPlaylistItem>(null);

                    // The chapter chosen is the one whose number equals the media key's track;
                    // First throws if the book has no such chapter.
                    return AddBibleChapterPlaylistItemAsync(
                            playlist,
                            language,
                            bible.BibleInfoForCitations,
                            _mepsUnit.GetBibleBook(mediaKey.BookNumber, bible.BibleInfoForCitations, language).Chapters.First(chapter => (int)chapter.ChapterNumber == mediaKey.Track),
                            mediaCard.Duration).ToObservable();

                })
                .SelectMany(bibleItem =>
                {
                    // A Bible item was added, so the remaining lookups are skipped.
                    if (bibleItem != null) return Observable.Return(bibleItem);

                    return _publicationCollection.OpenPublicationAsync(pubKey).ToObservable()
                        .SelectMany(pub => {
                            // Not a publication either: the null goes on to the mediator fallback.
                            if (pub == null) return Observable.Return<IPlaylistItem>(null);

                            var document = pub.GetDocument(mediaKey);
                            // The null-conditional chain gives a null track when the document has
                            // no matching multimedia, so the location then carries no track.
                            var track = pub.FindMultimediaForDocument(document, (MajorMediaType)(int)mediaKey.MediaType)?.Track?.Value;

                            // The label is the publication's view title for the document, and the
                            // item has no paragraph markers.
                            return AddDocumentPlaylistItemAsync(
                                playlist,
                                pub.PublicationKey.ToPublicationLocation(),
                                new DocumentLocation((uint)pub.PublicationKey.MepsLanguage, (uint)document.MepsDocumentId.Value, (uint?)track),
                                Enumerable.Empty<PlaylistItemParagraphMarker>(),
                                mediaKey.MediaType.ToUserdataType(),
                                pub.GetViewTitle(document.MepsDocumentId),
                                mediaCard.Duration).ToObservable();
                        });
                })
                .SelectMany(pubItem =>
                {
                    // A document item was added, so the mediator fallback is skipped.
                    if (pubItem != null) return Observable.Return(pubItem);

                    // Last resort: a mediator item built from the card's key, title and duration.
                    return AddMediatorPlaylistItemAsync(playlist, mediaKey.ToMediatorLocation(), mediaKey.MediaType.ToUserdataType(), label: mediaCard.Title, duration: mediaCard.Duration).ToObservable();
                });
        }
        #endregion
    }
}
