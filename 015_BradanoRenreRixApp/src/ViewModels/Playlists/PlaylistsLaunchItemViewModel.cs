/*
 * Shows one playlist as a launch tile. The playlist's name stream sets Title, and its cover-image
 * path is looked up in the user data folder to set BackgroundImage. Delete and rename are passed
 * to the playlist, and rename is reduced to a success flag. Each SelectCommand run builds a
 * playlist view model through the generator and emits it on NavigateTo.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Userdata.Operations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.App.ViewModels.Library;
using System.Reactive.Subjects;
using Bradano.RenreRix.App.Playlists;
using System.Reactive.Threading.Tasks;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    /// <summary>
    /// <see cref="IPlaylistsLaunchItemViewModel"/>
    /// </summary>
    public sealed class PlaylistsLaunchItemViewModel : ReactiveObject, IPlaylistsLaunchItemViewModel, INavigateTo<IPlaylistViewModel>, IDisposable
    {
        /// <summary>
        /// Holds the Name and CoverImagePath subscriptions made in the constructor, so Dispose
        /// stops any further Title and BackgroundImage updates.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private readonly IPlaylist _playlist;
        private readonly IPlaylistViewModelGenerator _playlistViewModelGenerator;
        private readonly Subject<IPlaylistViewModel> _navigateSubject = new Subject<IPlaylistViewModel>();

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaylistsLaunchItemViewModel"/> class.
        /// </summary>
        public PlaylistsLaunchItemViewModel(IPlaylist playlist, IFolder userdataFolder, IPlaylistViewModelGenerator playlistViewModelGenerator)
        {
            _playlist = playlist ?? throw new ArgumentNullException(nameof(playlist));
            _playlistViewModelGenerator = playlistViewModelGenerator ?? throw new ArgumentNullException(nameof(playlistViewModelGenerator));
            // The folder is used only inside the cover-image lambda, so this check makes a null
            // argument fail at construction rather than on the first cover update.
            _ = userdataFolder ?? throw new ArgumentNullException(nameof(userdataFolder));

            NavigateTo = _navigateSubject.AsObservable();
            DeleteCommand = ReactiveCommand.CreateFromTask(() => playlist.DeleteAsync());
            // Any RenameResult other than Success gives false rather than an error.
            RenameCommand = ReactiveCommand.CreateFromObservable<string, bool>(name =>
                playlist.RenameAsync(name).ToObservable()
                    .Select(result => result == RenameResult.Success));
            // SelectCommand is set by its property initializer, which runs before this constructor
            // body, so it is already non-null here.
            NavigateTo = SelectCommand
                .SelectMany(_ => _playlistViewModelGenerator.CreatePlaylistViewModelAsync(_playlist));
            // A null cover path maps to a null file, which clears BackgroundImage through
            // img?.Path instead of leaving the previous image.
            _disposables = new CompositeDisposable
            {
                playlist.Name.Do(name => Title = name).Subscribe(),
                playlist.CoverImagePath
                    .SelectMany(async update => update != null ? await userdataFolder.GetFile(update) : null)
                    .Do(img => BackgroundImage = img?.Path)
                    .Subscribe()
            };
        }

        [Reactive]
        public string Title { get; private set; }

        public string Icon => null;

        [Reactive]
        public string BackgroundImage { get; private set; }

        public IObservable<IPlaylistViewModel> NavigateTo { get; }

        public ReactiveCommand<Unit, Unit> DeleteCommand { get; }

        public ReactiveCommand<string, bool> RenameCommand { get; }

        public ReactiveCommand<Unit, Unit> SelectCommand { get; } = ReactiveCommand.Create(() => Unit.Default);

        public void Dispose() => _disposables.Dispose();
    }
}
