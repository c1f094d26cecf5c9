/*
 * Builds playlist items and adds them to an IPlaylist: standalone image and video files, whole or
 * partial Bible chapters, document-based multimedia and mediator items. The public entry points
 * take their inputs (durations, the highest-resolution stream, labels, language ids) and pass them
 * to a few private builders. Each builder gets a thumbnail stream from the image locator, a video
 * frame or a resized image, reads the default end action from playlist preferences, and calls the
 * matching Add method on the playlist. Selected markers are grouped into runs of adjacent
 * selections, and each run becomes one item; multi-item additions are chained with Rx Concat so
 * each item is added only after the one before it. A video file whose name the filename parser
 * accepts is first copied to the download folder and sideloaded, then added as a Bible chapter, a
 * document or a mediator item, or else as an independent video.
 */
using Bradano.RenreRix.Core.Extensions;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.Services.Catalogs;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Media;
using Bradano.Meps.XPlat.Media.Metadata;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.MepsUnit;
using Bradano.RenreRix.Services.Extensions;
using static Bradano.RenreRix.Services.References.ReferenceFormatting;
using CommonServiceLocator;
using MoreLinq;
using FileAccess = Bradano.RenreRix.Core.IO.FileAccess;

namespace Bradano.RenreRix.Forms.Services.Playlists
{
    /// <summary>
    /// Adds items to the playlist.
    /// </summary>
    public sealed partial class PlaylistItemAdder : IPlaylistItemAdder
    {
        #region Fields

        #region Constants

        /// <summary>
        /// Bounds that JPEG and PNG images are scaled down to in AddImageAsync before they are
        /// stored.
        /// </summary>
        private const int ImageMaxWidth = 3840; // 4K
        private const int ImageMaxHeight = 2160; // 4K
        /// <summary>
        /// Thumbnail bounds used for image thumbnails, video-frame thumbnails and Bible or document
        /// thumbnails cut from a video source.
        /// </summary>
        private const int ImageThumbnailWidth = 250;
        private const int ImageThumbnailHeight = 250;
        /// <summary>
        /// Quality value passed to every resize and thumbnail call in this class.
        /// </summary>
        private const int JpegCompressionQuality = 90;
        /// <summary>
        /// Fixed playback duration given to every image item, because a still image has no duration
        /// of its own.
        /// </summary>
        private static readonly TimeSpan ImageDuration = TimeSpan.FromSeconds(4.0);

        #endregion

        #region Immutable

        /// <summary>
        /// Set once in the constructor and only read afterwards.
        /// </summary>
        private readonly IPlaylistPreferences _playlistPreferences;
        private readonly IMediaSideloader _sideloader;
        private readonly IPublicationCollection _publicationCollection;
        private readonly IMepsUnit _mepsUnit;

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Any argument left null is resolved from ServiceLocator.Current. Callers can inject their
        /// own instances, but a caller that passes nothing needs the locator configured before
        /// construction.
        /// </summary>
        public PlaylistItemAdder(IImageLocatorService imageLocator = null, IMepsUnit mepsUnit = null, IPlaylistPreferences playlistPreferences = null, IMediaSideloader sideloader = null, IPublicationCollection publicationCollection = null)
        {
            _imageLocator = imageLocator ?? ServiceLocator.Current.GetInstance<IImageLocatorService>();
            _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            _playlistPreferences = playlistPreferences ?? ServiceLocator.Current.GetInstance<IPlaylistPreferences>();
            _sideloader = sideloader ?? ServiceLocator.Current.GetInstance<IMediaSideloader>();
            _publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
        }

        #endregion

        #region IPlaylistItemAdder Implementation

