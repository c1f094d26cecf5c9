using ReactiveUI;
using System;
using System.Reactive;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    /// <summary>
    /// Screen of one playlist with its items, playing, renaming and importing.
    /// </summary>
    public interface IPlaylistViewModel : ICollectionViewModel<IPlaylistItemViewModel>, IImageLoadable, INavigateTo<NavigateToPlaylistPlayerArgs>
    {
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

        ReactiveCommand<Unit, Unit> LearnMore { get; }
        /// <summary>
        /// The bool argument is passed on to how the playlist starts.
        /// </summary>
        ReactiveCommand<bool, Unit> PlayPlaylist { get; }
        /// <summary>
        /// File picker and drag-and-drop imports both report whether the item was added.
        /// </summary>
        ReactiveCommand<Xamarin.Essentials.FileResult, bool> AddToPlaylistFromFilePicker { get; }
        ReactiveCommand<IFile, bool> AddToPlaylistFromDropOperation { get; }
        /// <summary>
        /// Reports whether the new title was taken.
        /// </summary>
        System.Threading.Tasks.Task<bool> RenamePlaylistAsync(string newTitle);
        System.Threading.Tasks.Task DeletePlaylistAsync();
    }
}
