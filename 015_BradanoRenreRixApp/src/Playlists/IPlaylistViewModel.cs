using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App.Playlists
{
    /// <summary>
    /// One playlist and its items.
    /// </summary>
    public interface IPlaylistViewModel : ICollectionViewModel<IPlaylistItemViewModel>
    {
        IObservable<NavigateToPlaylistPlayerArgs> PlayItem { get; }
        IObservable<Unit> Exit { get; }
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
        /// Plays every item; true shuffles them.
        /// </summary>
        ReactiveCommand<bool, Unit> PlayPlaylist { get; }
        ReactiveCommand<PlaylistItemImport, bool> ImportItem { get; }
        Task<bool> RenamePlaylistAsync(string newTitle);
        Task DeletePlaylistAsync();
    }
}
