using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Services.Gatekeeper;

namespace Bradano.RenreRix.App.Playlists
{
    /// <summary>
    /// Screen of one playlist with its items, playing, renaming and importing.
    /// </summary>
    public interface IPlaylistViewModel : ICollectionViewModel<IPlaylistItemViewModel>, IDialogInteractionViewModel
    {
        IObservable<NavigateToPlaylistPlayerArgs> PlayItem { get; }
        IObservable<Unit> Exit { get; }
        /// <summary>
        /// Emits a selector when an item is to be copied into another playlist.
        /// </summary>
        IObservable<IPlaylistSelectorViewModel> ShowPlaylistSelector { get; }
        Interaction<string, string> RenameItem { get; }
        public string Title { get; }
        public string Summary { get; }
        public string EmptyStateLabel { get; }
        public string LearnMoreLabel { get; }
        public string AddToPlaylistLabel { get; }
        public string PlayAllLabel { get; }
        public string ShuffleLabel { get; }
        public string CoverImage { get; }

        ReactiveCommand<Unit, Unit> LearnMore { get; }
        /// <summary>
        /// The bool argument is passed on to how the playlist starts: true shuffles the items.
        /// </summary>
        ReactiveCommand<bool, Unit> PlayPlaylist { get; }
        /// <summary>
        /// File picker and drag-and-drop imports both report whether the item was added.
        /// </summary>
        ReactiveCommand<PlaylistItemImport, bool> ImportItem { get; }
        /// <summary>
        /// Reports whether the new title was taken.
        /// </summary>
        Task<bool> RenamePlaylistAsync(string newTitle);
        Task DeletePlaylistAsync();

        /// <summary>
        /// Readies the player for every item in order; the player page takes it
        /// (TakePendingPlayerAsync). OnShuffleClicked readies it for the items shuffled.
        /// </summary>
        ReactiveCommand<Unit, Unit> PlayAll { get; }
        void OnShuffleClicked();
        Task<NavigateToPlaylistPlayerArgs> TakePendingPlayerAsync();
        /// <summary>
        /// Asks before a command runs while offline mode is on (Prompt with OfflineMode); the
        /// command runs only when the user lets it run once.
        /// </summary>
        IConditionalExecutor OfflineModeGate { get; }
        Task InvokeCommandWithGate(ReactiveCommand<Unit, Unit> command, IConditionalExecutor gate);
        /// <summary>
        /// The add-or-replace choices: both go on to the files the user picks. After
        /// ReplaceAllCommand the first item imported takes the place of the items there were.
        /// </summary>
        ReactiveCommand<Unit, Unit> AddToPlaylistCommand { get; }
        ReactiveCommand<Unit, Unit> ReplaceAllCommand { get; }
        /// <summary>
        /// Reads the playlist's cover image again.
        /// </summary>
        Task UpdateArtworkAsync();
    }
}
