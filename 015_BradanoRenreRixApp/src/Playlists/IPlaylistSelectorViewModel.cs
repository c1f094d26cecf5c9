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
        IObservable<CreateFailureReason> CreatePlaylistFailed { get; }
        ReactiveCommand<Unit, IAddedToPlaylistViewModel> CreateCommand { get; }

        public enum CreateFailureReason
        {
            InvalidName,
            CreateFailed,
        }
    }
}
