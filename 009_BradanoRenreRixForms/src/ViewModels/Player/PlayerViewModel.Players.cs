/*
 * Builds player view models for several media sources: documents in installed publications, remote
 * extracts, installed Bible chapters played locally or streamed, remote Bible citations, and
 * playlists. Streaming paths first build a conditional executor from gatekeeper gates. They pass
 * it into the pub media client query, and some return null when nothing is found. Each single-item
 * path wraps the media in a player item with markers supplied through a delegate, then hands it to
 * CreateAsync. CreateAsync loads the item, wraps it in a SingleDocumentPlayerViewModel and applies
 * play-mode defaults. The playlist selector is always passed as a factory delegate, so it is built
 * only when that delegate is invoked.
 */
using Plugin.Connectivity.Abstractions;
using Prism.Events;
using Plugin.Settings.Abstractions;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using SysTask = System.Threading.Tasks.Task;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Connectivity;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Settings;
using Bradano.RenreRix.Forms.ViewModels.Images;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Forms.Services.Media;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Services.Meps.Unit;

using Bradano.Meps.FilenameParsing;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Core;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Media;
using Bradano.Meps.XPlat.Media.Models;
using Xamarin.Essentials;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public static partial class PlayerViewModel
    {
        /// <summary>
        /// Streams the media of one document in an installed publication, or returns null when the
        /// query yields no remote files, so callers must handle a null player.
        /// </summary>
        public static async Task<IPlayerViewModel> FromInstalledPublicationDocumentAsync(
            IPublication targetPublication,
            Multimedia multimedia,
            Document document,
            IMediaMarkerViewModelGenerator markerGenerator,
            IMepsUnit mepsUnit,
            IPubMediaClient pubMediaClient,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            // Every argument is checked before any parsing or network work starts.
            Validation.Requires.NotNull(targetPublication, nameof(targetPublication));
            Validation.Requires.NotNull(multimedia, nameof(multimedia));
            Validation.Requires.NotNull(document, nameof(document));
            Validation.Requires.NotNull(markerGenerator, nameof(markerGenerator));
            Validation.Requires.NotNull(mepsUnit, nameof(mepsUnit));
            Validation.Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Validation.Requires.NotNull(interactions, nameof(interactions));
            Validation.Requires.NotNull(connectivity, nameof(connectivity));
            Validation.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Validation.Requires.NotNull(settings, nameof(settings));
            Validation.Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
            Validation.Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

            // The boolean result is ignored; when filenameInfo is null, the null-conditional call
            // below passes a null publication variation.
            FilenameParser.TryParse(
                    System.IO.Path.GetFileName(multimedia.FilePath),
                    out var filenameInfo
                );

            // The guard is built before the query so the client can consult the offline and
            // cellular gates before fetching anything.
            var guard = CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity);

            // A track number on the multimedia selects the track-based query, which is the only
            // one that also receives the parsed publication variation; otherwise the document id
            // is used. ToList materializes the results once, so the count check and
            // ToStreamOptions work on the same list.
            var remoteMediaFiles = (await (multimedia.Track is TrackNumber trackNumber
                ? pubMediaClient.QueryForDocumentAsync(
                    trackNumber,
                    targetPublication.PublicationKey,
                    interactions,
                    mepsUnit,
                    guard,
                    filenameInfo?.GetPublicationVariation()
                )
                : pubMediaClient.QueryForDocumentAsync(
                    document.MepsDocumentId,
                    targetPublication.PublicationKey,
                    interactions,
                    mepsUnit,
                    guard
                ))
            ).ToList();

            if (remoteMediaFiles.Count == 0)
            {
                return null;
            }

            var title = targetPublication.GetViewTitle(document.MepsDocumentId);

            // Lazy defers marker generation until the player item first asks for markers, and
            // caches the result for later requests.
            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(
                    () => markerGenerator.GetMediaMarkerViewModels(targetPublication, multimedia)
                );

            // Stream options are derived from the settings, and their Duration becomes the item's
            // duration.
            var streamOptions = remoteMediaFiles.ToStreamOptions(settings);

            // The selector factory captures the same publication and multimedia, so a playlist
            // entry refers to what is playing.
            return await CreateAsync(
                PlayerItemViewModel.CreateForStreamingMedia(streamOptions, title, streamOptions.Duration, () => markers.Value),
                eventAggregator,
                settings,
                () => playlistSelectorGenerator.CreatePlaylistSelectorAsync(interactions, markerGenerator, playlistItemAdder, targetPublication, multimedia)
            );
        }

        /// <summary>
        /// Streams the media linked to a remote extract, found through its referenced document id,
        /// publication and catalog; returns null when nothing is found.
        /// </summary>
        public static async Task<IPlayerViewModel> FromRemoteExtractAsync(
            Extract extract,
            RefPublication refPublication,
            ICatalog catalog,
            IMepsUnit mepsUnit,
            IPubMediaClient pubMediaClient,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            Validation.Requires.NotNull(extract, nameof(extract));
            Validation.Requires.NotNull(refPublication, nameof(refPublication));
            Validation.Requires.NotNull(catalog, nameof(catalog));
            Validation.Requires.NotNull(mepsUnit, nameof(mepsUnit));
            Validation.Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Validation.Requires.NotNull(interactions, nameof(interactions));
            Validation.Requires.NotNull(connectivity, nameof(connectivity));
            Validation.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Validation.Requires.NotNull(settings, nameof(settings));
            Validation.Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
            Validation.Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

            var guard = CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity);

            var remoteMediaFiles = await pubMediaClient.QueryForDocumentAsync(
                extract.RefMepsDocumentId,
                refPublication,
                catalog,
                interactions,
                mepsUnit,
                guard
            );

            if (!remoteMediaFiles.Any())
            {
                return null;
            }

            mepsUnit.GetLanguage(refPublication.MepsLanguageIndex);

            // The title comes from the first remote media file, not from the referenced
            // publication.
            var title = remoteMediaFiles.First().Title;

            // Each linked paragraph marker becomes a marker view model (the key) paired with a
            // playlist paragraph marker built from its paragraph index and begin position (the
            // value). Only the keys reach the player item.
            var markers = new Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>>(
                    () => extract.LinkedParagraphMarkers.ToReadOnlyDictionary(
                        kvp => (IMediaMarkerViewModel)new JwpubParagraphMarkerViewModel(kvp.Key),
                        kvp => new PlaylistItemParagraphMarker(kvp.Value.ParagraphIndex, kvp.Value.BeginPosition)
                    )
                );

            var streamOptions = remoteMediaFiles.ToStreamOptions(settings);

            return await CreateAsync(
                PlayerItemViewModel.CreateForStreamingMedia(streamOptions, title, streamOptions.Duration, () => markers.Value.Keys),
                eventAggregator,
                settings,
                () => playlistSelectorGenerator.CreatePlaylistSelectorAsync(interactions, playlistItemAdder, refPublication, extract)
            );
        }

        /// <summary>
        /// Plays local media for an installed Bible chapter; markers come from the generator, which
        /// runs now, when this method is called, not lazily.
        /// </summary>
        public static Task<IPlayerViewModel> FromInstalledBibleChapterAsync(
            IBible bible,
            IMediaCard mediaCard,
            ChapterLocation chapterLocation,
            IMediaMarkerViewModelGenerator markerGenerator,
            IMepsUnit mepsUnit,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder
        )
        {
            return FromInstalledBibleAndChapterAsync(mediaCard, chapterLocation, markerGenerator.GetMediaMarkerViewModels(chapterLocation, bible), bible, mepsUnit, eventAggregator, settings, playlistSelectorGenerator, playlistItemAdder);
        }

        /// <summary>
        /// Same as the generator overload, but with caller-supplied verse markers.
        /// </summary>
        public static Task<IPlayerViewModel> FromInstalledBibleChapterAsync(
            IBible bible,
            IMediaCard mediaCard,
            ChapterLocation chapterLocation,
            IEnumerable<JwpubVerseMarkerViewModel> verseMarkers,
            IMepsUnit mepsUnit,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder
        )
        {
            return FromInstalledBibleAndChapterAsync(mediaCard, chapterLocation, verseMarkers, bible, mepsUnit, eventAggregator, settings, playlistSelectorGenerator, playlistItemAdder);
        }

        /// <summary>
        /// Streams an installed Bible chapter; the generator runs before the streaming query is
        /// made.
        /// </summary>
        public static Task<IPlayerViewModel> FromInstalledBibleAsync(
            IBible bible,
            ChapterLocation chapterLocation,
            IMediaMarkerViewModelGenerator markerGenerator,
            IMepsUnit mepsUnit,
            IPubMediaClient pubMediaClient,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder
        )
        {
            return FromInstalledBibleStreamingChapterAsync(bible, chapterLocation, markerGenerator.GetMediaMarkerViewModels(chapterLocation, bible), pubMediaClient, interactions, mepsUnit, connectivity, eventAggregator, settings, playlistSelectorGenerator, playlistItemAdder);
        }

        /// <summary>
        /// Streaming variant that takes caller-supplied verse markers.
        /// </summary>
        public static Task<IPlayerViewModel> FromInstalledBibleAsync(
            IBible bible,
            ChapterLocation chapterLocation,
            IEnumerable<JwpubVerseMarkerViewModel> verseMarkers,
            IMepsUnit mepsUnit,
            IPubMediaClient pubMediaClient,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder
        )
        {
            return FromInstalledBibleStreamingChapterAsync(bible, chapterLocation, verseMarkers, pubMediaClient, interactions, mepsUnit, connectivity, eventAggregator, settings, playlistSelectorGenerator, playlistItemAdder);
        }

        /// <summary>
        /// Streams a Bible chapter from a citation. There are no argument checks and no
        /// empty-result check, unlike the document and extract paths.
        /// </summary>
        public static async Task<IPlayerViewModel> FromRemoteBibleCitationAsync(
            BibleChapterCitation chapterCitation,
            Language language,
            IMepsUnit mepsUnit,
            IPubMediaClient pubMediaClient,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder
        )
        {
            var guard = CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity);

            var mediaFile = await pubMediaClient.QueryForBibleChapterAsync(
                chapterCitation,
                interactions,
                mepsUnit,
                guard
            );

            // Markers are mapped lazily from the media file's own markers, using the citation's
            // chapter location and the resolved language.
            var markers = new Lazy<IEnumerable<JwpubVerseMarkerViewModel>>(
                    () => JWMediaViewModelEx.GetMediaMarkerViewModels(mediaFile.Markers, chapterCitation.ChapterLocation, mepsUnit.GetLanguage(language))
                );

            return await CreateAsync(
                PlayerItemViewModel.CreateForStreamingMedia(mediaFile.AsStreamOptions(settings), mediaFile.Title, mediaFile.Duration, () => markers.Value),
                eventAggregator,
                settings,
                () => playlistSelectorGenerator.CreatePlaylistSelectorAsync(interactions, playlistItemAdder, mepsUnit.GetLanguage(language), chapterCitation)
            );
        }

        /// <summary>
        /// Builds a player for local chapter media on a media card, without any network query or
        /// gatekeeper guard.
        /// </summary>
        static async Task<IPlayerViewModel> FromInstalledBibleAndChapterAsync(
            IMediaCard mediaCard,
            ChapterLocation chapterLocation,
            IEnumerable<JwpubVerseMarkerViewModel> verseMarkers,
            IBible bible,
            IMepsUnit mepsUnit,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder
        )
        {
            Validation.Requires.NotNull(verseMarkers, nameof(verseMarkers));
            Validation.Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
            Validation.Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));
            
            // An unknown language index from the media card's key throws an exception whose
            // message includes that index.
            var language = mepsUnit.GetLanguage(mediaCard.MediaKey.MepsLanguage)?.Id ?? throw new Exception($"Unknown language: {mediaCard.MediaKey.MepsLanguage}");
            // The audio multimedia entry supplies only the label, which becomes the title.
            var multimedia = bible.FindMultimediaForBibleChapter(chapterLocation, MajorMediaType.Audio);

            // The duration is null here, unlike the streaming paths, which supply a duration from
            // the media file.
            return await CreateAsync(
                PlayerItemViewModel.CreateForLocalMedia(mediaCard, multimedia.Label, null, () => verseMarkers),
                eventAggregator,
                settings,
                () => playlistSelectorGenerator.CreatePlaylistSelectorAsync(playlistItemAdder, language, chapterLocation, bible))
            ;
        }

        /// <summary>
        /// Queries the chapter by the Bible's publication key and chapter location, then streams it
        /// with the given verse markers.
        /// </summary>
        static async Task<IPlayerViewModel> FromInstalledBibleStreamingChapterAsync(
            IBible bible,
            ChapterLocation chapterLocation,
            IEnumerable<JwpubVerseMarkerViewModel> verseMarkers,
            IPubMediaClient pubMediaClient,
            IDialogInteractionViewModel interactions,
            IMepsUnit mepsUnit,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            ISettings settings,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder
        )
        {
            Validation.Requires.NotNull(verseMarkers, nameof(verseMarkers));
            Validation.Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
            Validation.Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));
            
            var guard = CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity);

            var mediaFile = await pubMediaClient.QueryForBibleChapterAsync(
                bible.PublicationKey,
                chapterLocation,
                interactions,
                mepsUnit,
                guard
            );

            // The selector uses the Bible's own language, resolved through the MEPS unit when the
            // factory runs.
            return await CreateAsync(
                PlayerItemViewModel.CreateForStreamingMedia(mediaFile.AsStreamOptions(settings), mediaFile.Title, mediaFile.Duration, () => verseMarkers),
                eventAggregator,
                settings,
                () => playlistSelectorGenerator.CreatePlaylistSelectorAsync(playlistItemAdder, mepsUnit.GetLanguage(bible.MepsLanguage), chapterLocation, bible)
            );
        }

        /// <summary>
        /// Maps gate identifiers to dialog handlers that the gatekeeper-based executor can invoke.
        /// </summary>
        static IConditionalExecutor CreateStreamOverCellularGuard(
            IDialogInteractionViewModel interactions,
            IEventAggregator eventAggregator,
            IConnectivity connectivity
        )
        {
            // The offline-mode gate is registered in every case.
            var gateRegistrations = new Dictionary<string, Func<Task<bool>>>
            {
                { "offline_mode_gate_locked", () => interactions.HandleOfflineModeGateAsync(eventAggregator) }
            };
            
            // Cellular use is checked once, when the guard is created. A connection change later
            // does not add or remove the cellular gate.
            if (connectivity.UsingCellular())
            {
                gateRegistrations.Add("stream_over_cellular_gate_locked", () => interactions.HandleConfirmStreamOverCellularGateAsync(eventAggregator));
            }

            // The gatekeeper task is passed without awaiting it, so resolving it is left to the
            // executor.
            return ConditionalExecutor.FromGatekeeper(interactions.GatekeeperAsync(), gateRegistrations);
        }

        /// <summary>
        /// Shared final step for the single-item factories: load the item, build the view model,
        /// then initialize it for play.
        /// </summary>
        static async Task<IPlayerViewModel> CreateAsync(
            IPlayerItemViewModel playerItem,
            IEventAggregator eventAggregator,
            ISettings appSettings,
            Func<Task<IPlaylistSelectorViewModel>> createPlaylist
        )
        {
            // Loading is awaited before the view model exists, so the source and resolutions read
            // during initialization reflect the load.
            await playerItem.TryLoadingAsync();

            var viewModel = new SingleDocumentPlayerViewModel(playerItem, createPlaylist, eventAggregator, appSettings);
            // loadOrReloadSource is true, so the new view model always gets its source set and a
            // play or reload action issued.
            InitializeForPlayMode(viewModel, loadOrReloadSource: true);

            return viewModel;
        }

        private static readonly TimeSpan SkipThreshold = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Returns the index of the last paragraph in a range, for example start 4 with count 3
        /// gives 4 + 2 = 6. The range is expected to hold at least one paragraph.
        /// </summary>
        internal static uint GetLastParagraphIndex(PlaylistItemMarkerParagraphRange range) => range.StartParagraphIndex + (range.ParagraphCount - 1);

        /// <summary>
        /// Copies the current item's state onto the view model. The source-related steps run only
        /// when loadOrReloadSource is set, while the flags and title at the end are applied every
        /// time.
        /// </summary>
        static void InitializeForPlayMode(SingleDocumentPlayerViewModel playerViewModel, bool loadOrReloadSource)
        {
            var playerItem = playerViewModel.CurrentItem;

            if (loadOrReloadSource)
            {
                // Any previous trim window and repeat mode are cleared for the new source.
                playerViewModel.StartTime = TimeSpan.Zero;
                playerViewModel.EndTime = TimeSpan.Zero;
                playerViewModel.Repeat = false;
                // AutoPlay is computed before Source is replaced. It is true on a first load (no
                // source yet) or if playback was running, so a paused player stays paused when the
                // source changes.
                playerViewModel.AutoPlay = playerViewModel.Source is null || playerViewModel.IsPlaying;

                // The comparison must run before the assignment below; afterwards the two sources
                // would always be equal.
                var reinitializeMarkers = playerViewModel.Source != playerItem.Source;

                playerViewModel.Source = playerItem.Source;
                // Only the resolution values are kept; their keys are discarded.
                playerViewModel.SourceResolutions = playerItem.SourceResolutions.Select(entry => entry.Value).ToList();
                // A changed source plays from the beginning, while the same source is only
                // reloaded.
                playerViewModel.Execute(reinitializeMarkers ? PlayerAction.PlayFromBeginning : PlayerAction.Reload);
            }

            playerViewModel.AllowGestures = true;
            playerViewModel.AllowKeyboard = true;
            playerViewModel.Title = playerItem.Title;
            // Marker UI is enabled only when the item is not empty.
            playerViewModel.HasMediaMarkers = !playerItem.IsEmpty;
        }

        /// <summary>
        /// Unlike the single-item factories, this builds a playlist player synchronously, with no
        /// item loading, and defaults to Play mode.
        /// </summary>
        public static IPlayerViewModel CreateForPlaylist(
            IReadOnlyList<IPlaylistPlayerItemViewModel> playerItems,
            IEventAggregator eventAggregator,
            ISettings appSettings,
            IPlaylistPreferences playlistPreferences,
            IConnectivity connectivity,
            IPlaylistSelectorViewModelGenerator selectorGenerator,
            PlayMode playMode = PlayMode.Play
        ) => new PlaylistPlayerViewModel(playerItems, playMode, selectorGenerator, eventAggregator, appSettings, playlistPreferences, connectivity);

        private abstract partial class PlayerViewModelBase : ReactiveObject, IPlayerViewModel, INavigateTo<IPlayerViewModel>, INavigateTo<IImageViewerViewModel>, IDisposable, IEnableLogger
        {
            /// <summary>
            /// Each subclass decides how its playlist selector is produced.
            /// </summary>
            protected abstract Task<IPlaylistSelectorViewModel> CreatePlaylistSelectorViewModelAsync();

            /// <summary>
            /// These subjects carry requests to open the playlist selector, another player or an
            /// image viewer.
            /// </summary>
            readonly Subject<IPlaylistSelectorViewModel> _selectPlaylistSubject = new Subject<IPlaylistSelectorViewModel>();
            readonly Subject<IPlayerViewModel> _navigateToReferenceSubject = new Subject<IPlayerViewModel>();
            readonly Subject<IImageViewerViewModel> _navigateToImageSubject = new Subject<IImageViewerViewModel>();
            readonly IEventAggregator _eventAggregator;
            readonly ISettings _appSettings;
            /// <summary>
            /// Player actions, seek targets and toast messages are pushed through these subjects
            /// rather than applied directly.
            /// </summary>
            readonly ISubject<PlayerAction> _playerActionsSubject = new Subject<PlayerAction>();
            readonly ISubject<TimeSpan> _seekRequestsSubject = new Subject<TimeSpan>();
            readonly ISubject<string> _toastRequestsSubject = new Subject<string>();
            /// <summary>
            /// The flag starts false and is held in a thread-safe wrapper, so it can be read and
            /// set from more than one thread.
            /// </summary>
            readonly ThreadSafeBoolean _blockPositionUpdates = new ThreadSafeBoolean(false);
            bool _isInSelectionMode;
            /// <summary>
            /// The item whose source, title and markers InitializeForPlayMode copies onto the
            /// player.
            /// </summary>
            IPlayerItemViewModel _currentItem;
            private string _title;
            private IEnumerable<TimeSpan> _cuePoints;
            private PlayerCueAction _cueAction;
            private double _playbackRate;
            private bool _autoPlay;
            private bool _repeat;
            private bool _isPlaying;
            private TimeSpan _position;
            private bool _allowGestures;
            private bool _allowKeyboard;
        }
    }
}
