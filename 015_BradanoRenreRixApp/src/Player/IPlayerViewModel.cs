using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Publications.Toc;

namespace Bradano.RenreRix.App.Player
{
    /// <summary>
    /// The player screen: what it plays, where, and what the view is asked to do next.
    /// </summary>
    public interface IPlayerViewModel
        : INotifyPropertyChanged
        , IDisposable
    {
        IObservable<IPlayerViewModel> NavigateToReference { get; }
        IObservable<IImageViewerViewModel> NavigateToImage { get; }
        IObservable<IPublicationTocViewModel> NavigateToPublication { get; }
        IObservable<IPlaylistSelectorViewModel> SelectPlaylistRequested { get; }
        ICollectionViewModel<IMediaMarkerViewModel> MarkersViewModel { get; }
        string Title { get; }
        PlayerMediaSource Source { get; }
        IEnumerable<PlayerMediaSource> SourceResolutions { get; }
        TimeSpan StartTime { get; }
        TimeSpan EndTime { get; }
        TimeSpan StartOffset { get; }
        IEnumerable<TimeSpan> CueTimes { get; }
        bool PauseOnCue { get; }
        bool AutoPlay { get; }
        bool Repeat { get; }
        double PlaybackRate { get; }
        bool AllowGestures { get; }
        bool AllowKeyboard { get; }
        bool AllowTrimMode { get; }
        bool AllowViewPicture { get; }
        TimeSpan Position { get; }
        bool IsPlaying { get; set; }
        bool HasMediaMarkers { get; }
        bool IsInSelectionMode { get; }
        ICommand SelectionAcceptCommand { get; }
        ICommand SelectionCancelCommand { get; }
        IObservable<PlayerAction> PlayerActions { get; }
        IObservable<TimeSpan> SeekRequests { get; }
        IObservable<string> ToastRequests { get; }
        bool BlockPositionUpdates { get; }
        IPlayerItemViewModel CurrentItem { get; }
        ReactiveCommand<Unit, Unit> EndCurrentMedia { get; }

        Task ShowAddToPlaylistAsync();
        void Execute(PlayerAction action);
        ITrimmerViewModel ShowTrim();
        void ViewPicture();
        void SeekTo(TimeSpan position);
        void SetFocusPlayback(TimeSpan playbackStartTime, TimeSpan playbackEndTime);
        void OnPlayerEvent(PlayerEvent playerEvent);
        void OnPositionChanged(TimeSpan position);
        void OnPlaybackRateChanged(double rate);
        void OnPreferredResolutionChanged(PlayerMediaSource source);
    }
}
