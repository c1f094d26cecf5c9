using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    /// <summary>
    /// Contract for the player screen, covering playback state, markers, trimming and playlist
    /// adding.
    /// </summary>
    public interface IPlayerViewModel
        : INavigateTo<IPlayerViewModel>
        , INavigateTo<Images.IImageViewerViewModel>
        , INotifyPropertyChanged
        , IDisposable
    {
        IObservable<IPlaylistSelectorViewModel> SelectPlaylistRequested { get; }
        /// <summary>
        /// Markers of the current item, listed beside the player.
        /// </summary>
        ICollectionViewModel<IMediaMarkerViewModel> MarkersViewModel { get; }
        string Title { get; }
        IMediaSource Source { get; }
        IEnumerable<IMediaSource> SourceResolutions { get; }
        /// <summary>
        /// StartTime and EndTime bound the part of the media to play; StartOffset is where playback
        /// begins inside it.
        /// </summary>
        TimeSpan StartTime { get; }
        TimeSpan EndTime { get; }
        TimeSpan StartOffset { get; }
        /// <summary>
        /// Positions at which CueAction is taken while playing.
        /// </summary>
        IEnumerable<TimeSpan> CueTimes { get; }
        PlayerCueAction CueAction { get; }
        bool AutoPlay { get; }
        bool Repeat { get; }
        double PlaybackRate { get; }
        bool AllowGestures { get; }
        bool AllowKeyboard { get; }
        bool AllowTrimMode { get; }
        TimeSpan Position { get; }
        bool IsPlaying { get; }
        bool HasMediaMarkers { get; }
        bool IsInSelectionMode { get; }
        Task ShowAddToPlaylistAsync();
        /// <summary>
        /// SelectionAcceptCommand and SelectionCancelCommand apply only while IsInSelectionMode is
        /// set.
        /// </summary>
        ICommand SelectionAcceptCommand { get; }
        ICommand SelectionCancelCommand { get; }
        /// <summary>
        /// Triggers a command for the associated player control.
        /// </summary>
        IObservable<PlayerAction> PlayerActions { get; }
        /// <summary>
        /// Set the next seek position.
        /// </summary>
        IObservable<TimeSpan> SeekRequests { get; }
        /// <summary>
        /// Show a toast popup message.
        /// </summary>
        IObservable<string> ToastRequests { get; }
        /// <summary>
        /// Do not update the UI position from the control.
        /// </summary>
        bool BlockPositionUpdates { get; }
        /// <summary>
        /// Item whose source, markers and duration are shown at present.
        /// </summary>
        IPlayerItemViewModel CurrentItem { get; }

        void ShowCoachingTips();
        void Execute(PlayerAction action);
        /// <summary>
        /// Returns the trimmer bound to the current item, whose TrimModeExited reports the result.
        /// </summary>
        ITrimmerViewModel ShowTrim();
        void SeekTo(TimeSpan position);
        /// <summary>
        /// Limits playback to the given start and end times.
        /// </summary>
        void SetFocusPlayback(TimeSpan playbackStartTime, TimeSpan playbackEndTime);
        /// <summary>
        /// The On... methods take state reported by the platform player, the reverse direction of
        /// PlayerActions.
        /// </summary>
        void OnPlayerEvent(PlayerEvent playerEvent);
        void OnSourceResolutionChanged(VideoSource source);
        void OnSourceStateChanged(SourceState state);
        void OnPlaybackStateChanged(PlaybackState state);
        /// <summary>
        /// Position reports arriving while BlockPositionUpdates is set are not meant to move the
        /// UI.
        /// </summary>
        void OnPositionChanged(TimeSpan position);
        void OnPlaybackRateChanged(double rate);
    }
}
