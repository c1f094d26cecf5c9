/*
 * Declares the contract between the player view model and its player control. Data flows both
 * ways. The control reports events, position, rate and the chosen source through the On...
 * methods. The view model drives the control back through the PlayerActions, SeekRequests and
 * ToastRequests streams and the bound properties. Navigation and playlist requests leave as
 * observables that the view subscribes to.
 */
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
        /// <summary>
        /// This is a plain sequence here, whereas an item's SourceResolutions is a dictionary keyed
        /// by an integer.
        /// </summary>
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
        /// <summary>
        /// This is the only settable property on the interface, so the view can write the play
        /// state back into the model.
        /// </summary>
        bool IsPlaying { get; set; }
        bool HasMediaMarkers { get; }
        bool IsInSelectionMode { get; }
        /// <summary>
        /// The selection commands are plain ICommand values, unlike EndCurrentMedia, which is a
        /// ReactiveCommand.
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
        IPlayerItemViewModel CurrentItem { get; }
        ReactiveCommand<Unit, Unit> EndCurrentMedia { get; }

        /// <summary>
        /// This is the only member that returns a Task, so a caller that needs its outcome must
        /// await it.
        /// </summary>
        Task ShowAddToPlaylistAsync();
        void Execute(PlayerAction action);
        /// <summary>
        /// Returns the trimmer model to the caller directly instead of raising it through an
        /// observable as the navigation requests do.
        /// </summary>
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
