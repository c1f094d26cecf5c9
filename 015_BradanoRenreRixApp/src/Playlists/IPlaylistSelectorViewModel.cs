/*
 * A playlist picker holding playlist choices in GroupedList, with LoadChildrenAsync and
 * FilterListAsync taking no result. HasPlaylists and HasNoPlaylists expose both sides of the same
 * question for bindings. Choosing an existing item goes through that item's SelectCommand.
 * Creating one goes through CreateNewPlaylistCommand, whose ICreatePlaylistViewModel also yields
 * an IAddedToPlaylistViewModel, so both paths end with the same confirmation type.
 */
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Reactive;

namespace Bradano.RenreRix.App.Playlists
{
    public interface IPlaylistSelectorViewModel : INotifyPropertyChanged
    {
        public string ChoosePlaylistLabel { get; }
        public string EmptyStateLabel { get; }
        public string CancelLabel { get; }
        public string CreatePlaylistLabel { get; }
        public string SearchHintLabel { get; }
        /// <summary>
        /// An ObservableCollection, so items added or removed in it can appear in a bound list as
        /// they happen.
        /// </summary>
        ObservableCollection<IListGroup<IPlaylistSelectorItemViewModel>> GroupedList { get; }
        ReactiveCommand<Unit, Unit> CancelAddToPlaylistCommand { get; }
        ReactiveCommand<Unit, ICreatePlaylistViewModel> CreateNewPlaylistCommand { get; }
        bool HasPlaylists { get; }
        bool HasNoPlaylists { get; }
        IObservable<Unit> PlaylistSelectionFinished { get; }

        System.Threading.Tasks.Task LoadChildrenAsync();
        System.Threading.Tasks.Task FilterListAsync(string searchText);
    }

    /// <summary>
    /// Names and creates a new playlist from the selector.
    /// </summary>
    public interface ICreatePlaylistViewModel
    {
        string PlaylistName { get; set; }
        /// <summary>
        /// Emits the reason a create did not succeed, either InvalidName or CreateFailed.
        /// </summary>
        IObservable<CreateFailureReason> CreatePlaylistFailed { get; }
        ReactiveCommand<Unit, IAddedToPlaylistViewModel> CreateCommand { get; }

        /// <summary>
        /// Nested in the interface, so callers refer to it as
        /// ICreatePlaylistViewModel.CreateFailureReason.
        /// </summary>
        public enum CreateFailureReason
        {
            InvalidName,
            CreateFailed,
        }
    }
}