        /// <summary>
        /// Adds an independent image or video item to the playlist.
        /// </summary>
        public async Task<IPlaylistItem> AddIndependentItemAsync(IPlaylist destination, Stream mediaStream, string path, string filename, string title = null, uint? position = null)
        {
            // Reading the metadata consumes the stream. A null result means the file type was not
            // recognized, and the method returns null without adding anything.
            var metadata = await MediaFiles.GetGenericFileMetadataAsync(mediaStream, filename).ConfigureAwait(false);
            if (metadata is null)
            {
                return null;
            }

            // Rewinds because the metadata probe moved the stream; every later reader expects to
            // start at position 0.
            mediaStream.Seek(0, SeekOrigin.Begin);
            switch (metadata.MediaFileType)
            {
                case MediaFileType.Image:
                    {
                        return await AddImageAsync(metadata, destination, mediaStream, filename, title: title, position: position);
                    }

                case MediaFileType.Video:
                    {
                        // Only filenames the parser understands go through the sideload path; any
                        // other video is added directly as an independent item.
                        if (FilenameParser.TryParse(filename, out var info))
                        {
                            // A new sideload and a media item that already exists both count as
                            // usable and lead on to AddFromSideload.
                            var validSideloadResults = new[]
                            {
                                MediaSideloadAttemptResult.Success,
                                MediaSideloadAttemptResult.Exists
                            };

                            var downloadFolder = (await FileStorage.GetKnownFolderAsync(KnownFolder.DownloadFolder).ConfigureAwait(false));
                            // GenerateUniqueName keeps an existing download with the same name
                            // from being overwritten; the stream is copied into the newly created
                            // file.
                            var destFile = await downloadFolder.CreateFileAsync(filename, CollisionOption.GenerateUniqueName).ConfigureAwait(false);
                            using (var destFileStream = await destFile.OpenAsync(FileAccess.ReadAndWrite).ConfigureAwait(false))
                            {
                                await mediaStream.CopyToAsync(destFileStream).ConfigureAwait(false);
                            }

                            // Rewinds again so the fallback independent-video path can reread the
                            // whole stream.
                            mediaStream.Seek(0, SeekOrigin.Begin);

                            // Only the first status from the sideloader is used. Success or Exists
                            // leads to AddFromSideload; any other result falls back to adding the
                            // file as an independent video. FirstAsync awaits the single item this
                            // produces.
                            return await _sideloader.ProcessAsync(new List<IFile>() { destFile }, new System.Threading.CancellationTokenSource()).Take(1).SelectMany(status =>
                            {
                                return validSideloadResults.Contains(status.MediaSideloadAttemptResult) ? AddFromSideload(destination, status.MediaCard) : AddIndependentVideoAsync().ToObservable();
                            }).FirstAsync();
                        }

                        return await AddIndependentVideoAsync();
                    }

                default:
                    {
                        // The path appears only in the message; any media type other than image or
                        // video is rejected here.
                        throw new InvalidOperationException($"Only image and video files are supported, {path} does not qualify.");
                    }
            }

            // Local function that captures mediaStream, filename, path, title, position and
            // destination from the enclosing call.
            async Task<IPlaylistItem> AddIndependentVideoAsync()
            {
                // The metadata read moves the stream, so the rewind that follows lets the playlist
                // receive the whole file.
                var videoMetadata = await MediaFiles.GetVideoFileMetadataAsync(mediaStream, filename).ConfigureAwait(false);
                mediaStream.Seek(0, SeekOrigin.Begin);

                using (var thumbnailStream = await GetIndependentVideoThumbnailAsync(videoMetadata, path).ConfigureAwait(false))
                {
                    // Title order: the explicit title, else the embedded metadata title if it is
                    // not blank, else the filename without its extension. For example, "clip.mp4"
                    // with no embedded title gives "clip".
                    return await destination.AddIndependentPlaylistItemAsync(mediaStream, filename, videoMetadata.MimeType, title ?? (string.IsNullOrWhiteSpace(videoMetadata.Title) ? System.IO.Path.GetFileNameWithoutExtension(filename) : videoMetadata.Title), await _playlistPreferences.DefaultEndAction.FirstAsync(), videoMetadata.Duration, new Thumbnail(thumbnailStream, "image/jpeg"), position: position).ConfigureAwait(false);
                }
            }
        }

        public Task<IEnumerable<IPlaylistItem>> AddInstalledDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, string label, IMediaCard mediaCard, uint? position = null)
        {
            // For installed media, the duration comes from the media card and the card's file path
            // is the video source for thumbnails.
            return AddDocumentPlaylistItemsAsync(playlist, publicationLocation, documentLocation, mediaType, bibleInfo, markers, mediaCard.Duration, label, mediaCard.FilePath, position);
        }

