/*
 * Builds one selectable playlist entry whose Title and Thumbnail follow the playlist's observable
 * name and cover image path. Its select command reports the choice through the supplied delegate
 * and returns a confirmation view model. Both subscriptions stay live until Dispose is called.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Playlists;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.App.ViewModels.Player;
using LibraryPlaylistSelectorItemViewModel = Bradano.RenreRix.App.Playlists.IPlaylistSelectorItemViewModel;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public class PlaylistSelectorItemViewModel : ReactiveObject, LibraryPlaylistSelectorItemViewModel, IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        [Reactive]
        public string Title { get; private set; }
        [Reactive]
        public string Thumbnail { get; private set; }

        public PlaylistSelectorItemViewModel(IPlaylist playlist, IFolder userdataFolder, IPlaylistViewModelGenerator playlistViewModelGenerator, AddToPlaylistDelegate onPlaylistSelected)
        {
            playlist = playlist ?? throw new ArgumentNullException(nameof(playlist));
            userdataFolder = userdataFolder ?? throw new ArgumentNullException(nameof(userdataFolder));
            onPlaylistSelected = onPlaylistSelected ?? throw new ArgumentNullException(nameof(onPlaylistSelected));

            // Each execution first calls the delegate with the playlist and a null second
            // argument, then returns a new AddedToPlaylistViewModel for the same playlist.
            SelectCommand = ReactiveCommand.Create<IAddedToPlaylistViewModel>(() =>
            {
                onPlaylistSelected(playlist, null);
                return new AddedToPlaylistViewModel(playlist, playlistViewModelGenerator);
            });

            playlist.Name
                .Do(name => Title = name)
                .Subscribe()
                .DisposeWith(_disposables);

            // A null cover path sets Thumbnail to null. Any other path is looked up as a file in
            // the userdata folder, and if no file comes back, Thumbnail is also null.
            playlist.CoverImagePath
                .SelectMany(async update => update != null ? await userdataFolder.GetFile(update) : null)
                .Do(img => Thumbnail = img?.Path)
                .Subscribe()
                .DisposeWith(_disposables);
        }

        public ReactiveCommand<Unit, IAddedToPlaylistViewModel> SelectCommand { get; }

        /// <summary>
        /// Ends both subscriptions, so Title and Thumbnail stop updating; SelectCommand is left as
        /// is.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
