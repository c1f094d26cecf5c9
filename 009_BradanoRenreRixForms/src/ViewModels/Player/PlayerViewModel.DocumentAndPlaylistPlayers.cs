/*
 * Drives two kinds of media player. A single-document player wraps one item and exits when
 * playback ends. A playlist player walks a copied list of playlist items. Assigning
 * CurrentPlaylistItem waits for that item's first non-null player item and puts it in CurrentItem.
 * A reactive pipeline on CurrentItem then loads the item, passes remote sources through a
 * streaming gatekeeper, and sets up play or trim mode. SelectNext and SelectPrevious move one
 * index in the list and reassign CurrentPlaylistItem, which restarts that chain; player events,
 * end-of-playback actions and the trimmer feed into them.
 */
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Forms.Services.Gatekeeper;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
  public static partial class PlayerViewModel
  {
    private sealed class SingleDocumentPlayerViewModel : PlayerViewModel.PlayerViewModelBase
    {
      private readonly Func<Task<IPlaylistSelectorViewModel>> _createPlaylistSelector;

      internal SingleDocumentPlayerViewModel(IPlayerItemViewModel playerItem, Func<Task<IPlaylistSelectorViewModel>> createPlaylistSelector, IEventAggregator eventAggregator, ISettings appSettings) : base(eventAggregator, appSettings)
      {
        _createPlaylistSelector = createPlaylistSelector;
        CurrentItem = playerItem;
      }

      public override void OnPlayerEvent(PlayerEvent ev)
      {
        // When GetDidRestartAfterThreeSeconds reports true, the exit is dropped here and the base
        // class never sees it.
        if (ev == PlayerEvent.EXIT && GetDidRestartAfterThreeSeconds()) return;
        base.OnPlayerEvent(ev);
      }
      public override void OnPlaybackStateChanged(PlaybackState state)
      {
        // Exit is requested before the base class is told about END.
        if (state == PlaybackState.END) Execute(PlayerAction.Exit);
        base.OnPlaybackStateChanged(state);
      }
      protected override Task<IPlaylistSelectorViewModel> CreatePlaylistSelectorViewModelAsync() => _createPlaylistSelector();

    }

    private sealed partial class PlaylistPlayerViewModel : PlayerViewModel.PlayerViewModelBase, IGatekeeperClient
    {
      private readonly IList<IPlaylistPlayerItemViewModel> _playlistItems;
      /// <summary>
      /// _playerItems keeps the list as passed in, while navigation uses indexes into the
      /// _playlistItems copy.
      /// </summary>
      private readonly IReadOnlyList<IPlaylistPlayerItemViewModel> _playerItems;
      /// <summary>
      /// In Trim mode the initial setup goes to trim mode, and in PlayAll or Shuffle every item's
      /// end action becomes PlayNext.
      /// </summary>
      private readonly PlayMode _playMode;
      private readonly IPlaylistSelectorViewModelGenerator _selectorGenerator;
      private readonly IPlaylistPreferences _preferences;
      /// <summary>
      /// Stays null until the current playlist item first yields a non-null selectable item; the
      /// playlist selector needs it.
      /// </summary>
      private ISelectablePlayerItem _currentSelectablePlayerItem;
      private IPlaylistPlayerItemViewModel _currentPlaylistItem;

      internal PlaylistPlayerViewModel(
          IReadOnlyList<IPlaylistPlayerItemViewModel> playerItems,
          PlayMode playMode,
          IPlaylistSelectorViewModelGenerator selectorGenerator,
          IEventAggregator eventAggregator,
          ISettings appSettings,
          IPlaylistPreferences preferences,
          IConnectivity connectivity) : base(eventAggregator, appSettings)
      {
        _playMode = playMode;
        _playerItems = playerItems;
        _selectorGenerator = selectorGenerator;
        _preferences = preferences;
        _playlistItems = _playerItems.ToList();

        // Reads CurrentPlaylistItem when called, not when defined, so it always uses the item that
        // is current when the pipeline reaches it.
        Task InitializeForModeAsync()
        {
          if (playMode == PlayMode.Trim)
          {
            InitializeForTrimMode(true);
            return Task.CompletedTask;
          }

          return InitializeForPlayModeAsync(true, CurrentPlaylistItem.PlaylistItem);
        }

        this.WhenAnyValue(vm => vm.CurrentItem)
          .Where(item => item != null)
          .Select(async playerItem =>
          {
            // The item is loaded before its Source is inspected, and trimming is offered only for
            // video sources.
            await playerItem.TryLoadingAsync();
            AllowTrimMode = playerItem.Source is VideoSource;
            return playerItem;
          })
          .Concat()
          .Select(async playerItem =>
          {
            // Remote sources start only if the streaming gatekeeper runs the callback; local
            // sources are initialized directly.
            if (playerItem.Source.IsRemote)
            {
              bool? streamingStarted = null;

              // The callback sets up the current mode only when the gatekeeper produces a result.
              await SettingsOptionConditionalExecutor.FromStreamingGatekeeper(this.GatekeeperAsync(), CurrentPlaylistItem, connectivity, eventAggregator)
                .GetResultOrDefaultAsync(async () =>
                {
                  streamingStarted = true;
                  await InitializeForModeAsync();
                  return Unit.Default;
                });

              // streamingStarted stays null when the gatekeeper gives no result, and is set only
              // to true inside the callback, so any value other than true skips ahead.
              if (streamingStarted != true && CanSelectNext) SelectNext();
            }
            else
            {
              await InitializeForModeAsync();
            }
          })
          .Subscribe()
          .DisposeWith(Disposables);

        // First() throws on an empty list, so the player requires at least one playlist item; this
        // assignment starts loading the first item.
        CurrentPlaylistItem = _playlistItems.First();
      }
      private IPlaylistPlayerItemViewModel CurrentPlaylistItem
      {
        get => _currentPlaylistItem;
        set
        {
          // Each assignment opens a new one-shot subscription on the item's PlayerItem stream.
          _currentPlaylistItem = value;
          // Only the first non-null value from the item's stream is taken, so CurrentItem stays
          // the same until a non-null item arrives.
          _currentPlaylistItem.PlayerItem.Where(selectableItem => selectableItem != null).Take(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(selectableItem =>
            {
              // The selectable item is stored before CurrentItem changes, so code reacting to
              // CurrentItem sees the matching selectable item.
              _currentSelectablePlayerItem = selectableItem;
              CurrentItem = selectableItem.PlayerItem;
            });
        }
      }
      /// <summary>
      /// With three items, index 2 gives 2 &lt; 2, so this is false; an item that is not found has
      /// index -1, which allows next but not previous.
      /// </summary>
      private bool CanSelectNext => _playlistItems.IndexOf(CurrentPlaylistItem) < _playlistItems.Count - 1;
      private bool CanSelectPrevious => _playlistItems.IndexOf(CurrentPlaylistItem) > 0;

      public override ITrimmerViewModel ShowTrim()
      {
        Execute(PlayerAction.Pause);

        var playlistItem = CurrentPlaylistItem.PlaylistItem;

        // The source is reloaded when none is loaded or the item is already trimmed; otherwise
        // only titles and flags are refreshed.
        InitializeForTrimMode(Source == null || playlistItem.IsTrimmed);
        
        // The trim end is measured from the clip start. For example, BaseDuration 60s with
        // EndTrimOffset 10s gives TrimEndTime 50s. The callback reloads trim mode.
        var trimmer = new VideoTrimmerViewModel(() => InitializeForTrimMode(true), playlistItem)
        {
          MediaSource = Source.Path,
          StartTime = StartTime,
          EndTime = EndTime,
          TrimStartTime = playlistItem.StartTrimOffset,
          TrimEndTime = playlistItem.BaseDuration - playlistItem.EndTrimOffset
        };

        var trimmerDisposables = new CompositeDisposable();
        // A trim is applied only while start stays before end, so moves that would cross the
        // handles are ignored. The current playlist item is read at each change.
        trimmer.WhenAnyValue(t => t.TrimStartTime)
          .Where(start => start < trimmer.TrimEndTime)
          .Subscribe(start => CurrentPlaylistItem.PlaylistItem.SetTrim(start, trimmer.TrimEndTime)).DisposeWith(trimmerDisposables);

        trimmer.WhenAnyValue(t => t.TrimEndTime)
          .Where(end => end > trimmer.TrimStartTime)
          .Subscribe(end => CurrentPlaylistItem.PlaylistItem.SetTrim(trimmer.TrimStartTime, end)).DisposeWith(trimmerDisposables);

        // On the first exit, the trim subscriptions are dropped, the source is applied again, and
        // the trim state is set before the item is saved.
        trimmer.TrimModeExited.Take(1).Select(async _ =>
        {
          trimmerDisposables.Dispose();
          Trimmer = null;
          SetSource(Source);
          await playlistItem.SetTrimStateAsync();
          await playlistItem.SaveStateAsync(false);
        }).Subscribe();

        return trimmer;
      }

      public override void OnPlayerEvent(PlayerEvent ev)
      {
        switch (ev)
        {
          case PlayerEvent.EXIT:
            if (GetDidRestartAfterThreeSeconds()) return;

            // The current item has no earlier position of its own, but the playlist does, so the
            // previous playlist item is chosen. A toast shows its first child label, or its title
            // if it has none, once it arrives. The base class is skipped.
            if (CurrentItem.CanSelectPrevious == false && CanSelectPrevious)
            {
              SelectPrevious()
                .PlayerItem
                .Take(1)
                .Select(item => item?.PlayerItem)
                .Where(vm => vm != null)
                .Subscribe(previousVideo => DisplayToast(previousVideo.ChildViewModels.Any() 
                      ? previousVideo.ChildViewModels.First().Label 
                      : previousVideo.Title)
                );
              return;
            }
                            
            break;
          case PlayerEvent.VIDEO_END:
            // Mirrors the EXIT case: when the item cannot advance internally, the next playlist
            // item is chosen and named in a toast.
            if (CurrentItem.CanSelectNext == false && CanSelectNext)
            {
              SelectNext()
                .PlayerItem
                .Take(1)
                .Select(item => item?.PlayerItem)
                .Where(vm => vm != null)
                .Subscribe(nextVideo => DisplayToast(nextVideo.ChildViewModels.Any() 
                      ? nextVideo.ChildViewModels.First().Label 
                      : nextVideo.Title)
                );
              return;
            }
            break;
          case PlayerEvent.REMOTE_PREVIOUS:
            // Remote previous and next move through the playlist and still pass the event on to
            // the base class.
            if (CanSelectPrevious)
            {
              SelectPrevious();
              DisplayToast(CurrentItem.Title);
            }
              
            break;
          case PlayerEvent.REMOTE_NEXT:
            if (CanSelectNext)
            {
              SelectNext();
              DisplayToast(CurrentItem.Title);
            }
              
            break;
        }

        base.OnPlayerEvent(ev);
      }
      public override void OnPlaybackStateChanged(PlaybackState state)
      {
        if (state == PlaybackState.END)
        {
          var endAction = CurrentPlaylistItem.PlaylistItem.EndAction;

          // For example, an item set to ExitPlayer still advances in Shuffle, and it exits only on
          // the last item.
          if (_playMode == PlayMode.PlayAll || _playMode == PlayMode.Shuffle) endAction = EndAction.PlayNext;

          // The three handled end actions return without notifying the base class. Any other value
          // falls through to it.
          switch (endAction)
          {
            case EndAction.PlayNext:
              if (CanSelectNext) SelectNext();
              else Execute(PlayerAction.Exit);
              return;
            case EndAction.ExitPlayer:
              Execute(PlayerAction.Exit);
              return;
            case EndAction.Stop:
              IsPlaying = false;
              return;
          }
        }

        base.OnPlaybackStateChanged(state);
      }
      protected override async Task<IPlaylistSelectorViewModel> CreatePlaylistSelectorViewModelAsync()
      {
        var selectableItem = _currentSelectablePlayerItem;
        // With no selectable item loaded yet, no selector is created and null is returned.
        if (selectableItem == null) return null;

        var playlistSelector = await _selectorGenerator.CreateAsync(selectableItem.AddToPlaylist);
        // After the first selection finishes, any markers still selected on the current item are
        // cleared.
        playlistSelector.PlaylistSelectionFinished.Select(_ => CurrentItem.ChildViewModels)
          .Where(markers => markers.HasSelected()).Take(1)
          .Subscribe(markers => markers.ClearSelected());

        return playlistSelector;
      }

      private async Task InitializeForPlayModeAsync(bool loadOrReloadSource, IPlaylistItemViewModel playlistItem)
      {
        var playerItem = CurrentItem;

        // Resets the window to the whole clip. For example, ClipStartTime 5s with BaseDuration 30s
        // gives StartTime 5s and EndTime 35s.
        if (loadOrReloadSource)
        {
          StartTime = playlistItem.ClipStartTime;
          EndTime = StartTime + playlistItem.BaseDuration;
          StartOffset = TimeSpan.Zero;
          CueTimes = Enumerable.Empty<TimeSpan>();
          Repeat = false;
          AutoPlay = false;

          // Compared before Source is overwritten, so an unchanged source is only played and a new
          // one is loaded.
          var isDifferentSource = Source != playerItem.Source;
          Source = playerItem.Source;
          SourceResolutions = playerItem.SourceResolutions.Select(entry => entry.Value).ToList();

          await Execute(isDifferentSource ? PlayerAction.Load : PlayerAction.Play);
        }

        AllowGestures = true;
        AllowKeyboard = true;
        Title = playerItem.Title;
        HasMediaMarkers = playerItem.HasMediaMarkers;
      }
      /// <summary>
      /// Same setup as play mode, but the player action is not awaited and media markers stay
      /// hidden while trimming.
      /// </summary>
      private void InitializeForTrimMode(bool loadOrReloadSource)
      {
        var playerItem = CurrentItem;

        if (loadOrReloadSource)
        {
          var playlistItem = CurrentPlaylistItem.PlaylistItem;
          StartTime = playlistItem.ClipStartTime;
          EndTime = StartTime + playlistItem.BaseDuration;
          StartOffset = TimeSpan.Zero;
          CueTimes = Enumerable.Empty<TimeSpan>();
          Repeat = false;
          AutoPlay = false;

          var isDifferentSource = Source != playerItem.Source;
          Source = playerItem.Source;
          SourceResolutions = playerItem.SourceResolutions.Select(entry => entry.Value).ToList();

          Execute(isDifferentSource ? PlayerAction.Load : PlayerAction.Play);
        }

        AllowGestures = true;
        AllowKeyboard = true;
        Title = playerItem.Title;
        HasMediaMarkers = false;
      }
      private IPlaylistPlayerItemViewModel SelectNext()
      {
        // Callers check CanSelectNext first; past the end, the List indexer throws. The assignment
        // restarts loading for the new item.
        var playlistItem = _playlistItems[_playlistItems.IndexOf(CurrentPlaylistItem) + 1];
        CurrentPlaylistItem = playlistItem;
        return playlistItem;
      }
      private IPlaylistPlayerItemViewModel SelectPrevious()
      {
        // Callers check CanSelectPrevious first, because index -1 would throw.
        var playlistItem = _playlistItems[_playlistItems.IndexOf(CurrentPlaylistItem) - 1];
        CurrentPlaylistItem = playlistItem;
        return playlistItem;
      }
    }
  }
}
