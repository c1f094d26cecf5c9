/*
 * Extension methods that move a library item's logical state machine through selection, download,
 * import and playback. The two can-execute helpers turn the current state into a one-value
 * observable, and GetLibraryItemStateTrigger turns installation statuses into triggers. Each
 * SelectAsync overload fires Ping before querying for media or starting a download, asks the user
 * through interaction handlers, and then enqueues an installation, runs the supplied import
 * callback, or fires Cancel to leave the pinged state. Downloads go through an
 * IConditionalExecutor built from the item's gatekeeper; if it reports a move to settings, a
 * one-shot subscription fires Cancel and later prompts are skipped. ImportFileAsync fires
 * PickFile, lets the ImportFile handler filter and copy a user-chosen file, and hands the copy to
 * IMediaSideloader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Prism.Events;
using Validation;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Core.Http;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.Core.Async;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Gatekeeper;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Meps.Utility;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.DataTransfer.Library;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.PubMedia;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    internal static class LibraryItemViewModelEx
    {
        /// <summary>
        /// Emits one value for the state at the moment of the call and then completes, so it does
        /// not follow later transitions; callers must ask again after the state changes. Select
        /// stays enabled while downloading so that a second selection can cancel the download, and
        /// it is disabled during install, uninstall, file picking and disk scanning. Unlisted
        /// states enable it.
        /// </summary>
        internal static IObservable<bool> GetSelectCanExecute(this LibraryItemViewModelStateMachine stateMachine)
        {
            switch (stateMachine.State)
            {
                case LibraryItemLogicalState.Local:
                    return Observable.Return(true);
                case LibraryItemLogicalState.Remote:
                    return Observable.Return(true);
                case LibraryItemLogicalState.LocalUpdatable:
                    return Observable.Return(true);
                case LibraryItemLogicalState.Downloading:
                    return Observable.Return(true);
                case LibraryItemLogicalState.DownloadingUpdate:
                    return Observable.Return(true);
                case LibraryItemLogicalState.Installing:
                    return Observable.Return(false);
                case LibraryItemLogicalState.InstallingUpdate:
                    return Observable.Return(false);
                case LibraryItemLogicalState.Uninstalling:
                    return Observable.Return(false);
                case LibraryItemLogicalState.UninstallingUpdatable:
                    return Observable.Return(false);
                case LibraryItemLogicalState.PickingFile:
                    return Observable.Return(false);
                case LibraryItemLogicalState.ScanningDisk:
                    return Observable.Return(false);
                default:
                    return Observable.Return(true);
            }
        }

        /// <summary>
        /// Playback is enabled only in Local, Remote and LocalUpdatable; every other state,
        /// including any unlisted one, returns false. Like the select helper, the value is fixed at
        /// call time.
        /// </summary>
        internal static IObservable<bool> GetPlayCanExecute(this LibraryItemViewModelStateMachine stateMachine)
        {
            switch (stateMachine.State)
            {
                case LibraryItemLogicalState.Local:
                    return Observable.Return(true);
                case LibraryItemLogicalState.Remote:
                    return Observable.Return(true);
                case LibraryItemLogicalState.LocalUpdatable:
                    return Observable.Return(true);
                case LibraryItemLogicalState.Downloading:
                    return Observable.Return(false);
                case LibraryItemLogicalState.DownloadingUpdate:
                    return Observable.Return(false);
                case LibraryItemLogicalState.Installing:
                    return Observable.Return(false);
                case LibraryItemLogicalState.InstallingUpdate:
                    return Observable.Return(false);
                case LibraryItemLogicalState.Uninstalling:
                    return Observable.Return(false);
                case LibraryItemLogicalState.UninstallingUpdatable:
                    return Observable.Return(false);
                case LibraryItemLogicalState.PickingFile:
                    return Observable.Return(false);
                case LibraryItemLogicalState.ScanningDisk:
                    return Observable.Return(false);
                default:
                    return Observable.Return(false);
            }
        }

        /// <summary>
        /// Maps a status reported by the installation service onto the trigger that moves the state
        /// machine to match. NotStarted maps to Ping. A status with no case throws
        /// ArgumentOutOfRangeException instead of being ignored.
        /// </summary>
        internal static LibraryItemStateTrigger GetLibraryItemStateTrigger(this InstallationStatus installationStatus)
        {
            switch (installationStatus)
            {
                case InstallationStatus.Cancelled:
                    return LibraryItemStateTrigger.Cancel;
                case InstallationStatus.Downloaded:
                    return LibraryItemStateTrigger.Download;
                case InstallationStatus.Failed:
                    return LibraryItemStateTrigger.ReportFailure;
                case InstallationStatus.Installed:
                    return LibraryItemStateTrigger.ReportInstallation;
                case InstallationStatus.Installing:
                    return LibraryItemStateTrigger.Install;
                case InstallationStatus.NotStarted:
                    return LibraryItemStateTrigger.Ping;
                case InstallationStatus.Uninstalling:
                    return LibraryItemStateTrigger.Uninstall;
                case InstallationStatus.Uninstalled:
                    return LibraryItemStateTrigger.ReportUninstallation;
                default:
                    throw new ArgumentOutOfRangeException(nameof(installationStatus));
            }
        }

        /// <summary>
        /// Shows a menu holding only the import option and returns true only when the handler
        /// answers with ImportFileSelected; any other answer, such as a dismissal, gives false.
        /// </summary>
        internal static async Task<bool> PromptImportAsync(this ILibraryMediaItemViewModel viewModel)
        {
            var menuOutput = await viewModel.PromptMenuSelection
                                           .Handle(new[] {LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.ImportFileSelected)});
            return menuOutput.OutputType == LibraryItemMenuOutput.Type.ImportFileSelected;
        }

        /// <summary>
        /// Tries once to find an already-present media file for this item on disk and installs it
        /// without user input.
        /// </summary>
        internal static async Task AttemptSingleAutoDiscoverySideloadAsync(
            this ILibraryMediaItemViewModel libraryMediaItemViewModel,
            ILibraryInstallationService libraryInstallationService,
            IMediaSideloader mediaSideloader,
            LibraryItemViewModelStateMachine stateMachine)
        {
            // Waits for the service to finish finding artifacts left by a previous session, so the
            // disk scan does not run alongside that discovery.
            await libraryInstallationService.DiscoveringInstallationArtifactsFromPreviousSession;
            // The scan runs only if ScanDisk is permitted from the current state; otherwise the
            // method returns without touching the state machine.
            if (stateMachine.CanFire(LibraryItemStateTrigger.ScanDisk))
            {
                stateMachine.Fire(LibraryItemStateTrigger.ScanDisk);
                // Looks for a file that matches this item's media key.
                var mediaSideload = await mediaSideloader.FindMediatorMultimediaFileAsync(libraryMediaItemViewModel.MediaKey);

                if (mediaSideload.MediaSideloadAttemptResult == MediaSideloadAttemptResult.Success_Sidecar)
                {
                    // If we just installed the sidecar, return.
                    return;
                }

                // Any result other than Success_Sidecar fires Cancel to leave the ScanningDisk
                // state; the success path returns without firing it.
                stateMachine.Fire(LibraryItemStateTrigger.Cancel);
            }
        }

        /// <summary>
        /// Creates a player for streaming. If no player can be created, it offers a local import
        /// unless the user went to settings while the player was being made.
        /// </summary>
        internal static async Task<IPlayerViewModel> CreateStreamingPlayerViewModelAsync(
                this ILibraryMediaItemViewModel viewModel,
                LibraryItemViewModelStateMachine stateMachine,
                Func<Task<IPlayerViewModel>> createPlayerAsync,
                IEventAggregator eventAggregator,
                Func<Task> importFileAsync)
        {
            // Ping marks the item busy while the player is created; each branch below either fires
            // Cancel or leaves the state to importFileAsync.
            stateMachine.Fire(LibraryItemStateTrigger.Ping);
            // Each navigation request maps to true only when its target is the settings view
            // model. StartWith(false) gives a value even when no navigation happens, and Replay(1)
            // keeps only the latest value, so a later request to another view model resets it to
            // false.
            var settingsHasNavigated = eventAggregator.GetEvent<NavigationRequestEvent<Type>>().AsObservable()
                                                      .Select(type => type == typeof(ViewModels.Settings.ISettingsViewModel))
                                                      .StartWith(false)
                                                      .Replay(1);
            // Connects before the player is created, so navigation requests raised while
            // createPlayerAsync runs are captured.
            var connection = settingsHasNavigated.Connect();

            try
            {
                var playerViewModel = await createPlayerAsync();
                // Import is offered only when no player came back, the latest navigation was not
                // to settings, and the user picks the import option. The conditions short-circuit
                // in that order, so the prompt never appears once a player exists.
                if (playerViewModel == null
                    && !await settingsHasNavigated.FirstAsync()
                    && await viewModel.PromptImportAsync())
                {
                    await importFileAsync();
                }
                else
                {
                    // Reached when a player was created, when settings was opened, or when the
                    // import prompt was declined; Cancel returns the machine from the pinged
                    // state.
                    stateMachine.Fire(LibraryItemStateTrigger.Cancel);
                }

                // May be null when creation failed, whether or not an import was started.
                return playerViewModel;
            }
            finally
            {
                // Disposing in finally detaches the replay from the event aggregator even when
                // creation or import throws.
                connection.Dispose();
            }
        }

        /// <summary>
        /// Selection for an item described by a Multimedia document. connectivity and
        /// eventAggregator are not null-checked here and go straight to the gatekeeper wrapper.
        /// </summary>
        internal static async Task SelectAsync(
            this ILibraryMediaItemViewModel viewModel,
            Multimedia multimedia,
            LibraryItemViewModelStateMachine stateMachine,
            IPubMediaClient pubMediaClient,
            ILibraryInstallationService libraryInstallationService,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            IMepsUnit mepsUnit,
            Func<Task> importFileAsync,
            PublicationVariation publicationVariation = null)
        {
            // Validate input arguments
            Requires.NotNull(viewModel, nameof(viewModel));
            // Requires.NotNull throws at once for a null argument, before any state change.
            Requires.NotNull(multimedia, nameof(multimedia));
            Requires.NotNull(stateMachine, nameof(stateMachine));
            Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Requires.NotNull(mepsUnit, nameof(mepsUnit));
            Requires.NotNull(importFileAsync, nameof(importFileAsync));

            // Cancel any installation if we're downloading.
            if (stateMachine.State == LibraryItemLogicalState.Downloading || stateMachine.State == LibraryItemLogicalState.DownloadingUpdate)
            {
                await libraryInstallationService.TryCancelInstallationAsync(viewModel.MediaKey);
                return;
            }

            // If Ping cannot be fired from the current state, for example while installing, the
            // selection does nothing.
            if (stateMachine.CanFire(LibraryItemStateTrigger.Ping))
            {
                stateMachine.Fire(LibraryItemStateTrigger.Ping);
                // The guard wraps the item's download gatekeeper and is passed to the query and
                // the download so that both run under the same checks.
                var guard = SettingsOptionConditionalExecutor.FromDownloadGatekeeper(viewModel.GatekeeperAsync(),
                                                                                     viewModel,
                                                                                     connectivity,
                                                                                     eventAggregator);

                // The first true value from NavigatedToSettings fires Cancel exactly once, because
                // Take(1) ends the subscription after it.
                guard.NavigatedToSettings
                     .Where(navigated => navigated)
                     .Take(1)
                     .Subscribe(_ => stateMachine.Fire(LibraryItemStateTrigger.Cancel));
                // Asks the media service for every downloadable rendition of this multimedia, each
                // with its own frame height.
                var metas = await pubMediaClient.QueryForMultimediaAsync(multimedia, mepsUnit, viewModel, guard, publicationVariation);

                // When this is true, the subscription above has the job of firing Cancel, so
                // neither branch below prompts or fires anything.
                var settingsHasNavigated = await guard.NavigatedToSettings.FirstAsync();
                if (!settingsHasNavigated && metas.Any())
                {
                    var input = LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.ImportFileSelected);
                    // One ResolutionSelected option is built per rendition, and the import option
                    // is appended after them, so import is always listed last.
                    var options = metas.Select(meta => LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.ResolutionSelected,
                                                                                          meta.ToVideoMetadata()));

                    var menuOutput = await viewModel.PromptMenuSelection
                                                   .Handle(options.Concat(new[] {input}));
                    if (menuOutput.OutputType == LibraryItemMenuOutput.Type.ImportFileSelected)
                    {
                        await importFileAsync();
                    }
                    else if (menuOutput.OutputType == LibraryItemMenuOutput.Type.ResolutionSelected)
                    {
                        // The chosen payload is matched back to the query result by FrameHeight.
                        // If two renditions share a height, the first one wins; if none matches,
                        // First throws.
                        var selectedMeta = metas.First(meta => meta.FrameHeight == menuOutput.GetPayload<VideoMetadata>().FrameHeight)
                                                .ToVideoMetadata();
                        // Renditions from this query are always marked Remote, unlike the other
                        // overload, which copies the source from the library item.
                        selectedMeta.Source = MediaSource.Remote;
                        await viewModel.DownloadSelectedAsync(selectedMeta, guard, libraryInstallationService);
                    }
                    else
                    {
                        // Any other answer, such as a dismissal, returns the machine from the
                        // pinged state.
                        stateMachine.Fire(LibraryItemStateTrigger.Cancel);
                    }
                }
                else if (!settingsHasNavigated)
                {
                    var menuOutput = await viewModel.PromptMenuSelection
                                                   .Handle(new[] {LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.ImportFileSelected)});
                    // This tests against the enum's default value rather than ImportFileSelected,
                    // so any non-default answer starts the import and only the default value fires
                    // Cancel.
                    if (menuOutput.OutputType != default(LibraryItemMenuOutput.Type))
                    {
                        await importFileAsync();
                    }
                    else
                    {
                        stateMachine.Fire(LibraryItemStateTrigger.Cancel);
                    }
                }
            }
        }

        /// <summary>
        /// Selection for an item already known to the library. The behavior depends on the logical
        /// state at the time of the call.
        /// </summary>
        internal static async Task SelectAsync(
            this ILibraryMediaItemViewModel viewModel,
            ILibraryMediaItem libraryMediaItem,
            LibraryItemViewModelStateMachine stateMachine,
            IPubMediaClient pubMediaClient,
            ILibraryInstallationService libraryInstallationService,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            IMepsUnit mepsUnit,
            Func<Task> importFileAsync)
        {
            Requires.NotNull(viewModel, nameof(viewModel));
            Requires.NotNull(libraryMediaItem, nameof(libraryMediaItem));
            Requires.NotNull(stateMachine, nameof(stateMachine));
            Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Requires.NotNull(mepsUnit, nameof(mepsUnit));

            // The guard and its Cancel subscription are set up before the state switch, so they
            // exist for every state, including ones that do nothing.
            var guard = SettingsOptionConditionalExecutor.FromDownloadGatekeeper(viewModel.GatekeeperAsync(),
                                                                                 viewModel,
                                                                                 connectivity,
                                                                                 eventAggregator);

            guard.NavigatedToSettings
                 .Where(navigated => navigated)
                 .Take(1)
                 .Subscribe(_ => stateMachine.Fire(LibraryItemStateTrigger.Cancel));

            switch (stateMachine.State)
            {
                // A remote item: query the renditions, then let the user pick one, import a local
                // file, or dismiss.
                case LibraryItemLogicalState.Remote:
                    stateMachine.Fire(LibraryItemStateTrigger.Ping);
                    var perspective = await pubMediaClient.QueryForMediatorMediaAsync(libraryMediaItem, mepsUnit, viewModel, guard);
                    // When the user moved to settings, the subscription above fires Cancel and no
                    // menu is shown.
                    var settingsHasNavigated = await guard.NavigatedToSettings.FirstAsync();
                    if (!settingsHasNavigated && perspective.Any())
                    {
                        var input = LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.ImportFileSelected);
                        var options = perspective.Select(meta => LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.ResolutionSelected,
                                                                                                    meta.ToVideoMetadata()));

                        // This menu adds an explicit Dismissed entry after the import option.
                        var menuOutput = await viewModel.PromptMenuSelection
                                                       .Handle(options.Concat(new[] {input, LibraryItemMenuOutput.Dismissed}));
                        if (menuOutput.OutputType == LibraryItemMenuOutput.Type.ImportFileSelected)
                        {
                            await importFileAsync();
                        }
                        else if (menuOutput.OutputType == LibraryItemMenuOutput.Type.ResolutionSelected)
                        {
                            // The payload itself is downloaded here, and it takes its source from
                            // the library item rather than always being marked Remote.
                            var selectedMeta = menuOutput.GetPayload<VideoMetadata>();
                            selectedMeta.Source = libraryMediaItem.Source;
                            await viewModel.DownloadSelectedAsync(selectedMeta, guard, libraryInstallationService);
                        }
                        else
                        {
                            stateMachine.Fire(LibraryItemStateTrigger.Cancel);
                        }
                    }
                    else if (!settingsHasNavigated)
                    {
                        // With no renditions, only the import prompt is shown, and declining it
                        // fires Cancel.
                        if (await viewModel.PromptImportAsync())
                        {
                            await importFileAsync();
                        }
                        else
                        {
                            stateMachine.Fire(LibraryItemStateTrigger.Cancel);
                        }
                    }

                    break;
                // Selecting during a download or an update download cancels it, and the state is
                // left to the service's reported status.
                case LibraryItemLogicalState.Downloading:
                case LibraryItemLogicalState.DownloadingUpdate:
                    // Cancel installation
                    await libraryInstallationService.TryCancelInstallationAsync(viewModel.MediaKey);
                    break;
                case LibraryItemLogicalState.LocalUpdatable:
                    // Prompt to update
                    var updateAnswer = await viewModel.Prompt.Handle(PromptDialog.PendingUpdate);
                    if (updateAnswer == PromptOption.Continue)
                    {
                        stateMachine.Fire(LibraryItemStateTrigger.Ping);
                        var lowerPerspective = await pubMediaClient.QueryForMediatorMediaAsync(libraryMediaItem, mepsUnit, viewModel, guard);

                        if (lowerPerspective.Any())
                        {
                            // The update keeps the installed quality where possible: FindClosest
                            // chooses among the offered heights using the installed item's height,
                            // and First takes the first rendition at that height.
                            var frameHeights = lowerPerspective.Select(meta => meta.FrameHeight)
                                                               .ToArray();
                            var desiredFrameHeight = libraryMediaItem.FrameHeight.FindClosest(frameHeights);
                            var closestMeta = lowerPerspective.First(m => m.FrameHeight == desiredFrameHeight)
                                                              .ToVideoMetadata();
                            closestMeta.Source = libraryMediaItem.Source;
                            await viewModel.DownloadSelectedAsync(closestMeta, guard, libraryInstallationService);
                        }
                        else
                        {
                            // No renditions are available for the update, so the user may import a
                            // file instead; any other answer fires Cancel.
                            var input = LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.ImportFileSelected);
                            var menuOutput = await viewModel.PromptMenuSelection
                                                           .Handle(new[] {input});
                            if (menuOutput.OutputType == LibraryItemMenuOutput.Type.ImportFileSelected)
                            {
                                await importFileAsync();
                            }
                            else
                            {
                                stateMachine.Fire(LibraryItemStateTrigger.Cancel);
                            }
                        }
                    }
                    else
                    {
                        // Play
                        await viewModel.Play.Execute();
                    }

                    break;
                // Local and every other state ignore the selection.
                default:
                    break;
            }
        }

        /// <summary>
        /// Selection for a publication item. A remote item downloads after an optional reservation
        /// prompt, a download in progress is cancelled, an item with an update asks before
        /// updating, and other states do nothing.
        /// </summary>
        internal static async Task SelectAsync(
            this ILibraryPublicationItemViewModel viewModel,
            ILibraryPublicationItem libraryPublicationItem,
            LibraryItemViewModelStateMachine stateMachine,
            bool promptForPubliclyReserved,
            ILibraryInstallationService libraryInstallationService,
            ICatalogService catalogService,
            ICatalogRemoteApiService catalogRemoteApiService,
            IPubMediaClient pubMediaClient,
            IConnectivity connectivity,
            IEventAggregator eventAggregator,
            IMepsUnit mepsUnit)
        {
            // Validate input arguments
            Requires.NotNull(viewModel, nameof(viewModel));
            Requires.NotNull(libraryPublicationItem, nameof(libraryPublicationItem));
            Requires.NotNull(stateMachine, nameof(stateMachine));
            Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Requires.NotNull(catalogService, nameof(catalogService));
            Requires.NotNull(catalogRemoteApiService, nameof(catalogRemoteApiService));

            // Unlike the media overloads, no settings-navigation subscription is attached, so
            // Cancel is fired only when DownloadAsync reports failure.
            var guard = SettingsOptionConditionalExecutor.FromDownloadGatekeeper(viewModel.GatekeeperAsync(),
                                                                                 viewModel,
                                                                                 connectivity,
                                                                                 eventAggregator);

            // Handle selection based on current state
            switch (stateMachine.State)
            {
                case LibraryItemLogicalState.Remote:
                    // When the caller asks for it, a publicly reserved item needs confirmation.
                    // Declining breaks out before Ping, so the state machine is never touched.
                    if (promptForPubliclyReserved && libraryPublicationItem.ReservationType == CatalogItemReservationType.Public)
                    {
                        var answer = await viewModel.Prompt.Handle(PromptDialog.PubliclyReserved);
                        if (answer != PromptOption.Continue)
                        {
                            break;
                        }
                    }

                    // Ping goes before the download; a false result, which covers guard refusal,
                    // errors and exceptions, is undone with Cancel.
                    stateMachine.Fire(LibraryItemStateTrigger.Ping);
                    if (!await viewModel.DownloadAsync(libraryPublicationItem, guard, catalogService, catalogRemoteApiService, pubMediaClient, libraryInstallationService, mepsUnit))
                    {
                        stateMachine.Fire(LibraryItemStateTrigger.Cancel);
                    }

                    break;
                case LibraryItemLogicalState.Downloading:
                case LibraryItemLogicalState.DownloadingUpdate:
                    // Cancel installation
                    await libraryInstallationService.TryCancelInstallationAsync(viewModel.PublicationKey);
                    break;
                case LibraryItemLogicalState.LocalUpdatable:
                    // Prompt to update
                    var updateAnswer = await viewModel.Prompt.Handle(PromptDialog.PendingUpdate);
                    // Continue starts the update download under the same Ping and Cancel rule; any
                    // other answer opens the local copy as it is.
                    if (updateAnswer == PromptOption.Continue)
                    {
                        stateMachine.Fire(LibraryItemStateTrigger.Ping);
                        if (!await viewModel.DownloadAsync(libraryPublicationItem, guard, catalogService, catalogRemoteApiService, pubMediaClient, libraryInstallationService, mepsUnit))
                        {
                            stateMachine.Fire(LibraryItemStateTrigger.Cancel);
                        }
                    }
                    else
                    {
                        await viewModel.Open.Execute();
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles a language pick on a publication item. onSelected runs only when the item ends
        /// up usable in its present form.
        /// </summary>
        internal static async Task OnLanguageSelectedAsync(this ILibraryPublicationItemViewModel viewModel, Action onSelected)
        {
            switch (viewModel.CurrentVisualState)
            {
                // For remote and downloading items, Select runs (starting or cancelling a
                // download) and onSelected is never called.
                case LibraryItemVisualState.Remote:
                case LibraryItemVisualState.Downloading:
                    await viewModel.Select.Execute();
                    break;
                case LibraryItemVisualState.LocalUpdatable:
                    // After Select, onSelected runs only if the visual state is still
                    // LocalUpdatable, for example when the update was declined and the local copy
                    // opened; a state change after Select skips it.
                    await viewModel.Select.Execute();
                    if (viewModel.CurrentVisualState == LibraryItemVisualState.LocalUpdatable)
                    {
                        onSelected();
                    }

                    break;
                default:
                    // Local and other visual states call onSelected directly, without running
                    // Select.
                    onSelected();
                    break;
            }
        }

        /// <summary>
        /// Builds one entry per quality label with the total size and the per-item metadata for
        /// downloading every remote item at that label. Example: remote keys on tracks 1 and 2,
        /// with metadata 720p/track1/100, 720p/track2/150 and 480p/track1/60, gives ("720p", 250,
        /// {k1, k2}) and ("480p", 60, {k1}).
        /// </summary>
        internal static List<(string resolution, long combinedSize, Dictionary<MediaKey, VideoMetadata> metadata)>
            PrepareForDownloadAll(this IEnumerable<ILibraryMediaItemViewModel> viewModels, ISet<VideoMetadata> retrievedMetadata)
        {
            // Null view models are skipped by the null-conditional access, and only items whose
            // visual state is Remote count. Distinct removes repeated keys before they are ordered
            // by Track.
            var orderedRemoteMediaKeys = viewModels.Where(vm => vm?.CurrentVisualState == LibraryItemVisualState.Remote)
                                                   .Select(vm => vm.MediaKey)
                                                   .Distinct()
                                                   .OrderBy(mediaKey => mediaKey.Track);
            // GroupBy keeps one representative per Label, the first met in the set's enumeration
            // order, and only its Label is used.
            var resolutions = retrievedMetadata.GroupBy(m => m.Label)
                                               .Select(m => m.First());
            List<(string resolution, long combinedSize, Dictionary<MediaKey, VideoMetadata> metadata)> resolutionList =
                new List<(string resolution, long combinedSize, Dictionary<MediaKey, VideoMetadata> metadata)>();
            foreach (var resolution in resolutions)
            {
                // Renditions of the label are joined to remote keys on Track. A label with no
                // matching track gives a size of 0 and an empty dictionary. Two renditions of one
                // label on the same track would join the same key twice and make ToDictionary
                // throw.
                var metas = retrievedMetadata.Where(meta => meta.Label == resolution.Label)
                                             .Join(orderedRemoteMediaKeys, meta => meta.Track, mediaKey => mediaKey.Track,
                                                   (meta, mediaKey) => (meta.Label, meta.FileSize, mediaKey, meta));
                resolutionList.Add((resolution.Label, metas.Sum(a => a.FileSize), metas.ToDictionary(a => a.mediaKey, a => a.meta)));
            }

            return resolutionList;
        }

        /// <summary>
        /// Enqueues one installation per entry of keyedMetadata and returns the last result.
        /// viewModels is only validated here, and it must be non-null, non-empty and free of null
        /// elements.
        /// </summary>
        internal static async Task<IHttpRequestResult<InstallationRequest>> DownloadAllAsync(
                    this IEnumerable<ILibraryMediaItemViewModel> viewModels,
                    long totalFileSize,
                    Dictionary<MediaKey, VideoMetadata> keyedMetadata,
                    IConditionalExecutor guard,
                    ILibraryInstallationService libraryInstallationService)
        {
            Requires.NotNullEmptyOrNullElements(viewModels, nameof(viewModels));

            // The free-space check against the combined size runs before the guard and before
            // anything is enqueued, so a shortfall throws InsufficientDiskSpaceException with
            // nothing started.
            var availableSpace = await FileStorage.CheckAvailableSpaceAsync(await FileStorage.GetPreferredStorageLocationAsync());
            if (availableSpace < totalFileSize)
            {
                throw new InsufficientDiskSpaceException();
            }

            // The loop runs only if the guard allows it; otherwise the guard's default result is
            // returned.
            return await guard.GetResultOrDefaultAsync(async () =>
            {
                IHttpRequestResult<InstallationRequest> lastResult = null;
                var userCancelledAll = false;
                // Cancel-all from the service only sets a flag. It is checked before each enqueue,
                // so requests not yet made are skipped and requests already queued are left alone.
                var subscription = libraryInstallationService.UserCancelledAll.Subscribe(_ => userCancelledAll = true);

                foreach (var keyValuePair in keyedMetadata)
                {
                    if (userCancelledAll)
                    {
                        break;
                    }

                    var meta = keyValuePair.Value;
                    // Sets the source on the shared VideoMetadata instance from the dictionary,
                    // not on a copy.
                    meta.Source = MediaSource.Remote;

                    lastResult = await libraryInstallationService.EnqueueInstallationAsync(new InstallationRequest(keyValuePair.Key.ToString(), meta));
                    // The loop stops at the first null or failed result, so that result is the one
                    // returned. The method returns null when the dictionary is empty or cancel-all
                    // arrived before the first request.
                    if (lastResult == null || lastResult.Error != null)
                    {
                        break;
                    }
                }

                subscription.Dispose();

                return lastResult;
            });
        }

        /// <summary>
        /// Lets the user pick a local file for this media item, copies it into storage, and
        /// sideloads it. Pass multimedia for a document-based item, or libraryMediaItem otherwise.
        /// </summary>
        internal static async Task ImportFileAsync(
            this ILibraryMediaItemViewModel libraryMediaItemViewModel,
            IMepsUnit mepsUnit,
            LibraryItemViewModelStateMachine stateMachine,
            IMediaSideloader mediaSideloader,
            ILibraryMediaItem libraryMediaItem = null,
            Multimedia multimedia = null)
        {
            // Both locals are captured by the lambdas below. The filter stores the parsed name
            // that the stream factory later reads, so the handler must filter a file before
            // opening its destination.
            FilenameInfo filenameInfo = null;
            var destinationFile = default(IFile);

            // PickFile moves the machine into PickingFile before the picker is shown; every exit
            // path below either leaves the state to the sideloader or fires ReportFailure.
            stateMachine.Fire(LibraryItemStateTrigger.PickFile);

            // The handler receives a pair: a factory that creates and opens the destination file
            // for a chosen name, and a filter that accepts only names matching this item.
            var importedItem = await libraryMediaItemViewModel.ImportFile.Handle((
                                              async filename =>
                                              {
                                                  destinationFile = await createDestinationFileAsync(filename, filenameInfo, mepsUnit, libraryMediaItemViewModel);
                                                  return await destinationFile.OpenAsync(Core.IO.FileAccess.ReadAndWrite);
                                              },
                                              filename => isHandlingFile(filename, out filenameInfo, mepsUnit, libraryMediaItemViewModel)));
            // Any broker state other than Imported, such as a cancelled pick, falls through to
            // ReportFailure at the end.
            if (importedItem.BrokeredFileState == BrokeredFileState.Imported)
            {
                try
                {
                    // A non-null multimedia selects the overload keyed by the view model's media
                    // key; otherwise the library item overload is used.
                    var mediaSideload = multimedia != null ?
                                            await mediaSideloader.ProcessAsync(
                                                libraryMediaItemViewModel.MediaKey,
                                                multimedia,
                                                destinationFile)
                                            : await mediaSideloader.ProcessAsync(
                                                libraryMediaItem,
                                                destinationFile);
                    // A missing media card fires ReportFailure but does not return, so the result
                    // switch below may still show a dialog.
                    if (mediaSideload.MediaCard == null)
                    {
                        stateMachine.Fire(LibraryItemStateTrigger.ReportFailure);
                    }

                    // Only the failed and mismatch results show the failure dialog; every other
                    // result continues with no message.
                    switch (mediaSideload.MediaSideloadAttemptResult)
                    {
                        case MediaSideloadAttemptResult.Failed:
                        case MediaSideloadAttemptResult.Mismatch_KeysDontMatch:
                        case MediaSideloadAttemptResult.Mismatch_UnsupportedFile:
                            await libraryMediaItemViewModel.Inform.Handle(InformDialog.InstallationFailed);
                            break;
                    }
                }
                catch
                {
                    // An exception from sideloading or from the dialog fires ReportFailure and
                    // shows no dialog.
                    stateMachine.Fire(LibraryItemStateTrigger.ReportFailure);
                }

                // This return keeps an imported file from also hitting the ReportFailure below.
                return;
            }

            stateMachine.Fire(LibraryItemStateTrigger.ReportFailure);
        }

        /// <summary>
        /// Accepts a file only if its name parses, its format is exactly "m4v" or "mp4"
        /// (case-sensitive), and the media key built from the name equals this item's key. The out
        /// value is set by TryParse even when false is returned later.
        /// </summary>
        private static bool isHandlingFile(
                            string filename,
                            out FilenameInfo filenameInfo,
                            IMepsUnit mepsUnit,
                            ILibraryMediaItemViewModel libraryMediaItemViewModel)
        {
            if (FilenameParser.TryParse(filename, out filenameInfo))
            {
                if (filenameInfo.FileFormat == "m4v" || filenameInfo.FileFormat == "mp4")
                {
                    return filenameInfo.ToMediaKey(mepsUnit).Equals(libraryMediaItemViewModel.MediaKey);
                }
            }

            return false;
        }

        /// <summary>
        /// A remote, non-songbook item gets its own folder, named from the parsed media key, which
        /// replaces any existing folder of that name; any other item is written at the top of the
        /// preferred storage location. FailIfExists makes creation fail when a file of that name is
        /// already at the destination.
        /// </summary>
        private static async Task<IFile> createDestinationFileAsync(
                                                string filename,
                                                FilenameInfo filenameInfo,
                                                IMepsUnit mepsUnit,
                                                ILibraryMediaItemViewModel libraryMediaItemViewModel)
        {
            var folderName = filenameInfo.ToMediaKey(mepsUnit).GetDestinationFolder(mepsUnit);
            var library = await FileStorage.GetPreferredStorageLocationAsync();
            var preferredDestination = libraryMediaItemViewModel.Source == MediaSource.Remote && !libraryMediaItemViewModel.MediaKey.IsSongbook()
                                               ? await library.CreateFolderAsync(folderName, CollisionOption.ReplaceExisting)
                                               : library;
            return await preferredDestination.CreateFileAsync(filename, CollisionOption.FailIfExists);
        }

        /// <summary>
        /// Enqueues the installation of a publication and returns true only when the request
        /// succeeded. Every failure shows a dialog, except an error result that is not a network
        /// error, and returns false.
        /// </summary>
        private static async Task<bool> DownloadAsync(
            this ILibraryPublicationItemViewModel libraryPublicationItemViewModel,
            ILibraryPublicationItem libraryPublicationItem,
            IConditionalExecutor guard,
            ICatalogService catalogService,
            ICatalogRemoteApiService catalogRemoteApiService,
            IPubMediaClient pubMediaClient,
            ILibraryInstallationService libraryInstallationService,
            IMepsUnit mepsUnit)
        {
            try
            {
                // A missing name fragment throws here; the general catch below turns that into the
                // InstallationFailed dialog and a false result.
                if (libraryPublicationItem.CatalogNameFragment == null)
                {
                    var message = $"Called GetInstallationRequestAsync() on {libraryPublicationItem.PublicationKey} with null CatalogItem or CatalogNameFragment";
                    throw new InvalidOperationException(message);
                }

                var downloadUri = catalogRemoteApiService.BuildAbsoluteUriForRemoteJWPubAssets(catalogService.CurrentCatalogType,
                                                                                               libraryPublicationItem.CatalogNameFragment);

                // Fall back on the publication media service if the catalog download fails
                var lazyFallbackRequest = new AsyncLazy<IHttpRequestResult<InstallationRequest>>(
                                                                            async () =>
                                                                            {
                                                                                var fallbackUri = await pubMediaClient.QueryJwPubDownloadUriAsync(libraryPublicationItem.PublicationKey,
                                                                                                                                                  mepsUnit,
                                                                                                                                                  libraryPublicationItemViewModel,
                                                                                                                                                  guard);
                                                                                // A null URI becomes an error result instead of an
                                                                                // exception, so the fallback always produces a
                                                                                // result object.
                                                                                if (fallbackUri == null)
                                                                                {
                                                                                    return HttpRequestResult.FromError<InstallationRequest>(
                                                                                                            fallbackUri,
                                                                                                            HttpRequestError.FromException(new Exception("Uri could not be found.")));
                                                                                }

                                                                                return HttpRequestResult.FromSuccess<InstallationRequest>(
                                                                                                            fallbackUri,
                                                                                                            new InstallationRequest(
                                                                                                                            libraryPublicationItem.PublicationKey.ToString(),
                                                                                                                            InstallationItem.Publication,
                                                                                                                            fallbackUri));
                                                                            });

                // A refusal from the guard yields its default result, which fails the check below
                // without showing a dialog.
                var result = await guard.GetResultOrDefaultAsync(() =>
                                                                     // Start the download process
                                                                     libraryInstallationService.EnqueueInstallationAsync(new InstallationRequest(
                                                                      libraryPublicationItem.PublicationKey.ToString(),
                                                                      InstallationItem.Publication,
                                                                      downloadUri,
                                                                      lazyFallbackRequest)));

                if (result?.Error is INetworkError networkError)
                {
                    // Timeout and unavailable statuses (408, 503, 504) are shown as a timeout, any
                    // other status code as publication unavailable, and a network error with no
                    // status as a general failure.
                    if (networkError.StatusCode == System.Net.HttpStatusCode.RequestTimeout ||
                        networkError.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                        networkError.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
                    {
                        await libraryPublicationItemViewModel.Inform.Handle(InformDialog.RequestTimedOut);
                    }
                    else if (networkError.StatusCode.HasValue)
                    {
                        await libraryPublicationItemViewModel.Inform.Handle(InformDialog.PublicationUnavailable);
                    }
                    else
                    {
                        await libraryPublicationItemViewModel.Inform.Handle(InformDialog.InstallationFailed);
                    }
                }

                // True only when a result exists and carries no error; the caller fires Cancel on
                // false.
                return result != null && result.Error == null;
            }
            catch (InsufficientDiskSpaceException)
            {
                await libraryPublicationItemViewModel.Inform.Handle(InformDialog.InstallationFailedInsufficientSpace);
            }
            catch (Exception)
            {
                await libraryPublicationItemViewModel.Inform.Handle(InformDialog.InstallationFailed);
            }

            return false;
        }

        /// <summary>
        /// Enqueues a download of one chosen rendition and reports failures through dialogs;
        /// nothing is returned, so callers cannot tell whether it succeeded.
        /// </summary>
        private static async Task DownloadSelectedAsync(
            this ILibraryMediaItemViewModel libraryMediaItemViewModel,
            VideoMetadata selected,
            IConditionalExecutor guard,
            ILibraryInstallationService libraryInstallationService)
        {
            try
            {
                var result = await guard.GetResultOrDefaultAsync(async () =>
                                                                 {
                                                                     // Start the download process
                                                                     var installationRequest = new InstallationRequest(
                                                                      libraryMediaItemViewModel.MediaKey.ToString(),
                                                                      selected);

                                                                     return await libraryInstallationService.EnqueueInstallationAsync(installationRequest);
                                                                 });

                // Uses the same status-to-dialog rules as DownloadAsync; errors other than network
                // errors show nothing.
                if (result?.Error is INetworkError networkError)
                {
                    if (networkError.StatusCode == System.Net.HttpStatusCode.RequestTimeout ||
                        networkError.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                        networkError.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
                    {
                        await libraryMediaItemViewModel.Inform.Handle(InformDialog.RequestTimedOut);
                    }
                    else if (networkError.StatusCode.HasValue)
                    {
                        await libraryMediaItemViewModel.Inform.Handle(InformDialog.PublicationUnavailable);
                    }
                    else
                    {
                        await libraryMediaItemViewModel.Inform.Handle(InformDialog.InstallationFailed);
                    }
                }
            }
            catch (InsufficientDiskSpaceException)
            {
                await libraryMediaItemViewModel.Inform.Handle(InformDialog.InstallationFailedInsufficientSpace);
            }
            catch (Exception)
            {
                await libraryMediaItemViewModel.Inform.Handle(InformDialog.InstallationFailed);
            }
        }

        /// <summary>
        /// Builds the key for looking up an item in the media service. Without a document, or when
        /// the view model key has a MepsDocumentId of 0, the view model key is returned unchanged.
        /// </summary>
        private static MediaKey GetMediaKeyForPubMedia(this ILibraryMediaItemViewModel libraryMediaItemViewModel, Multimedia multimediaDocument)
        {
            var mediaKey = libraryMediaItemViewModel.MediaKey;
            if (multimediaDocument == null)
            {
                return mediaKey;
            }

            if (mediaKey.MepsDocumentId != 0)
            {
                // The key is rebuilt from the document as a video key. A missing KeySymbol becomes
                // null, and a missing language index or track becomes 0 through GetValueOrDefault.
                return (MediaKey)new MediaKey.Builder
                {
                    IssueTagNumber = (int)multimediaDocument.IssueTagNumber,
                    KeySymbol = multimediaDocument.KeySymbol.HasValue ? (string)multimediaDocument.KeySymbol.Value : null,
                    MediaType = MediaType.Video,
                    MepsLanguage = (int)multimediaDocument.MepsLanguageIndex.GetValueOrDefault(),
                    Track = (int)multimediaDocument.Track.GetValueOrDefault()
                };
            }

            return mediaKey;
        }

    }
}