        public Task<IEnumerable<IPlaylistItem>> AddStreamingDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, string label, StreamOptions streamOptions, uint? position = null)
        {
            // For streamed media, the highest-resolution source is the video source for
            // thumbnails.
            return AddDocumentPlaylistItemsAsync(playlist, publicationLocation, documentLocation, mediaType, bibleInfo, markers, streamOptions.Duration, label, GetHighestResolutionSource(streamOptions), position);
        }

        /// <summary>
        /// Adds a document-based Multimedia item from a remote source to the playlist with the specified name.
        /// </summary>
        public Task<IPlaylistItem> AddDocumentPlaylistItemAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, IEnumerable<PlaylistItemParagraphMarker> markers, PlaybackMediaType mediaType, string label, TimeSpan duration)
        {
            // Passes a null thumbnail source, so the thumbnail comes from the image locator. The
            // position is null and the end action comes from preferences.
            return AddDocumentPlaylistItemAsync(playlist, publicationLocation, documentLocation, markers, mediaType, label, duration, null);
        }

        /// <summary>
        /// Adds a streaming Multimedia item from a remote source to the playlist with the specified name.
        /// </summary>
        public Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, MediatorLocation location, PlaybackMediaType mediaType, string label, StreamOptions streamOptions, uint? position = null)
        {
            // Only the duration is taken from streamOptions; the thumbnail comes from the image
            // locator.
            return AddMediatorPlaylistItemAsync(playlist, location, mediaType, label, streamOptions.Duration, position);
        }

        /// <summary>
        /// Adds a streaming Multimedia item from the Catalog to the playlist with the specified name.
        /// </summary>
        public Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, ICatalogMediaItem catalogItem, uint? position = null)
        {
            // The catalog media key supplies the location and media type; the title and duration
            // come from the catalog item itself.
            return AddMediatorPlaylistItemAsync(playlist, catalogItem.MediaKey.ToMediatorLocation(), catalogItem.MediaKey.MediaType.ToUserdataType(), catalogItem.MediaAssetTitle, catalogItem.Duration, position);
        }

        /// <summary>
        ///  Adds a streaming Multimedia item from a remote publication source to the playlist with the specified name.
        /// </summary>
        public Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, Multimedia multimedia, string label, TimeSpan duration, uint? position = null)
        {
            return AddMediatorPlaylistItemAsync(playlist, multimedia.ToMediatorLocation(), multimedia.MultimediaType.ToUserdataType(), label, duration, position);
        }

        /// <summary>
        /// Adds a local Multimedia item to the playlist with the specified name.
        /// </summary>
        public Task<IPlaylistItem> AddLocalMediatorPlaylistItemAsync(IPlaylist playlist, IMediaCard mediaCard, uint? position = null)
        {
            return AddMediatorPlaylistItemAsync(playlist, mediaCard.MediaKey.ToMediatorLocation(), mediaCard.MediaKey.MediaType.ToUserdataType(), mediaCard.Title, mediaCard.Duration, position);
        }

        /// <summary>
        /// Adds an installed Bible chapter to the playlist, optionally with selected verse markings.
        /// </summary>
        public Task<IEnumerable<IPlaylistItem>> AddInstalledBiblePlaylistItemsAsync(IPlaylist playlist, IMediaCard mediaCard, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, uint? position = null)
        {
            // Throws if the media card's language is unknown to the unit, instead of passing a
            // null id on.
            var language = _mepsUnit.GetLanguage(mediaCard.MediaKey.MepsLanguage)?.Id ?? throw new Exception($"Unknown language: {mediaCard.MediaKey.MepsLanguage}");
            return CreateBiblePlaylistItemsForInstalledPubAsync(playlist, language, bibleInfo, chapterLocation, verseMarkers, mediaCard.Duration, mediaCard.FilePath, position);
        }

        public Task<IPlaylistItem> AddStreamingBiblePlaylistItemAsync(IPlaylist playlist, LanguageId languageId, ICatalogMediaItem catalogItem, BibleInfo bibleInfo, ChapterLocation chapterLocation)
        {
            // Always adds the whole chapter as a single item, with no verse markers and no
            // position.
            return AddBibleChapterPlaylistItemAsync(playlist, languageId, bibleInfo, chapterLocation, catalogItem.Duration);
        }

        /// <summary>
        /// Adds a streaming video Bible chapter to the playlist, optionally with selected verse markings.
        /// </summary>
        public Task<IEnumerable<IPlaylistItem>> AddStreamingBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, StreamOptions streamOptions, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, uint? position = null)
        {
            // These markers already carry verse ids, so this streaming overload reuses the
            // installed-publication conversion.
            return CreateBiblePlaylistItemsForInstalledPubAsync(playlist, languageId, bibleInfo, chapterLocation, verseMarkers, streamOptions.Duration, GetHighestResolutionSource(streamOptions), position);
        }

        /// <summary>
        /// Adds a streaming video Bible chapter to the playlist, optionally with selected verse markings.
        /// </summary>
        public Task<IEnumerable<IPlaylistItem>> AddStreamingBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, StreamOptions streamOptions, ChapterLocation chapterLocation, IEnumerable<PubMediaVerseMarkerViewModel> verseMarkers, uint? position = null)
        {
            // Remote markers carry only verse numbers, so the first Bible info named "NWTR" is
            // looked up to turn them into verse ids. First throws if the unit has no such entry.
            return CreateBiblePlaylistItemsForRemotePubAsync(playlist, languageId, streamOptions.Duration, _mepsUnit.GetBibleInfos().First(info => info.Name == "NWTR"), chapterLocation, verseMarkers, GetHighestResolutionSource(streamOptions), position);
        }

        /// <summary>
        /// Adds the appropriately-sized image to the playlist.
        /// </summary>
        public Task<IPlaylistItem> AddImageFromMarkerAsync(IMediaMarkerViewModel marker, IPlaylist playlist)
        {
            // Passes a null end action, so AddImageAsync applies the image-specific preference
            // default.
            return AddImageFromMarkerAsync(marker, playlist, null);
        }

        #endregion

        #region Implementation

        private Task<IEnumerable<IPlaylistItem>> CreateBiblePlaylistItemsForInstalledPubAsync(IPlaylist playlist, LanguageId languageId, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, TimeSpan duration, VideoSource mediaSource, uint? position = null)
        {
            // Installed markers already hold a verse id, which is only cast to int here.
            return CreateBiblePlaylistItemsAsync(playlist, languageId, bibleInfo, chapterLocation, verseMarkers.Select(verseMarker => ((int)verseMarker.VerseId, verseMarker.Marker)), duration, mediaSource, position);
        }

        private Task<IEnumerable<IPlaylistItem>> CreateBiblePlaylistItemsForRemotePubAsync(IPlaylist playlist, LanguageId languageId, TimeSpan duration, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<PubMediaVerseMarkerViewModel> verseMarkers, VideoSource mediaSource, uint? position = null)
        {
            // Turns each verse number into a verse id within the chapter's book; .Value throws if
            // the unit returns no id for that verse.
            return CreateBiblePlaylistItemsAsync(playlist, languageId, bibleInfo, chapterLocation, verseMarkers.Select(verseMarker => ((int)_mepsUnit.GetVerseId(bibleInfo, chapterLocation.BookNumber, chapterLocation.ChapterNumber, (int)verseMarker.VerseNumber).Value, verseMarker.Marker)), duration, mediaSource, position);
        }

        /// <summary>
        /// Produces either one item per run of selected verses or, when nothing is selected, one
        /// item for the whole chapter.
        /// </summary>
        private async Task<IEnumerable<IPlaylistItem>> CreateBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<(int VerseId, IMediaMarkerViewModel Marker)> verseMarkers, TimeSpan duration, VideoSource mediaSource, uint? position = null)
        {
            var addedItems = new List<IPlaylistItem>();

            // If no verse is selected, the else branch adds the whole chapter as one item.
            if (verseMarkers.Any(verseMarker => verseMarker.Marker.Selected))
            {
                // The clues supply the formatting used for group labels. Each group's duration is
                // the sum of its markers' durations, so markers of 10 s and 12 s give 22 s. When
                // position is null, position plus index stays null for every group.
                var clues = _mepsUnit.GetBibleCluesInfo(bibleInfo, languageId);

                // Reference markers are dropped before grouping. Each run of adjacent selected
                // verses becomes one item, so selecting verses 1–3 and 5 gives two items. The
                // items are added one at a time through Concat, which keeps playlist order. Each
                // later group is placed one position after the group before it.
                IList<IPlaylistItem> items = await verseMarkers
                    .Where(verseMarker => !verseMarker.Marker.IsReference)
                    .GroupAdjacent(verseMarker => verseMarker.Marker.Selected)
                    .Where(group => group.Key)
                    .Select(group => group.ToList())
                    .ToList()
                    .Select((group, index) => Observable.FromAsync(() => AddBibleVerseGroupPlaylistItemAsync(playlist, languageId, chapterLocation, group.Select(verseMarker => new PlaylistItemVerseMarker((uint)verseMarker.VerseId, verseMarker.Marker.Label, verseMarker.Marker.Start, verseMarker.Marker.Duration, verseMarker.Marker.EndTransitionDuration)), PlaybackMediaType.Bible, GetGroupLabel(group, languageId, bibleInfo, clues), group.Select(marker => marker.Marker.Duration).Aggregate((accum, next) => accum + next), mediaSource, position + (uint)index)))
                    .Concat()
                    .ToList()
                    .FirstAsync();

                return items;
            }
            else
            {
                // The whole-chapter item keeps the full duration passed in.
                var bcl = await AddBibleChapterPlaylistItemAsync(playlist, languageId, bibleInfo, chapterLocation, duration, position);
                addedItems.Add(bcl);
            }

            return addedItems;
        }

        /// <summary>
        /// Adds a document either as a single item or as one item per selected run. Image
        /// references become separate image items, and only the last item of each run falls back to
        /// the preference end action.
        /// </summary>
        private async Task<IEnumerable<IPlaylistItem>> AddDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, TimeSpan duration, string label, VideoSource thumbnailSource, uint? position = null)
        {
            // Local helper that fixes the shared publication, document, media type and thumbnail
            // source for each group added.
            Task<IPlaylistItem> AddGroupAsync(IEnumerable<PlaylistItemParagraphMarker> paragraphMarkers, string groupLabel, TimeSpan itemDuration, uint? itemPosition, EndAction? endAction)
            {
                return AddDocumentPlaylistItemAsync(playlist, publicationLocation, documentLocation, paragraphMarkers, mediaType, groupLabel, itemDuration, thumbnailSource, itemPosition, endAction);
            }

            // Each marker is followed by its own selected non-video references (StartWith puts the
            // marker first). References have a null paragraph marker and always count as selected.
            // The per-marker sequences are merged, and the list completes only when every
            // References sequence completes.
            IList<(IMediaMarkerViewModel Marker, PlaylistItemParagraphMarker ParagraphMarker, bool Selected)> entries = await markers
                .Select(entry => (Marker: entry.Key, ParagraphMarker: entry.Value, Selected: entry.Key.Selected))
                .Select(entry => entry.Marker.References
                    .SelectMany(references => references
                        .Where(reference => reference.Selected && reference.ReferenceType != MediaReferenceType.Video)
                        .Select(reference => (Marker: reference, ParagraphMarker: (PlaylistItemParagraphMarker)null, Selected: true)))
                    .StartWith(entry))
                .Merge()
                .ToList();

            // With no selection at all, the whole document becomes one item with the given label,
            // duration and position and no markers.
            if (!entries.Any(marker => marker.Selected))
            {
                return new[] { await AddGroupAsync(Enumerable.Empty<PlaylistItemParagraphMarker>(), label, duration, position, null) };
            }

            // Clues for the publication's language give the RangeSeparator used in group labels
            // below.
            var clues = _mepsUnit.GetBibleCluesInfo(bibleInfo, _mepsUnit.GetLanguage((int)publicationLocation.MepsLanguage).Id);

            // Runs of adjacent selected entries are split further into adjacent image and
            // non-image groups. These items get no explicit position and are added in order
            // through Concat.
            return await entries
                .GroupAdjacent(marker => marker.Selected)
                .Select(group => group.Where(marker => marker.Selected).ToList())
                .Where(group => group.Any())
                .Select(contiguousMarkers =>
                {
                    // For example, the run [P1, P2, Img, P3] gives the groups [P1, P2], [Img] and
                    // [P3].
                    var groups = contiguousMarkers
                        .GroupAdjacent(marker => marker.Marker.ReferenceType != MediaReferenceType.Image)
                        .ToList();
                    // The last group is found by reference so that only it gets the null end
                    // action.
                    var lastGroup = groups.Last();

                    return groups
                        .Select(group =>
                        {
                            // Every group except the last gets the enum's default value; the last
                            // gets null, so AddDocumentPlaylistItemAsync or AddImageAsync falls
                            // back to preferences.
                            EndAction? endAction = group != lastGroup ? default(EndAction) : default(EndAction?);

                            switch (group.First().Marker.ReferenceType)
                            {
                                case MediaReferenceType.Image:
                                    {
                                        // Each image reference becomes its own image item, and all
                                        // of them share the group's end action.
                                        return group.Select(item => AddImageFromMarkerAsync(item.Marker, playlist, endAction));
                                    }

                                default:
                                    {
                                        // A non-image group becomes one document item. Its label
                                        // is the first and last labels joined by the range
                                        // separator (labels "3" and "5" give "3", the separator,
                                        // then "5"; a single marker keeps its own label). Its
                                        // duration is the sum of the paragraph markers' durations.
                                        return new[]
                                        {
                                            AddGroupAsync(group.Select(marker => marker.ParagraphMarker), group.Count() > 1 ? (group.First().Marker.Label + clues.RangeSeparator + group.Last().Marker.Label) : group.First().Marker.Label, group.Select(marker => marker.ParagraphMarker.MarkerDuration).Aggregate((accum, next) => accum + next), null, endAction)
                                        };
                                    }
                            }
                        })
                        .SelectMany(groupedItems => groupedItems.Select(task => task.ToObservable()))
                        .Concat()
                        .ToList();
                })
                .Concat()
                .SelectMany(newItems => newItems)
                .ToList();
        }

        /// <summary>
        /// Adds the selected chapter to the playlist.
        /// </summary>
        private Task<IPlaylistItem> AddBibleChapterPlaylistItemAsync(IPlaylist playlist, LanguageId languageId, BibleInfo bibleInfo, ChapterLocation chapterLocation, TimeSpan duration, uint? position = null)
        {
            // The label is the singular book name, a space and the chapter number.
            string bookSingularCitation = _mepsUnit.GetBibleBook((int)chapterLocation.BookNumber, bibleInfo, languageId).Names.StandardSingularBookName;
            string label = string.Format("{0} {1}", bookSingularCitation, chapterLocation.ChapterNumber);

            // With no markers and no thumbnail source, the chapter thumbnail always comes from the
            // image locator.
            return AddBibleVerseGroupPlaylistItemAsync(playlist, languageId, chapterLocation, Enumerable.Empty<PlaylistItemVerseMarker>(), PlaybackMediaType.Bible, label, duration, null, position);
        }

        private async Task<IPlaylistItem> AddBibleVerseGroupPlaylistItemAsync(IPlaylist playlist, LanguageId languageId, ChapterLocation chapterLocation, IEnumerable<PlaylistItemVerseMarker> markers, PlaybackMediaType mediaType, string label, TimeSpan duration, VideoSource thumbnailSource = null, uint? position = null)
        {
            // The publication location pairs the language id with the "nwt" symbol; book and
            // chapter numbers go into a BibleChapterLocation.
            var mepsLanguage = (int)languageId;
            var publicationLocation = new PublicationLocation((uint)mepsLanguage, "nwt");
            var bibleChapterLocation = new BibleChapterLocation((uint)(int)chapterLocation.BookNumber, ((uint)(int)chapterLocation.ChapterNumber));
            // Uses the image locator's picture when there is no video source or no markers;
            // otherwise cuts a JPEG frame at the first marker's start time.
            var stream = (thumbnailSource is null || !markers.Any()) ? await _imageLocator.OpenBestImageAsync(publicationLocation, bibleChapterLocation).ConfigureAwait(false) : await thumbnailSource.CreateThumbnailAsync(markers.First().MarkerStartTime, ImageThumbnailWidth, ImageThumbnailHeight, JpegCompressionQuality).ConfigureAwait(false);

            // The using statement disposes the thumbnail stream once the playlist call has
            // finished; a null stream is allowed.
            using (stream)
            {
                // Bible items always take the preference end action, and they get no thumbnail
                // when the stream is null.
                return await playlist.AddBiblePlaylistItemAsync(publicationLocation, bibleChapterLocation, markers, mediaType, label, default(uint?), await _playlistPreferences.DefaultEndAction.FirstAsync(), duration, stream is null ? null : new Thumbnail(stream, "image/jpeg"), position: position);
            }
        }

        private async Task<IPlaylistItem> AddDocumentPlaylistItemAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, IEnumerable<PlaylistItemParagraphMarker> markers, PlaybackMediaType mediaType, string label, TimeSpan duration, VideoSource thumbnailSource, uint? position = null, EndAction? endAction = null)
        {
            // Same thumbnail choice as for Bible items: a locator image, or a frame at the first
            // marker's start when a video source and markers exist.
            var stream = (thumbnailSource is null || !markers.Any()) ? await _imageLocator.OpenBestImageAsync(publicationLocation, documentLocation).ConfigureAwait(false) : await thumbnailSource.CreateThumbnailAsync(markers.First().MarkerStartTime, ImageThumbnailWidth, ImageThumbnailHeight, JpegCompressionQuality).ConfigureAwait(false);
            using (stream)
            {
                // An explicit end action wins; null falls back to the preference default.
                return await playlist.AddDocumentPlaylistItemAsync(publicationLocation, documentLocation, markers, mediaType, label, endAction ?? await _playlistPreferences.DefaultEndAction.FirstAsync(), duration, stream is null ? null : new Thumbnail(stream, "image/jpeg"), position: position);
            }
        }

        /// <summary>
        /// Adds a Multimedia item to the playlist.
        /// </summary>
        private async Task<IPlaylistItem> AddMediatorPlaylistItemAsync(IPlaylist playlist, MediatorLocation location, PlaybackMediaType mediaType, string label, TimeSpan duration, uint? position = null)
        {
            // The thumbnail is null when the image locator returns no stream for this location.
            using (var testStream = await _imageLocator.OpenBestImageAsync(location))
            {
                return await playlist.AddMediatorPlaylistItemAsync(location, mediaType, label, await _playlistPreferences.DefaultEndAction.FirstAsync(), duration, testStream is null ? null : new Thumbnail(testStream, "image/jpeg"), position: position);
            }
        }

        private async Task<IPlaylistItem> AddImageFromMarkerAsync(IMediaMarkerViewModel marker, IPlaylist playlist, EndAction? endAction)
        {
            // Opens the marker's image file from disk; the file stays open until the item has been
            // added.
            using (var mediaStream = File.OpenRead(marker.ImagePath))
            {
                var filename = System.IO.Path.GetFileName(marker.ImagePath);
                // Line breaks in the label become spaces. A blank label makes the filename,
                // extension included, the title.
                var label = marker.Label.Replace("\r\n", " ");
                return await AddImageAsync(await MediaFiles.GetGenericFileMetadataAsync(mediaStream, filename).ConfigureAwait(false), playlist, mediaStream, filename, endAction: endAction, title: string.IsNullOrWhiteSpace(label) ? filename : label);
            }
        }

        /// <summary>
        /// Scales, re-encodes or passes through the image, builds a JPEG thumbnail, then adds it as
        /// an independent item with the fixed image duration.
        /// </summary>
        private async Task<IPlaylistItem> AddImageAsync(IMediaFileMetadata metadata, IPlaylist destination, Stream mediaStream, string filename, EndAction? endAction = null, string title = null, uint? position = null)
        {
            var mimeType = metadata.MimeType;
            Stream shrunkenStream;
            // Rewinds because callers may have read the stream for its metadata.
            mediaStream.Position = 0;

            switch (metadata.MediaFormat)
            {
                case MediaFormat.Jpeg:
                    {
                        // JPEGs are resized within 3840×2160 and stay JPEG.
                        shrunkenStream = await ImageTools.ResizeAsync(mediaStream, ImageMaxWidth, ImageMaxHeight, JpegCompressionQuality);
                        break;
                    }

                case MediaFormat.Png:
                    {
                        // PNGs are re-encoded as JPEG during the resize, so the stored MIME type
                        // changes to match.
                        shrunkenStream = await ImageTools.ResizeAsync(mediaStream, ImageMaxWidth, ImageMaxHeight, JpegCompressionQuality, ImageCodec.Jpeg);
                        mimeType = "image/jpeg";
                        break;
                    }

                case MediaFormat.Gif:
                case MediaFormat.Bmp:
                    {
                        // GIF and BMP are not resized. The method throws if the checked codec is
                        // not found or not supported; otherwise the original stream passes through
                        // unchanged.
                        switch (await ImageTools.IsCodecSupportedAsync(ImageCodec.Gif))
                        {
                            case CodecSupported.NotFound:
                                throw new CodecNotFoundException(ImageCodec.Gif);
                            case CodecSupported.Unsupported:
                                throw new CodecUnsupportedException(ImageCodec.Gif);
                        }

                        shrunkenStream = mediaStream;
                        break;
                    }

                default:
                    {
                        throw new InvalidOperationException($"Unsupported image format: {metadata.MediaFormat}.");
                    }
            }

            // The thumbnail is built from the possibly resized stream and is disposed after the
            // item has been added.
            using (var thumbnailStream = await ImageTools.ResizeAsync(shrunkenStream, ImageThumbnailWidth, ImageThumbnailHeight, JpegCompressionQuality, ImageCodec.Jpeg))
            {
                // An explicit end action is used as given. Otherwise a preference of
                // ContinueOrThenStop is mapped to Automatic for images, and any other preference
                // is kept.
                var imageEndAction = endAction ?? await _playlistPreferences.DefaultEndAction.Select(action => action == EndAction.ContinueOrThenStop ? EndAction.Automatic : action).FirstAsync();
                // Rewinds because building the thumbnail read the stream.
                shrunkenStream.Position = 0;
                // The title falls back to the filename without its extension, and every image gets
                // the fixed four-second duration.
                return await destination.AddIndependentPlaylistItemAsync(shrunkenStream, filename, mimeType, title ?? System.IO.Path.GetFileNameWithoutExtension(filename), imageEndAction, ImageDuration, new Thumbnail(thumbnailStream, mimeType), position: position).ConfigureAwait(false);
            }
        }

        #region Observables

        /// <summary>
        /// Adds each selected image reference across all markers. Scan emits the list of items
        /// added so far after each addition, so the last value holds every item.
        /// </summary>
        private IObservable<IEnumerable<IPlaylistItem>> AddSelectedImages(IEnumerable<IMediaMarkerViewModel> markers, IPlaylist playlist)
        {
            return markers.Select(marker => marker.References).Merge().SelectMany(images => images).Where(reference => reference.ReferenceType == MediaReferenceType.Image && reference.Selected).SelectMany(image => AddImageFromMarkerAsync(image, playlist)).Scan(Enumerable.Empty<IPlaylistItem>(), (accum, next) => accum.Concat(new[] { next }));
        }

        /// <summary>
        /// Tries three forms in turn: a Bible chapter, then a publication document, then a plain
        /// mediator item. A null result at each step moves on to the next.
        /// </summary>
        private IObservable<IPlaylistItem> AddFromSideload(IPlaylist playlist, IMediaCard mediaCard)
        {
            var mediaKey = mediaCard.MediaKey;

            // The language id is used both for the Bible lookup and for the book lookup that
            // follows.
            var language = _mepsUnit.GetLanguage(mediaKey.MepsLanguage).Id;
            var pubKey = new PublicationKey(mediaKey.MepsLanguage, mediaKey.KeySymbol, mediaKey.IssueTagNumber);

            // If the key opens as a Bible, the chapter whose number equals the media key's track
            // is added; First throws if no chapter matches.
            return _publicationCollection.OpenBibleAsync(pubKey).ToObservable().SelectMany(bible =>
            {
                if (bible is null)
                {
                    return Observable.Return((IPlaylistItem)null);
                }

                return AddBibleChapterPlaylistItemAsync(playlist, language, bible.BibleInfoForCitations, _mepsUnit.GetBibleBook(mediaKey.BookNumber, bible.BibleInfoForCitations, language).Chapters.First(chapter => (int)chapter.ChapterNumber == mediaKey.Track), mediaCard.Duration).ToObservable();
            }).SelectMany(bibleItem =>
            {
                // A null Bible item means the key is not a Bible, so the key is opened as a
                // publication and its document is found from the media key.
                if (bibleItem is null)
                {
                    return _publicationCollection.OpenPublicationAsync(pubKey).ToObservable().SelectMany(pub =>
                    {
                        if (pub is null)
                        {
                            return Observable.Return((IPlaylistItem)null);
                        }

                        var doc = pub.GetDocument(mediaKey);

                        // The document location uses the multimedia track for the document's major
                        // media type. The label is the document's view title; there are no markers
                        // and no position.
                        return AddDocumentPlaylistItemAsync(playlist, pub.PublicationKey.ToPublicationLocation(), new DocumentLocation((uint)pub.PublicationKey.MepsLanguage, (uint)doc.MepsDocumentId.Value, (uint)pub.FindMultimediaForDocument(doc, mediaKey.MediaType.ToMajorType()).Track?.Value), Enumerable.Empty<PlaylistItemParagraphMarker>(), mediaKey.MediaType.ToUserdataType(), pub.GetViewTitle(doc.MepsDocumentId), mediaCard.Duration).ToObservable();
                    });
                }

                return Observable.Return(bibleItem);
            }).SelectMany((IPlaylistItem pubItem) =>
            {
                // If neither a Bible nor a document was found, the item is added as a mediator
                // item with the card's title and duration.
                return pubItem is null ? AddMediatorPlaylistItemAsync(playlist, mediaKey.ToMediatorLocation(), mediaKey.MediaType.ToUserdataType(), mediaCard.Title, mediaCard.Duration).ToObservable() : Observable.Return(pubItem);
            });
        }

        #endregion

        #region Internals

        /// <summary>
        /// The citation spans the group's first and last verse ids. Only the first citation is
        /// used, and the book name is shown only on its first part.
        /// </summary>
        private string GetGroupLabel(IEnumerable<(int VerseId, IMediaMarkerViewModel Marker)> group, LanguageId languageId, BibleInfo bibleInfo, BibleCluesInfo clues)
        {
            return FormatVerseLocation(_mepsUnit.GetBibleChapterCitations(bibleInfo, languageId, group.First().VerseId, group.Last().VerseId).First(), clues, BookNameFormat.OnlyFirst);
        }

        private async Task<Stream> GetIndependentVideoThumbnailAsync(IVideoFileMetadata videoMetadata, string path)
        {
            // Embedded cover art is preferred; if it is missing or empty, a frame is cut from the
            // file at the one-second mark.
            var imageBytes = videoMetadata.CoverImage;

            return (imageBytes != null && imageBytes.Length != 0) ? new MemoryStream(imageBytes) : await ((VideoSource)path).CreateThumbnailAsync(TimeSpan.FromSeconds(1.0), ImageThumbnailWidth, ImageThumbnailHeight, JpegCompressionQuality);
        }

        private static VideoSource GetHighestResolutionSource(StreamOptions options)
        {
            // Picks the source with the largest resolution key; First throws if the stream offers
            // no sources.
            return options.SourceResolutions.OrderByDescending(entry => entry.Key).First().Value;
        }

        #endregion

        #endregion
    }
}
