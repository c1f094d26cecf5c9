using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App.Playlists
{
    /// <summary>
    /// Screen of one playlist with its items, playing, renaming and importing.
    /// </summary>
    public interface IPlaylistViewModel : ICollectionViewModel<IPlaylistItemViewModel>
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
    }
}
