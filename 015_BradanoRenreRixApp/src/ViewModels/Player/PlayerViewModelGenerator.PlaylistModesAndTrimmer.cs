/*
 * Sets up the playlist player either for normal playback or for editing one item's trim, moves the
 * selection through the playlist, and backs the trim editor. The play and trim initializers both
 * read CurrentItem, and when asked to (re)load they set the time window, repeat and autoplay flags
 * and then issue a load or reload action. VideoTrimmerViewModel turns the trim handle positions
 * into start and end offsets, and pushes a flag on TrimModeExited saying whether a trim was saved.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
        #region PlaylistPlayerViewModel

        private sealed partial class PlaylistPlayerViewModel : PlayerViewModelBase
        {
            private async Task InitializeForPlayModeAsync(bool loadOrReloadSource, IPlaylistItemViewModel playlistItem)
            {
                var playerItem = CurrentItem;

                if (playerItem is null)
                    return;
                    
                if (loadOrReloadSource)
                {
                    // The window starts after the item's start trim, e.g. ClipStartTime 10s plus
                    // StartTrimOffset 2s gives 12s, and EndTime adds the item's Duration to that.
                    StartTime = playlistItem.ClipStartTime + playlistItem.StartTrimOffset;
                    EndTime = StartTime + playlistItem.Duration;
                    StartOffset = TimeSpan.Zero;
                    CueTimes = Enumerable.Empty<TimeSpan>();
                    // Shuffle and repeat-one take over what happens at the end of an item, so the
                    // item's own Repeat end action only applies in the other play modes.
                    Repeat = _playMode != PlayMode.Shuffle && _playMode != PlayMode.RepeatOne && playlistItem.EndAction == PlaylistItemEndAction.Repeat;
                    // With no source loaded yet, the start-action preference decides autoplay;
                    // otherwise the current playing state carries over to the new item.
                    AutoPlay = Source is null ? await _preferences.StartAction.FirstAsync() == StartAction.Play : IsPlaying;

                    // Compares the inner Source values, so a different wrapper around the same
                    // media gives a Reload rather than a full Load.
                    var sourceChanged = Source?.Source != playerItem.Source.Source;
                    
                    Source = playerItem.Source;
                    SourceResolutions = playerItem.SourceResolutions.Select(entry => entry.Value).ToList();
                    
                    Execute(sourceChanged ? PlayerAction.Load : PlayerAction.Reload);
                }
                
                AllowGestures = true;
                AllowKeyboard = true;
                Title = playerItem.Title;
                HasMediaMarkers = !playerItem.IsEmpty;
            }

            /// <param name="loadOrReloadSource">Whether to (re)load the current media source.</param>
            private void InitializeForTrimMode(bool loadOrReloadSource)
            {
                var playerItem = CurrentItem;

                if (playerItem is null)
                    return;
                    
                // Only reloads when a playlist item is selected; the title and gesture flags below
                // are still set without one.
                if (loadOrReloadSource && CurrentPlaylistItem?.PlaylistItem is var playlistItem && playlistItem is not null)
                {
                    // Trimming needs the whole clip, so the window spans ClipStartTime plus
                    // BaseDuration and ignores any existing trim offsets.
                    StartTime = playlistItem.ClipStartTime;
                    EndTime = StartTime + playlistItem.BaseDuration;
                    StartOffset = TimeSpan.Zero;
                    CueTimes = Enumerable.Empty<TimeSpan>();
                    Repeat = false;
                    AutoPlay = false;

                    // Unlike play mode, this compares the Source objects themselves.
                    var sourceChanged = Source != playerItem.Source;

                    Source = playerItem.Source;
                    SourceResolutions = playerItem.SourceResolutions.Select(entry => entry.Value).ToList();

                    Execute(sourceChanged ? PlayerAction.Load : PlayerAction.Reload);
                }
                
                AllowGestures = true;
                AllowKeyboard = true;
                Title = playerItem.Title;
                // Markers are hidden while trimming.
                HasMediaMarkers = false;
            }

            private IPlaylistPlayerItemViewModel SelectNext()
            {
                // Picks the item after the current one, or the first item when nothing is
                // selected, and makes it current.
                var next = CurrentPlaylistItem is var current && current is not null
                        ? _playlistItems[_playlistItems.IndexOf(current) + 1]
                        : _playlistItems[0];

                CurrentPlaylistItem = next;
                return next;
            }

            private IPlaylistPlayerItemViewModel SelectPrevious()
            {
                // Picks the item before the current one, or the first item when nothing is
                // selected.
                var previous = CurrentPlaylistItem is var current && current is not null
                        ? _playlistItems[_playlistItems.IndexOf(current) - 1]
                        : _playlistItems[0];

                CurrentPlaylistItem = previous;
                return previous;
            }
        }

        #endregion

        #region VideoTrimmerViewModel

        private sealed class VideoTrimmerViewModel : ReactiveObject, ITrimmerViewModel
        {
            private readonly IPlaylistItemViewModel _playlistItem;
            private readonly Subject<bool> _trimModeExited = new();

            [Reactive] public string MediaSource { get; set; }
            [Reactive] public TimeSpan StartTime { get; set; }
            [Reactive] public TimeSpan EndTime { get; set; }
            [Reactive] public TimeSpan TrimStartTime { get; set; }
            [Reactive] public TimeSpan TrimEndTime { get; set; }

            public ReactiveCommand<Unit, Unit> PlayPauseCommand { get; }
            public ReactiveCommand<Unit, Unit> TrimAcceptCommand { get; }
            public ReactiveCommand<Unit, Unit> TrimCancelCommand { get; }

            /// <summary>
            /// Does nothing when run; callers observe its executions to learn that the media has
            /// loaded.
            /// </summary>
            public ReactiveCommand<Unit, Unit> NotifyLoaded { get; } = ReactiveCommand.Create(() => {});
            public IObservable<bool> TrimModeExited => _trimModeExited;

            /// <summary>
            /// Counts as changed if the start offset differs, or if the end offset is null or
            /// differs from the stored one.
            /// </summary>
            public bool HasTrimChanged =>
                NewStartOffset != _playlistItem.StartTrimOffset
                || (NewEndOffset is null || NewEndOffset != _playlistItem.EndTrimOffset);

            /// <summary>
            /// A handle left at zero means no start trim, so it maps to null.
            /// </summary>
            private TimeSpan? NewStartOffset =>
                TrimStartTime == TimeSpan.Zero ? default(TimeSpan?) : TrimStartTime;

            /// <summary>
            /// The handle is a position from the start, while the offset is measured from the end:
            /// BaseDuration 60s with TrimEndTime 45s gives 15s; zero gives null.
            /// </summary>
            private TimeSpan? NewEndOffset => 
                TrimEndTime == TimeSpan.Zero ? default(TimeSpan?) : _playlistItem.BaseDuration - TrimEndTime;

            internal VideoTrimmerViewModel(Action togglePlaystate, IPlaylistItemViewModel playlistItem)
            {
                _playlistItem = playlistItem;

                PlayPauseCommand = ReactiveCommand.Create(togglePlaystate);
                TrimAcceptCommand = ReactiveCommand.Create(SaveAndExit);
                TrimCancelCommand = ReactiveCommand.Create(Exit);
            }
            
            /// <summary>
            /// Publishes false, meaning nothing was saved.
            /// </summary>
            public void Exit() => _trimModeExited.OnNext(false);

            private void SaveAndExit()
            {
                // Trim is only called when something changed, and true is published only in that
                // case.
                if (HasTrimChanged)
                {
                    _playlistItem.Trim(NewStartOffset, NewEndOffset);
                    _trimModeExited.OnNext(true);
                    return;
                }

                _trimModeExited.OnNext(false);
            }
        }

        #endregion
    }
}
