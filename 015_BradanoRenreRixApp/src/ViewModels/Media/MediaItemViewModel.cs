/*
 * Backs one video entry in a library list: it follows the download and install state of one media
 * key and turns user actions into requests. Those requests are published on observables for the
 * view to show (menus, player, playlist selector, share screens) or raised as dialogs through
 * interactions. The constructor wires everything together: a replayed stream of the current
 * installed card, several subscriptions to download updates that drive DownloadProgress and
 * VisualState, and three commands built from local functions that share the card stream, the
 * injected services and the optional sideload callback. Select cancels a running download or else
 * opens a local, sideloaded or streamed player. ShowDownloadMenu, enabled only while nothing is
 * installed, offers remote files and an import option, and ShowMoreMenu offers playlist, share
 * and, for an installed card, delete. VisualState is written by nearly every path and read by
 * Select to decide whether it can run.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Bradano.RenreRix.Services.Extensions;
using Prism.Events;
using ReactiveUI;
using Validation;
using Bradano.RenreRix.App.Extensions;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Meps.JWMedia;
using System.Reactive.Disposables;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.Services.Library;
using System.Collections.Generic;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.Core.Linq;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Core;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Core.IO;
using IFileStorage = Bradano.Meps.XPlat.IO.IFileStorage;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    /// <summary>
    /// Holds no state of its own beyond the two backing fields and the subscription bag; all other
    /// behaviour lives in closures created by the constructor.
    /// </summary>
    public sealed class MediaItemViewModel : ReactiveObject, IMediaItemViewModel
    {
        private double _downloadProgress;
        private LibraryItemVisualState _visualState;

        /// <summary>
        /// Collects the card replay connection, the download-update subscriptions and the
        /// menu-dismiss subscriptions so that Dispose ends them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        /// <summary>
        /// Shows a one-way dialog; a view must register a handler, since ReactiveUI's Handle fails
        /// when no handler is registered.
        /// </summary>
        public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();
        /// <summary>
        /// Asks the user a question; only PromptOption.Yes is acted on, and any other answer lets
        /// playback continue.
        /// </summary>
        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();
        /// <summary>
        /// The initializer is replaced in the constructor by an observable over the share-link
        /// subject.
        /// </summary>
        public IObservable<IShareLinkViewModel> ShareLink { get; } = Observable.Never<IShareLinkViewModel>();

        /// <summary>
        /// When sideloadMediatorFile is null, both Select and ShowDownloadMenu skip the sideload
        /// attempt and go straight to streaming or remote lookup.
        /// </summary>
        public MediaItemViewModel(
            string title,
            string languageName,
            MediaKey mediaKey,
            MediaSource source,
            StreamingFrom coachingTipType,
            IImportableMediaItem mediaImport,
            IMediaItemOperations operations,
            IInstallationTracker installer,
            IEventAggregator eventAggregator,
            ICoachingTipCoordinator coachingTips,
            IConditionalExecutorProvider guards,
            IShareViewModelGenerator shareGenerator,
            Func<IShareLinkViewModel> createShareLink,
            IFileStorage fileStorage,
            Func<Task<MediaSideload>> sideloadMediatorFile = null)
        {
            Title = title;
            LanguageName = languageName;
            MediaImport = mediaImport;

            var selectPlaylistRequested = new Subject<IPlaylistSelectorViewModel>();
            var showMoreMenuRequested = new Subject<ISimpleOptionMenuViewModel>();
            var showDownloadMenuRequested = new Subject<ISimpleOptionMenuViewModel>();
            var playRequested = new Subject<IPlayerViewModel>();

            // AsObservable hides the subjects so subscribers can listen but cannot push values
            // into them.
            PlayRequested = playRequested.AsObservable();
            ShowDownloadMenuRequested = showDownloadMenuRequested.AsObservable();
            ShowMoreMenuRequested = showMoreMenuRequested.AsObservable();
            SelectPlaylistRequested = selectPlaylistRequested.AsObservable();

            var shareFile = new Subject<IShareFileViewModel>();
            ShareFile = shareFile.AsObservable();

            var shareLink = new Subject<IShareLinkViewModel>();
            ShareLink = shareLink.AsObservable();

            // Replay(1) plus Connect keeps one live subscription to the installation tracker and
            // caches its latest card, so each later FirstAsync returns the current card (null when
            // nothing is installed) instead of waiting for a new emission.
            var currentMediaCard = installer.TrackInstallation(mediaKey).Replay(1);
            currentMediaCard
                .Connect()
                .DisposeWith(_disposables);

            // Cancelling a running download takes priority; only when nothing was cancelled does
            // it try to build a player, and the player is loaded and focused before it is
            // published on PlayRequested.
            Select = ReactiveCommand.CreateFromTask<Unit, Unit>(async _ =>
            {
                var navigated = await TryNavigateToExistingMediaAsync();

                if (!navigated)
                {
                    var player = await TryPreparePlayerAsync();

                    if (player != null)
                    {
                        await player.LoadAndFocus();
                        playRequested.OnNext(player);
                    }
                }

                return default(Unit);
            }, this.WhenAnyValue(vm => vm.VisualState).Select(state => state != LibraryItemVisualState.Preparing));

            // context menu for more actionss (eg, sharing a file)
            ShowMoreMenu = ReactiveCommand.CreateFromTask(async () =>
            {
                // Built once and placed in both menu variants; each time it is chosen it publishes
                // a freshly created share-link view model.
                var shareLinkAction = MenuOptionViewModel.WithAction(
                    AppResources.action_open_in_share,
                    () => {
                        shareLink.OnNext(createShareLink());
                    });

                var currentCard = await currentMediaCard
                    .FirstAsync();

                // A non-null card means the media is installed, so the menu works on the local
                // file; otherwise it falls back to streaming-based options.
                if (currentCard != null)
                {
                    showMoreMenuRequested.OnNext(SimpleOptionMenuViewModel.Create(
                        MenuOptionViewModel.WithAsyncAction(AppResources.action_add_to_playlist,
                            async () =>
                            {
                                // The playlist selector is created from the installed card, so the
                                // playlist refers to the local file.
                                selectPlaylistRequested.OnNext(await operations.CreateLocalPlaylistSelector(currentCard));
                            }),
                        shareLinkAction,
                        MenuOptionViewModel.WithAction(
                            AppResources.action_open_in_share_file,
                            () => shareFile.OnNext(shareGenerator.CreateShareMediaFileViewModel(currentCard))),
                        MenuOptionViewModel.WithDestructiveAsyncAction(AppResources.action_delete,
                            () => installer.Uninstall(currentCard))));
                }
                else
                {
                    showMoreMenuRequested.OnNext(SimpleOptionMenuViewModel.Create(
                        MenuOptionViewModel.WithAsyncAction(AppResources.action_add_to_playlist, async () =>
                        {
                            // Resets any leftover state before the remote query, which may itself
                            // navigate away to settings.
                            VisualState = LibraryItemVisualState.Idle;

                            var availableMedia = await operations.QueryRemoteMedia(
                                this,
                                guards.CreateDownloadSettingsOptionGuard(this).Guard);

                            // A null result ends the action quietly, while an empty result tells
                            // the user nothing was found.
                            if (availableMedia == null)
                            {
                                return;
                            }

                            if (availableMedia.Any())
                            {
                                selectPlaylistRequested.OnNext(await operations.CreateStreamingPlaylistSelector(availableMedia));
                            }
                            else
                            {
                                await Inform.Handle(InformDialog.LocalMediaNotFound);
                            }
                        }),
                        shareLinkAction));
                }
            });

            // context menu for media file download options
            ShowDownloadMenu = ReactiveCommand.CreateFromTask(async () =>
            {
                // If a download was running, this tap only cancels it and no menu is shown.
                var navigated = await TryNavigateToExistingMediaAsync();

                if (navigated)
                {
                    return;
                }

                var sideloaded = false;

                if (sideloadMediatorFile != null)
                {
                    var mediaSideload = await sideloadMediatorFile();
                    // Only an explicit SuccessfullySideloaded result counts; a null result or any
                    // other outcome falls through to the remote query.
                    sideloaded = mediaSideload?.MediaSideloadAttemptResult == MediaSideloadAttemptResult.SuccessfullySideloaded;
                }

                if (!sideloaded)
                {
                    VisualState = LibraryItemVisualState.Preparing;

                    // allow the UI to show 'preparing' state
                    await Task.Yield();

                    // user may wish to navigate to settings first
                    var guard = guards.CreateDownloadSettingsOptionGuard(this);

                    var availableMedia = await operations.QueryRemoteMedia(
                        this,
                        guard.Guard);

                    // The guard reports whether the user left for settings during the query; in
                    // that case the menu is dropped and the state returns to Idle.
                    var navigatedToSettings = await guard
                        .NavigatedToSettings
                        .FirstAsync();

                    if (navigatedToSettings)
                    {
                        // abort because the user chose to go to settings
                        VisualState = LibraryItemVisualState.Idle;
                        return;
                    }

                    var options = new List<MenuOptionViewModel>();
                    // Each remote file becomes one download option, and the import option is
                    // always appended last; with no files, or a null result, import is the only
                    // option.
                    if (availableMedia?.Any() == true)
                    {
                        options.AddRange(availableMedia.Select(meta => MenuOptionViewModel.WithObservableAction(
                                $"{AppResources.action_download} {meta.Label} ({FileSize.GetLabel(meta.FileSize)})",
                                    () => DownloadVideo(meta, guard.Guard)
                                        .Do(success =>
                                        {
                                            // A failed download returns the button to Idle; on
                                            // success the state is left to the installation update
                                            // subscriptions.
                                            if (!success)
                                            {
                                                VisualState = LibraryItemVisualState.Idle;
                                            }
                                        })
                                        .Select(_ => default(Unit))))
                            .Concat(new[] { CreateImportFileOption() }));
                    }
                    else
                    {
                        options.Add(CreateImportFileOption());
                    }

                    var options2 = options.ToArray();

                    var showOptions = SimpleOptionMenuViewModel.Create(
                        options2);

                        // VisualState is reset right after the menu is published, so Preparing
                        // lasts only for the query and not while the menu is open.
                        showDownloadMenuRequested.OnNext(showOptions);

                    VisualState = LibraryItemVisualState.Idle;
                }
            }, currentMediaCard.Select(card => card == null));

            // keep download progress up-to-date
            var installUpdates = installer.TrackDownload(mediaKey.ToString());

            // Filter example: with DownloadProgress at 0.4, an update of 0.3 is dropped, 0.5
            // passes, and 1.0 is dropped; 0.0 always passes so a restarted download resets the
            // bar.
            installUpdates
                .Where(update => update.Status == InstallationStatus.Downloading)
                .Select(update => update.ProgressPercentage)
                .Where(progress => progress == 0.0d || (progress > DownloadProgress && progress < 1.0d))
                .Do(_ => VisualState = LibraryItemVisualState.Downloading)
                .Do(progress => DownloadProgress = progress)
                .Subscribe()
                .DisposeWith(_disposables);

            // Every update that carries an exception (only failed ones do) shows an error dialog,
            // and later updates are still handled.
            installUpdates
                .Where(update => update.Exception != null)
                .Select(update =>
                {
                    // The exact type is compared, so only InsufficientDiskSpaceException itself
                    // gets the disk-space dialog and every other exception type, derived ones
                    // included, gets the general failure dialog.
                    var dialog = update.Exception.GetType() == typeof(InsufficientDiskSpaceException)
                        ? InformDialog.InstallationFailedInsufficientSpace
                        : InformDialog.InstallationFailed;

                    return dialog;
                })
                .Select(dialog => Inform.Handle(dialog))
                .Concat()
                .Subscribe()
                .DisposeWith(_disposables);

            installUpdates
                .Where(update => update.Status == InstallationStatus.Failed)
                .SelectMany(_ => currentMediaCard.Take(1))
                .Do(mediaCard => VisualState = mediaCard != null
                                                 ? LibraryItemVisualState.UpdateAvailable
                                                 : LibraryItemVisualState.Idle)
                .Subscribe()
                .DisposeWith(_disposables);

            installUpdates
                .Where(update =>
                    update.Status == InstallationStatus.Installed ||
                    update.Status == InstallationStatus.Uninstalled)
                .Do(update => VisualState = LibraryItemVisualState.Preparing)
                .Subscribe()
                .DisposeWith(_disposables);

            // Switch drops the state stream of an earlier card whenever a new card arrives, so
            // only the current card's state is written; no card means Idle.
            currentMediaCard.Select(currentCard =>
                currentCard != null
                    ? operations.GetInstalledState(currentCard)
                    : Observable.Return(LibraryItemVisualState.Idle))
                    .Switch()
                    .Do(newState => VisualState = newState)
                .Subscribe()
                .DisposeWith(_disposables);

            // Shared by the download menu and the streaming fallback; a failed or cancelled import
            // returns to Idle, while a successful one leaves the state to the installation
            // updates.
            MenuOptionViewModel CreateImportFileOption()
            {
                return MenuOptionViewModel.WithAsyncAction(
                    AppResources.action_import_file,
                    async () =>
                    {
                        VisualState = LibraryItemVisualState.Preparing;

                        var success = await MediaImport.ImportMedia.Execute();

                        if (!success)
                        {
                            VisualState = LibraryItemVisualState.Idle;
                        }
                    });
            }

            IObservable<bool> DownloadVideo(IMediaFile meta, IConditionalExecutor guard)
            {
                // The source passed to the constructor is stamped on the metadata before the
                // tracker starts the download under the media key's string form.
                var videoMetadata = meta.ToVideoMetadata();
                videoMetadata.Source = source;
                return installer.DownloadVideo(mediaKey.ToString(), videoMetadata, guard, this);
            }

            async Task DownloadUpdateAsync(IVideoCard mediaCard)
            {
                var guard = guards.CreateDownloadSettingsOptionGuard(this);

                // If the user leaves for settings, the update badge is restored, because the
                // caller left UpdateAvailable in place when it returned without playing.
                guard.NavigatedToSettings
                    .Where(navigated => navigated)
                    .Take(1)
                    .Subscribe(_ => VisualState = LibraryItemVisualState.UpdateAvailable);

                var availableMedia = await operations.QueryRemoteMedia(this, guard.Guard)
                    ?? Enumerable.Empty<IMediaFile>();

                // DistinctBy keeps one file per frame height, which stops ToDictionary from
                // failing on duplicate heights.
                var mediaByFrameHeight = EnumerableExtensions.DistinctBy(availableMedia, meta => meta.FrameHeight)
                    .ToDictionary(meta => meta.FrameHeight);

                var navigatedToSettings = await guard.NavigatedToSettings.FirstAsync();

                if (navigatedToSettings)
                {
                    return;
                }

                // Downloads the file whose height FindClosest picks among the available heights;
                // nothing happens if no matching entry is found.
                if (mediaByFrameHeight.TryGetValue(
                        IntExtensions.FindClosest(mediaCard.FrameHeight, mediaByFrameHeight.Keys),
                        out var closestMedia)
                    && closestMedia != null)
                {
                    // Awaiting the observable waits for the download stream to complete, and its
                    // success value is not used here.
                    await DownloadVideo(closestMedia, guard.Guard);
                }
            }

            async Task<bool> TryNavigateToExistingMediaAsync()
            {
                // Despite the name, this only cancels a running download and returns true;
                // otherwise it returns false and changes nothing.
                var isDownloading = await installer.IsDownloading(mediaKey.ToString());

                if (isDownloading)
                {
                    await installer.CancelInstallation(mediaKey);
                    var currentState = await currentMediaCard.FirstAsync();

                    // After the cancel, the state is rebuilt from the card: an installed card
                    // reports its own state, and no card means Idle.
                    VisualState = currentState != null
                        ? await operations.GetInstalledState(currentState).Take(1)
                        : LibraryItemVisualState.Idle;

                    return true;
                }

                return false;
            }

            async Task<IPlayerViewModel> TryPreparePlayerAsync()
            {
                // Only a video card counts as local media; any other card, or none, goes on to the
                // sideload and streaming paths.
                if (await currentMediaCard.FirstAsync() is IVideoCard localVideoCard)
                { 
                    var priorVisualState = VisualState;
                    
                    if (priorVisualState == LibraryItemVisualState.UpdateAvailable)
                    {
                        var update = await Prompt.Handle(PromptDialog.PendingUpdate).FirstAsync();

                        // Accepting the update starts the re-download instead of playback, so null
                        // is returned and no player is published.
                        if (update == PromptOption.Yes)
                        {
                            await DownloadUpdateAsync(localVideoCard);
                            return null;
                        }
                    }

                    // The card can point to a file that no longer exists, so the file is looked up
                    // before a local player is built.
                    var localFile = await fileStorage.GetFile(localVideoCard.FilePath);

                    if (localFile == null)
                    {
                        // local media is unavailable
                        await Inform.Handle(InformDialog.LocalMediaNotFound);
                        return null;
                    }

                    // play the local file
                    var openLocalPlayer = operations.CreateLocalPlayer(localVideoCard, this);
                    return await openLocalPlayer;
                }

                var sideloaded = false;
                
                if (sideloadMediatorFile != null)
                {
                    var mediaSideload = await sideloadMediatorFile();
                    sideloaded = mediaSideload?.MediaSideloadAttemptResult == MediaSideloadAttemptResult.SuccessfullySideloaded;
                }

                if (sideloaded)
                {
                    // After a successful sideload the whole check runs again, so the local-card
                    // branch above gets another chance with the current card.
                    return await TryPreparePlayerAsync();
                }

                await coachingTips.ShowStreamOrDownloadCoachingTipIfNeededAsync(coachingTipType);

                VisualState = LibraryItemVisualState.Preparing;

                // StartWith(false) together with Replay(1) means the later FirstAsync returns the
                // latest navigation made during streaming setup, or false if there was none,
                // without waiting.
                var navigatedToMediaSettings = eventAggregator.GetEvent<NavigationRequestEvent<Type>>().AsObservable()
                    .Select(type => type == typeof(ISettingsViewModel))
                    .StartWith(false)
                    .Replay(1);

                // The connection lives only for this block, so navigation events are recorded only
                // while the streaming player is being created.
                using (var connection = navigatedToMediaSettings.Connect())
                {
                    var streamingPlayer = await operations.CreateStreamingPlayer(this);
                    if (streamingPlayer != null)
                    {
                        VisualState = LibraryItemVisualState.Idle;
                        return streamingPlayer;
                    }

                    // A true value means the streaming attempt ended because the user went to
                    // settings, so no fallback menu is shown.
                    var playerAvailableTasks = await navigatedToMediaSettings.FirstAsync();

                    if (playerAvailableTasks)
                    {
                        // the user chose to go to settings
                        VisualState = LibraryItemVisualState.Idle;
                        return null;
                    }

                    // With no stream and no navigation, the user is offered only the import
                    // option, through the same stream the more-actions menu uses.
                    var options = SimpleOptionMenuViewModel.Create(CreateImportFileOption());

                    showMoreMenuRequested.OnNext(options);

                    // Closing the fallback menu returns the button to Idle; the subscription is
                    // kept in the shared bag until Dispose.
                    options
                        .Dismiss
                        .Take(1)
                        .Do(_ => VisualState = LibraryItemVisualState.Idle)
                        .Subscribe()
                        .DisposeWith(_disposables);

                    return null;
                }
            }
        }

        /// <summary>
        /// Every item of this type reports Video.
        /// </summary>
        public MediaType MediaType => MediaType.Video;

        public string Title { get; }

        public string LanguageName { get; }

        /// <summary>
        /// Total download progress as percentage where 0 = 0% and 1 = 100%.
        /// </summary>
        public double DownloadProgress
        {
            get => _downloadProgress;
            // The new value is applied on the main-thread scheduler, so when it is assigned from
            // another thread, reading the property right away can still return the previous value.
            private set => Observable.Start(() => this.RaiseAndSetIfChanged(ref _downloadProgress, value), RxApp.MainThreadScheduler).Subscribe();
        }

        /// <summary>
        /// Determines how the download button is shown.
        /// </summary>
        public LibraryItemVisualState VisualState
        {
            get => _visualState;
            // Assigned the same way as DownloadProgress, so change notifications for the view are
            // raised on the main thread.
            private set => Observable.Start(() => this.RaiseAndSetIfChanged(ref _visualState, value), RxApp.MainThreadScheduler).Subscribe();
        }

        /// <summary>
        /// Opens the item, or cancels its download if one is in progress.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Select { get; }

        /// <summary>
        /// Show a context menu with options for downloading the video.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ShowDownloadMenu { get; }

        /// <summary>
        /// Shows a context menu with options relating to a playlist or the media
        /// </summary>
        public ReactiveCommand<Unit, Unit> ShowMoreMenu { get; }

        /// <summary>
        /// The SimpleOptionMenuViewModel to be shown.
        /// </summary>
        public IObservable<ISimpleOptionMenuViewModel> ShowDownloadMenuRequested { get; }

        /// <summary>
        /// The SimpleOptionMenuViewModel to be shown.
        /// </summary>
        public IObservable<ISimpleOptionMenuViewModel> ShowMoreMenuRequested { get; }

        /// <summary>
        /// The share file view model to be shown.
        /// </summary>
        public IObservable<IShareFileViewModel> ShareFile { get; }

        public IObservable<IPlaylistSelectorViewModel> SelectPlaylistRequested { get; }

        public IObservable<IPlayerViewModel> PlayRequested { get; }
        public IImportableMediaItem MediaImport { get; }

        public void Dispose()
        {
            // Ends the card replay connection and all subscriptions collected in the bag; later
            // tracker updates no longer change this item.
            _disposables.Dispose();
        }
    }
}
