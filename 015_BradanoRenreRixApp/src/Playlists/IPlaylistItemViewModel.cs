using System;
using System.ComponentModel;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;

namespace Bradano.RenreRix.App.Playlists
{
    /// <summary>
    /// One item of a playlist. NavigateRequested carries true when the item opens in trim mode.
    /// </summary>
    public interface IPlaylistItemViewModel
        : INotifyPropertyChanged
        , IDialogInteractionViewModel
    {
        bool IsPendingImport { get; }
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
        TimeSpan ClipStartTime { get; }
        TimeSpan Duration { get; }
        TimeSpan BaseDuration { get; }
        TimeSpan StartTrimOffset { get; }
        TimeSpan EndTrimOffset { get; }
        bool IsTrimmed { get; }
        PlaylistItemEndAction EndAction { get; set; }
        string EndActionLabel { get; }

        void Select();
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
