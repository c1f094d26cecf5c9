/*
 * Hosts a media player page with a marker list and a trimmer, all driven by an IPlayerViewModel.
 * The constructor sets platform-specific margins and player configuration first. It then wires the
 * view model's request streams (seeks, toasts, playlist selection, navigation) to the player and
 * the Navigation stack, and feeds the player's streams (playback state, position, rate, events,
 * controls visibility) back into the view model. Most handlers are moved onto
 * RxApp.MainThreadScheduler before they touch the UI. Subscriptions are gathered in one
 * CompositeDisposable, which Dispose releases, so the page must be disposed to stop reacting to
 * the view model.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommonServiceLocator;
using Bradano.RenreRix.Core.Utilities;
using Prism.Events;
using ReactiveUI;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Controls;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Pages.Viewer;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Forms.Views.Player;
using Bradano.Meps.XPlat.Media.Forms;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Pages.Player
{
    public partial class PlayerPage : ContentPage, IDisposable
    {
        private const int ControlsFadeDuration = 250;
        private const int ToastTimeoutDuration = 1000;

        /// <summary>
        /// Hot stream that replays the latest player source state to any later subscriber; it is
        /// connected in the constructor.
        /// </summary>
        private readonly IObservable<SourceState> _currentSourceState;
        /// <summary>
        /// Holds the constructor's subscriptions so that Dispose can end them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Starts with one free slot, so at most one caller can hold it at a time.
        /// </summary>
        private readonly SemaphoreSlim _controlsSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The view model the page was made for, which the share menus and prompts read.
        /// </summary>
        private readonly IPlayerViewModel viewModel;

        private CancellationTokenSource _toastCancellationTokenSource;
        /// <summary>
        /// Starts true, matching controls that are visible when the page opens.
        /// </summary>
        private bool _controlsVisible = true;
        /// <summary>
        /// Set from openInTrimMode; while it is true, each Loaded state from the trimmer creates a
        /// new TrimmerViewModel through ShowTrim.
        /// </summary>
        private bool _pendingLoadInTrimMode;

        public PlayerPage(IPlayerViewModel viewModel, bool isNestedPlayer = false, bool allowTrimMode = false,
            bool openInTrimMode = false)
        {
            InitializeComponent();

            this.viewModel = viewModel;

            PageProperties.SetPageFlags(this, PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent);

            _pendingLoadInTrimMode = openInTrimMode;

            global::Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(),
                    false);

            // Queried once and reused for both the marker margins and the iOS controls offset
            // below.
            var isNotchedDevice = ServiceLocator.Current.GetInstance<IDevice>().IsNotchedDevice;

            // Platforms not listed keep the margin set by the XAML; notched iOS devices get larger
            // top and bottom insets (98/189 instead of 74/165).
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    MediaMarkers.Margin = new Thickness(0, 74, 0, 160);
                    break;
                case Device.iOS:
                    MediaMarkers.Margin = isNotchedDevice ? new Thickness(0, 98, 0, 189) : new Thickness(0, 74, 0, 165);
                    break;
                case Device.UWP:
                    MediaMarkers.Margin = new Thickness(0, 74, 0, 110);
                    break;
            }

            var playerConfiguration = PlayerConfiguration.Create();

            // A nested player (pushed from another player through NavigateToReference) keeps the
            // projection when it is destroyed, so the player underneath is not reset.
            if (isNestedPlayer)
            {
                playerConfiguration = playerConfiguration.SetResetProjectionWhenDestroyed(false);
            }

            // Android offsets controls by 40 and iOS by 55 or 45 depending on the notch; UWP and
            // other platforms keep the default offset.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    playerConfiguration = playerConfiguration.SetControlsOffset(40);
                    break;
                case Device.iOS:
                    playerConfiguration = playerConfiguration.SetControlsOffset(isNotchedDevice ? 55 : 45).SetSafeAreaInsets(21, 11);
                    break;
            }

            Player.Configuration = playerConfiguration;

            // The view model's PauseOnCue flag decides whether the player pauses or keeps playing
            // when it reaches a cue.
            Player.CueAction = viewModel.PauseOnCue ? PlayerCueAction.PauseOnCue : PlayerCueAction.PlayOnCue;

            BindingContext = viewModel;

            // The share menu: the item's link and file, as the item offers them.
            ToolbarItems.Add(new ToolbarItem(AppResources.action_share, Bradano.RenreRix.Forms.Markup.ResourcePathExtension.ToPlatformPath("appbar_share.png", false), showShareMenu));

            // The can-execute stream is a single false, so this command never reports that it can
            // execute.
            CancelTrimCommand = ReactiveCommand.Create(() => { }, Observable.Return(false));

            // Only runs when a start offset is set, at least one marker is unfocused and at least
            // one marker is focused. First() below takes the first focused marker.
            if (viewModel.StartOffset > TimeSpan.Zero && viewModel.MarkersViewModel.ChildViewModels
                .Any(x => x.IsUnfocused) && viewModel.MarkersViewModel.ChildViewModels.Any(x => !x.IsUnfocused))
            {
                var firstMarker = viewModel.MarkersViewModel.ChildViewModels.First(x => !x.IsUnfocused);

                // The toast awaits first, so the jump to the marker happens only after
                // ShowToastWithTimeoutAsync finishes.
                Observable.Return(firstMarker.Label)
                    .SelectMany(label => ShowToastWithTimeoutAsync(label).ToObservable())
                    .Subscribe(_ =>
                    {
                        // Need to subscribe twice when in scan mode 
                        firstMarker.GoToMarker.Execute().Subscribe();
                        firstMarker.GoToMarker.Execute().Subscribe();
                    })
                    .DisposeWith(_disposables);
            }

            // When back is pressed, confirm whether to apply trimming. If accepted we
            // return the new IMediaSource back to the publication.
            viewModel.PlayerActions
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(async x =>
                {
                    // SelectMany starts a task for each action without waiting for earlier ones,
                    // so two actions that arrive close together can run at the same time.
                    await OnPlayerActionAsync(x, viewModel);

                    return Unit.Default;
                })
                .Subscribe()
                .DisposeWith(_disposables);


            viewModel.SeekRequests
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async requestedSeek =>
                {
                    // The handler waits until the player reports ready, so a seek that arrives
                    // while media is still loading is applied once the player can take it.
                    await Player.WaitForReadyAsync();
                    Player.Seek(requestedSeek);
                })
                .DisposeWith(_disposables);

            // Null and empty messages are dropped before they reach the main thread, so they never
            // show an empty toast.
            viewModel.ToastRequests.Where(x => !string.IsNullOrEmpty(x))
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(message => ShowToastWithTimeoutAsync(message).ToObservable())
                .Subscribe()
                .DisposeWith(_disposables);

            // Each request pushes a fresh PlaylistSelectorPage popup bound to the view model that
            // came with the request.
            viewModel.SelectPlaylistRequested
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(playlistSelectorViewModel => PopupNavigation.Instance
                    .PushAsync(new PlaylistSelectorPage
                    {
                        BindingContext = playlistSelectorViewModel
                    }).ToObservable())
                .Subscribe()
                .DisposeWith(_disposables);

            // For UWP, subscribe to the first size changed, and after it stabilizes (1 second), scroll to the first marker
            if (Device.RuntimePlatform == Device.UWP)
            {
                // The event is adapted to an observable of PropertyChangedEventArgs, and its
                // handler is detached when the subscription is disposed.
                Observable.FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(h => (s, e) => h(e),
                        h => Player.PropertyChanged += h,
                        h => Player.PropertyChanged -= h)
                    .Where(x => x.PropertyName == Bradano.Meps.XPlat.Media.Forms.Player.IsFullscreenProperty.PropertyName)
                    .Take(1)
                    .Delay(TimeSpan.FromSeconds(1))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ =>
                    {
                        // First() throws if there are no markers when the delay ends.
                        MediaMarkersList.ScrollTo(viewModel.MarkersViewModel.ChildViewModels.First());
                    })
                    .DisposeWith(_disposables);
            }

            // Whenever a navigate is requested, cancel and wait on playback, then navigate away
            viewModel.NavigateToReference.ObserveOn(RxApp.MainThreadScheduler)
                .Select(async playerViewModel =>
                {
                    // Playback is stopped before the push, so the new nested player does not start
                    // while this one is still playing.
                    await StopPlaybackAsync();

                    await Navigation.PushPlayerAsync(playerViewModel, isNestedPlayer: true);
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Same stop-then-navigate order as above, opening an image viewer bound to the emitted
            // view model.
            viewModel.NavigateToImage.ObserveOn(RxApp.MainThreadScheduler)
                .Select(async playerViewModel =>
                {
                    await StopPlaybackAsync();

                    await Navigation.PushAsync(new ImageViewerPage { BindingContext = playerViewModel });
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Same stop-then-navigate order, opening the publication's table of contents.
            viewModel.NavigateToPublication.ObserveOn(RxApp.MainThreadScheduler)
                .Select(async playerViewModel =>
                {
                    await StopPlaybackAsync();

                    await Navigation.PushAsync(new PublicationTocPage(playerViewModel));
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Show the title during playback
            viewModel.WhenAnyValue(x => x.MarkersViewModel)
                .Where(markersVm => markersVm != null)
                .Take(1)
                .SelectMany(markersVm => markersVm.CollectionChangedEvents)
                .Where(ev => ev.Action == NotifyCollectionChangedAction.Add)
                .Select(ev => ev.NewItems[0] as IMediaMarkerViewModel)
                .Where(addedReference => addedReference != null)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(async marker =>
                {
                    // After an Add event, only its first new item is checked. If that item is a
                    // focused marker five seconds later, the controls are shown. Take(1) fixes
                    // this to the first non-null MarkersViewModel, so a later replacement is not
                    // observed.
                    await Task.Delay(TimeSpan.FromMilliseconds(5000));

                    if (!marker.IsUnfocused)
                    {
                        await OnControlsVisibilityChangedAsync(true, viewModel);
                    }
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Replay(1) keeps the last state and Connect subscribes now, so states raised before
            // any consumer subscribes are not lost.
            var currentSourceState = Player.SourceStateChanged
                .Replay(1);
            currentSourceState.Connect();

            _currentSourceState = currentSourceState;

            // Show a new notice whenever a new resolution is selected
            Player.SourceResolutionChanged
                .Where(x => x != null)
                .OfType<VideoSource>()
                .Subscribe(videoSource => { _ = ShowToastWithTimeoutAsync(videoSource.Label); })
                .DisposeWith(_disposables);

            Player.SourceStateChanged
                .Where(state => state == SourceState.Loaded)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(async _ => { })
                .Subscribe()
                .DisposeWith(_disposables);

            // Every transition into Playing swaps the play button for the pause button.
            Player.PlaybackStateChanged
                .Where(state => state == PlaybackState.Playing)
                .Subscribe(_ => ShowPauseButton())
                .DisposeWith(_disposables);

            // At the end of the media the view model's end action follows (a playlist's next item).
            Player.PlaybackStateChanged
                .Where(state => state == PlaybackState.Completed)
                .SelectMany(_ => viewModel.EndCurrentMedia.Execute())
                .Subscribe()
                .DisposeWith(_disposables);

            // Each rate change the player reports is passed straight to the view model.
            Player.PlaybackRateChanged
                .Subscribe(rate => { viewModel.OnPlaybackRateChanged(rate); })
                .DisposeWith(_disposables);

            // Update position on the view to support clamping 
            Observable.Concat(
                viewModel.StartOffset > TimeSpan.Zero
                    ? Player.PositionChanged.Where(ts => ts.TotalMilliseconds > viewModel.StartOffset.TotalMilliseconds)
                        .Take(1)
                    : Player.PositionChanged.Where(ts => ts.TotalMilliseconds > 200).Take(1),
                Player.PositionChanged
            ).Subscribe(ts => { viewModel.OnPositionChanged(ts); })
                .DisposeWith(_disposables);

            // OnPlayerEvent hands each player event on through PlayerEventLookup.
            Player.PlayerEvents
                .Subscribe(ev => OnPlayerEvent(ev, viewModel))
                .DisposeWith(_disposables);

            Player.ControlsVisibleChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(async visible =>
                {
                    // Both branches forward the flag unchanged.
                    if (visible)
                    {
                        await OnControlsVisibilityChangedAsync(true, viewModel);
                    }
                    else
                    {
                        await OnControlsVisibilityChangedAsync(false, viewModel);
                    }
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // _pendingLoadInTrimMode is read when each event arrives, not when the subscription is
            // made.
            Trimmer.SourceStateChanged
                .Where(state => state == SourceState.Loaded && _pendingLoadInTrimMode)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => TrimmerViewModel = viewModel.ShowTrim())
                .DisposeWith(_disposables);

            // Focusing the marker list stops the player's timers, so controls do not time out
            // while the user works the list.
            MediaMarkersList.Focused
                .Subscribe(_ => { Player.StopAllTimers(); })
                .DisposeWith(_disposables);

            // Handle auto-scroll on scan events
            MediaMarkersList.Scrolled
                .Buffer(TimeSpan.FromMilliseconds(500))
                .Where(events => events.Count > 2)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // FirstOrDefault picks the first focusable marker starting after the current
                    // position. If none remains past the playhead, nothing is focused.
                    var nextAudibleMarker = viewModel.MarkersViewModel.ChildViewModels
                        .FirstOrDefault(x =>
                            !x.IsUnfocused && x.Start > TimeSpan.FromMilliseconds(Player.Position));

                    if (nextAudibleMarker != null)
                    {
                        nextAudibleMarker.Selected = true;
                    }
                })
                .DisposeWith(_disposables);

            // Trim mode is shown at once here; the trimmer's Loaded handler above may call
            // ShowTrim again later.
            if (openInTrimMode)
            {
                TrimmerViewModel = viewModel.ShowTrim();
            }

            // Subscribe to tab changed events
            ServiceLocator.Current.GetInstance<IEventAggregator>()
                .GetEvent<TabbedNavigationEvent<Xamarin.Forms.NavigationPage>>()
                .Subscribe(ev =>
                {
                    _ = StopPlaybackAsync();
                })
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Only this page sets the trimmer view model: once at construction in trim mode, and again
        /// when the trimmer loads while trim mode is pending.
        /// </summary>
        public ITrimmerViewModel TrimmerViewModel
        {
            get => (ITrimmerViewModel) GetValue(TrimmerViewModelProperty);
            private set => SetValue(TrimmerViewModelProperty, value);
        }

        public bool IsInTrimMode
        {
            get => (bool) GetValue(IsInTrimModeProperty);
            private set => SetValue(IsInTrimModeProperty, value);
        }

        public bool AllowControls
        {
            get => (bool) GetValue(AllowControlsProperty);
            private set => SetValue(AllowControlsProperty, value);
        }

        public ICommand CancelTrimCommand
        {
            get => (ICommand) GetValue(CancelTrimCommandProperty);
            private set => SetValue(CancelTrimCommandProperty, value);
        }

        /// <summary>
        /// Builds a new dialog with the discard-changes texts on every read.
        /// </summary>
        private ConfirmDialog ConfirmDiscardTrimDialog
        {
            get => ConfirmDialog.Create()
                .SetTitle(AppResources.message_discard_changes_title)
                .SetMessage(AppResources.message_discard_changes)
                .SetAcceptButton(AppResources.action_discard)
                .SetCancelButton(AppResources.action_keep_editing);
        }

        /// <summary>
        /// Ends the subscriptions collected in _disposables; the Replay connection made in the
        /// constructor was not added to them.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Gives the player focus each time the page appears, including after returning from a
            // page pushed above it.
            Player.Focus();
        }

        protected override bool OnBackButtonPressed()
        {
            // Reapplies the same overlaid, transparent bar flags that the constructor set before
            // the default back handling runs.
            PageProperties.SetPageFlags(this, PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent);

            return base.OnBackButtonPressed();
        }
    }
}
