using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.Core.Primitives;

namespace Bradano.RenreRix.App.ViewModels.Player
{
  /// <summary>
  /// Builds player view models.
  /// </summary>
  public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
  {
    /// <summary>
    /// Represents the core data of a player item view model.
    /// </summary>
    private sealed class PlayerItemViewModelImpl : CollectionViewModelBase<IMediaMarkerViewModel>, IPlayerItemViewModel
    {
      private readonly Func<IEnumerable<IMediaMarkerViewModel>> _getMediaMarkers;
      private readonly Func<Task<PlayerMediaSource>> _loadSource;

      /// <summary>
      /// Initializes a new instance of the <see cref="PlayerItemViewModelImpl"/> class.
      /// </summary>
      /// <param name="title">The title.</param>
      /// <param name="loadSource">A function that loads the source.</param>
      /// <param name="duration">The duration.</param>
      /// <param name="getMediaMarkers">A function that gets the media markers.</param>
      /// <param name="createShareLinkViewModel">A function that creates a share link view-model.</param>
      /// <param name="createShareFileViewModel">A function that creates a share file view-model.</param>
      internal PlayerItemViewModelImpl(
        string title,
        Func<Task<PlayerMediaSource>> loadSource,
        TimeSpan duration,
        Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
        Func<IShareLinkViewModel> createShareLinkViewModel = null,
        Func<IShareFileViewModel> createShareFileViewModel = null)
      {
        _loadSource = loadSource;
        _getMediaMarkers = getMediaMarkers;
        Title = title;
        Duration = duration;
        // This constructor loads the source lazily and has no resolution list, so it starts with
        // an empty dictionary and never null.
        SourceResolutions = new Dictionary<int, PlayerMediaSource>();
        ShowShareCurrentPositionPrompt = Observable.Never<IShareCurrentPositionPromptViewModel>();

        // Set up the share link and share file commands; without a factory the command is disabled.
        var shareLink = new Subject<IShareLinkViewModel>();
        ShareLinkRequested = shareLink.AsObservable();
        // The fallback command has an always-false canExecute, so a view bound to it shows sharing
        // as unavailable.
        ShareLink = createShareLinkViewModel != null
          ? ReactiveCommand.Create(() => shareLink.OnNext(createShareLinkViewModel()))
          : ReactiveCommand.Create(() => Unit.Default, Observable.Return(false));

        var shareFile = new Subject<IShareFileViewModel>();
        ShareFileRequested = shareFile.AsObservable();
        ShareFile = createShareFileViewModel != null
          ? ReactiveCommand.Create(() => shareFile.OnNext(createShareFileViewModel()))
          : ReactiveCommand.Create(() => Unit.Default, Observable.Return(false));
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PlayerItemViewModelImpl"/> class.
      /// </summary>
      /// <param name="title">The title.</param>
      /// <param name="sharePositionPromptItemTitle">
      /// The item title to display in the share position prompt dialog.
      /// </param>
      /// <param name="duration">The duration.</param>
      /// <param name="source">The media source.</param>
      /// <param name="resolutions">The media resolutions.</param>
      /// <param name="getMediaMarkers">A function that gets the media markers.</param>
      /// <param name="sharePositionPromptThumbnail">
      /// An observable that publishes the base-64 encoded thumbnail to show in the share
      /// current position dialog.
      /// </param>
      /// <param name="createShareLinkViewModel">A function that creates a share link view-model.</param>
      /// <param name="createShareFileViewModel">A function that creates a share file view-model.</param>
      internal PlayerItemViewModelImpl(
        string title,
        string sharePositionPromptItemTitle,
        TimeSpan duration,
        PlayerMediaSource source,
        IReadOnlyDictionary<int, PlayerMediaSource> resolutions,
        Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
        IObservable<string> sharePositionPromptThumbnail,
        Func<IShareLinkViewModel> createShareLinkViewModel = null,
        Func<IShareFileViewModel> createShareFileViewModel = null)
      {
        // There is no load function here, so LoadChildrenAsync keeps the source passed in.
        _getMediaMarkers = getMediaMarkers;
        Title = title;
        Source = source;
        Duration = duration;
        SourceResolutions = resolutions;

        // Set up the "share position prompt" subject. This subject allows the user to decide whether to
        // share the current position, or just the video URL, depending on whether the current marker
        // is selected.
        var showSharePositionPrompt = new Subject<IShareCurrentPositionPromptViewModel>();
        ShowShareCurrentPositionPrompt = showSharePositionPrompt.AsObservable();

        // Set up the share link and share file commands; without a factory the command is disabled.
        var shareLink = new Subject<IShareLinkViewModel>();
        ShareLinkRequested = shareLink.AsObservable();
        ShareLink = createShareLinkViewModel != null
          ? ReactiveCommand.Create(() =>
          {
            // The selected marker is read when the command runs, not when it is built, so the
            // prompt follows the current selection.
            var marker = SelectedChild;
            if (marker != null)
            {
              // If a marker is selected, prompt whether to share the current position or just the link.
              var request = new SharePositionDialogRequest(sharePositionPromptItemTitle, sharePositionPromptThumbnail);
              // The marker's own ShareLink turns the request into a prompt view model, and that
              // goes to ShowShareCurrentPositionPrompt, not to ShareLinkRequested.
              marker.ShareLink.Execute(request).Subscribe(showSharePositionPrompt.OnNext);
            }
            else
            {
              shareLink.OnNext(createShareLinkViewModel());
            }
          })
          : ReactiveCommand.Create(() => Unit.Default, Observable.Return(false));

        var shareFile = new Subject<IShareFileViewModel>();
        ShareFileRequested = shareFile.AsObservable();
        ShareFile = createShareFileViewModel != null
          ? ReactiveCommand.Create(() => shareFile.OnNext(createShareFileViewModel()))
          : ReactiveCommand.Create(() => Unit.Default, Observable.Return(false));

        // These flags are recomputed both when the position moves and when the child collection is
        // replaced, because either change can alter which markers lie before or after.
        var currentMarkerStateChanges = Observable.Merge(
          this.ObservableForProperty(vm => vm.CurrentPosition).Select(change => change.Value),
          this.ObservableForProperty(vm => vm.ChildViewModels).Select(_ => CurrentPosition));

        currentMarkerStateChanges.Subscribe(position =>
        {
          // A step back is possible only when some marker before the position has no
          // ReferenceType, which means inserted references never count as targets; at position 0
          // it is always false.
          CanSelectPrevious = position > 0 && ChildViewModels
            .Take(position)
            .Any(marker => marker.ReferenceType == null);

          // The upper bound uses Count - 1, so at the last marker, or in an empty collection,
          // CanSelectNext is false.
          CanSelectNext = position < ChildViewModels.Count - 1 && ChildViewModels
            .Skip(position + 1)
            .Any(marker => marker.ReferenceType == null);
        });
      }

      public string Title { get; }

      public PlayerMediaSource Source { get; private set; }

      public IReadOnlyDictionary<int, PlayerMediaSource> SourceResolutions { get; private set; }

      public TimeSpan Duration { get; }

      public IObservable<IShareLinkViewModel> ShareLinkRequested { get; }

      public IObservable<IShareFileViewModel> ShareFileRequested { get; }

      public IObservable<IShareCurrentPositionPromptViewModel> ShowShareCurrentPositionPrompt { get; }

      public ReactiveCommand<Unit, Unit> ShareLink { get; }

      public ReactiveCommand<Unit, Unit> ShareFile { get; }

      protected override async Task<IEnumerable<IMediaMarkerViewModel>> LoadChildrenAsync()
      {
        if (_loadSource != null)
        {
          // The loaded source replaces any earlier one before the markers are read, so markers see
          // the media this item will play.
          Source = await _loadSource();
        }

        // Get the markers in sorted order. The sources figure out how to get them.
        var markers = _getMediaMarkers()?.OrderBy(marker => marker.Start).ToList();
        if (markers == null)
        {
          return Enumerable.Empty<IMediaMarkerViewModel>();
        }

        // Each marker's References stream can publish several lists; every list is copied with
        // ToList and wired up on its own, so a marker whose References emits twice gets two sets
        // of show and hide handlers.
        markers
          .ToObservable()
          .SelectMany(marker => marker.References.Select(references => (marker, references: references.ToList())))
          .ObserveOn(RxApp.MainThreadScheduler)
          .Subscribe(markerRefs =>
          {
            var marker = markerRefs.marker;
            // The index is taken once from the sorted list, not from ChildViewModels, so it stays
            // the marker's position only while no earlier marker has its references inserted.
            var index = markers.IndexOf(marker);
            marker.ReferencesShowing

              // Only care about updates where the showing value is false
              .Where(showing => showing == false)
              .ObserveOn(RxApp.MainThreadScheduler)

              // Remove the embedded view-models when the references are no longer showing
              .Subscribe(_ =>
              {
                foreach (var embeddedMarker in markerRefs.references)
                {
                  // Remove only takes out the references held for this marker; when a reference is
                  // not in the collection, it is left as it is.
                  ChildViewModels.Remove(embeddedMarker);
                }
              })
              .DisposeWith(Disposables);

            marker.ReferencesShowing

              // Only care about updates where the showing value is true
              .Where(showing => showing)

              // Close any open references
              .Do(_ =>
              {
                // This runs before ObserveOn, on whichever thread ReferencesShowing publishes, so
                // all other markers with references are asked to hide before this marker's
                // references go in.
                var otherShowingReferences = ChildViewModels
                  .Where(vm => vm != marker && vm.HasReferences)
                  .ToList();

                foreach (var embeddedMarker in otherShowingReferences)
                {
                  embeddedMarker.SetReferencesShowing(false);
                }
              })

              // Insert the embedded view-models after the marker when the references are showing
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(_ =>
              {
                // Pre-increment puts the first reference right after the marker; for a marker at
                // index 3 with two references, they land at 4 and 5.
                var i = index;
                foreach (var embeddedMarker in markerRefs.references)
                {
                  ChildViewModels.Insert(++i, embeddedMarker);
                }
              })
              .DisposeWith(Disposables);
          })
          .DisposeWith(Disposables);

        return markers;
      }
    }

    /// <summary>
    /// Represents the base class for player view-models.
    /// </summary>
    private abstract partial class PlayerViewModelBase : ReactiveObject, IPlayerViewModel, IEnableLogger
    {
      /// <summary>
      /// Settings key under which the playback rate is kept, so a rename loses the stored value.
      /// </summary>
      private const string CurrentPlaybackRateSettingsKey = "current_video_playback_rate";

      private readonly Subject<IPlaylistSelectorViewModel> _selectPlaylist;
      private readonly Subject<IPlayerViewModel> _navigateToVideo;
      private readonly Subject<IImageViewerViewModel> _navigateToImage;
      private readonly Subject<IPublicationTocViewModel> _navigateToPublication;
      private readonly ReplaySubject<PlayerAction> _playerActions;
      private readonly Subject<TimeSpan> _seekRequests;
      private readonly Subject<string> _toastRequests;
      private readonly ThreadSafeBoolean _blockPositionUpdates;
      private readonly Plugin.Settings.Abstractions.ISettings _appSettings;

      private bool _isInSelectionMode;
      private IPlayerItemViewModel _currentItem;

      protected PlayerViewModelBase(Plugin.Settings.Abstractions.ISettings appSettings)
      {
        _appSettings = appSettings;
        Disposables = new CompositeDisposable();
        _selectPlaylist = new Subject<IPlaylistSelectorViewModel>();
        _navigateToVideo = new Subject<IPlayerViewModel>();
        _navigateToImage = new Subject<IImageViewerViewModel>();
        _navigateToPublication = new Subject<IPublicationTocViewModel>();
        // A replay subject hands earlier actions, such as EnterSelectionMode, to a view that
        // subscribes after they were raised.
        _playerActions = new ReplaySubject<PlayerAction>();
        _seekRequests = new Subject<TimeSpan>();
        _toastRequests = new Subject<string>();
        _blockPositionUpdates = new ThreadSafeBoolean(false);

        NavigateToReference = _navigateToVideo.AsObservable();
        NavigateToImage = _navigateToImage.AsObservable();
        NavigateToPublication = _navigateToPublication.AsObservable();
        SelectPlaylistRequested = _selectPlaylist.AsObservable();
        PlayerActions = _playerActions.AsObservable();
        SeekRequests = _seekRequests.AsObservable();
        ToastRequests = _toastRequests.AsObservable();

        SelectionAcceptCommand = ReactiveCommand.CreateFromTask(ShowAddToPlaylistDialogAsync);
        SelectionCancelCommand = ReactiveCommand.Create(ExitSelectionMode);
        EndCurrentMedia = ReactiveCommand.Create(OnEndCurrentMedia);

        CueTimes = Enumerable.Empty<TimeSpan>();
        // Normal speed until a rate has been saved.
        PlaybackRate = appSettings.GetValueOrDefault(CurrentPlaybackRateSettingsKey, 1.0);

        // Each item that becomes current gets its markers' seek and image requests wired to this
        // player.
        var currentItemDisposables = new CompositeDisposable().DisposeWith(Disposables);
        var referenceMarkerNavDisposables = new CompositeDisposable().DisposeWith(Disposables);
        this.ObservableForProperty(vm => vm.CurrentItem)
          .Select(change => change.Value)
          .Where(item => item != null)
          .Subscribe(CreateCurrentItemSetter(currentItemDisposables, referenceMarkerNavDisposables))
          .DisposeWith(Disposables);
      }

      /// <summary>
      /// Creates the playlist selector view-model.
      /// </summary>
      /// <returns>The playlist selector view-model.</returns>
      protected abstract Task<IPlaylistSelectorViewModel> CreatePlaylistSelectorViewModelAsync();

      protected abstract void OnEndCurrentMedia();

      public IObservable<IPlayerViewModel> NavigateToReference { get; }

      public IObservable<IImageViewerViewModel> NavigateToImage { get; }

      public IObservable<IPublicationTocViewModel> NavigateToPublication { get; }

      public IObservable<IPlaylistSelectorViewModel> SelectPlaylistRequested { get; }

      /// <summary>
      /// The markers view is the current item itself, because the item is the collection of its
      /// markers.
      /// </summary>
      public ICollectionViewModel<IMediaMarkerViewModel> MarkersViewModel => _currentItem;

      [Reactive] public string Title { get; internal set; }

      [Reactive] public PlayerMediaSource Source { get; set; }

      public IEnumerable<PlayerMediaSource> SourceResolutions { get; internal set; }

      public TimeSpan StartTime { get; internal set; }
    }
  }
}
