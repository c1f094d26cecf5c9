using System;
using System.ComponentModel;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;

namespace Bradano.RenreRix.App.Playlists
{
    /// <summary>
    /// One entry in a playlist, with trimming, grouping and context menu actions.
    /// NavigateRequested carries true when the item opens in trim mode.
    /// </summary>
    public interface IPlaylistItemViewModel
        : INotifyPropertyChanged
        , IDialogInteractionViewModel
    {
        /// <summary>
        /// True while the item is still being brought in and is not yet playable.
        /// </summary>
        bool IsPendingImport { get; }
        /// <summary>
        /// Takes the current name and returns the new one given by the user.
        /// </summary>
        Interaction<string, string> Rename { get; }
        IObservable<bool> NavigateRequested { get; }
        IObservable<Unit> AddToPlaylistRequested { get; }
        IObservable<Unit> DuplicateRequested { get; }
        IObservable<Unit> UngroupRequested { get; }
        ReactiveCommand<Unit, ISimpleOptionMenuViewModel> ShowMoreMenu { get; }
        bool ShowDuration { get; }
        bool IsGrouped { get; }
        string Title { get; }
        string PublicationSubtitle { get; }
        string RegularGroupingSubtitle { get; }
        string CompactGroupingSubtitle { get; }
        string Thumbnail { get; }
        /// <summary>
        /// ClipStartTime is where the clip begins in its source media.
        /// </summary>
        TimeSpan ClipStartTime { get; }
        TimeSpan Duration { get; }
        /// <summary>
        /// BaseDuration is the untrimmed length; Duration is what is left after both trim offsets,
        /// e.g. 60 s minus 5 s and 10 s is 45 s.
        /// </summary>
        TimeSpan BaseDuration { get; }
        TimeSpan StartTrimOffset { get; }
        TimeSpan EndTrimOffset { get; }
        /// <summary>
        /// True when either trim offset is non-zero.
        /// </summary>
        bool IsTrimmed { get; }
        /// <summary>
        /// What playback does once this item ends; EndActionLabel shows the value.
        /// </summary>
        PlaylistItemEndAction EndAction { get; set; }
        string EndActionLabel { get; }

        void Select();
        /// <summary>
        /// A null offset is passed to leave that end as it is.
        /// </summary>
        void Trim(TimeSpan? startOffset, TimeSpan? endOffset);
    }

    /// <summary>
    /// What happens when an item ends, in the order of the stored end action.
    /// </summary>
    public enum PlaylistItemEndAction
    {
        Continue,
        Stop,
        Freeze,
        Repeat,
    }
}
