using System;
using System.ComponentModel;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    /// <summary>
    /// One entry in a playlist, with trimming, grouping and context menu actions.
    /// </summary>
    public interface IPlaylistItemViewModel
        : INotifyPropertyChanged
        , IImageLoadable
        , IDialogInteractionViewModel
        , INavigateTo<bool>
        , IGatekeeperClient
    {
        /// <summary>
        /// True while the item is still being brought in and is not yet playable.
        /// </summary>
        bool IsPendingImport { get; }
        /// <summary>
        /// Takes the current name and returns the new one given by the user.
        /// </summary>
        Interaction<string, string> Rename { get; }
        IObservable<Unit> AddToPlaylistRequested { get; }
        IObservable<Unit> DuplicateRequested { get; }
        IObservable<Unit> UngroupRequested { get; }
        bool ShowDuration { get; }
        bool IsGrouped { get; }
        string Title { get; }
        string PublicationSubtitle { get; }
        string GroupingSubtitle { get; }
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
        EndAction EndAction { get; set; }
        string EndActionLabel { get; }

        void Select();
        System.Threading.Tasks.Task HandleMenuActionAsync(PlaylistItemContextAction action);
        /// <summary>
        /// A null offset is passed to leave that end as it is.
        /// </summary>
        void Trim(TimeSpan? startOffset, TimeSpan? endOffset);
    }
}
