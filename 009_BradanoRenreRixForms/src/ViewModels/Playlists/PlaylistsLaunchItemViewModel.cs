/*
 * Presents one playlist as a launch tile. The tile's title and cover image follow the playlist's
 * observable name and cover path. Delete and rename commands pass straight through to the
 * playlist. Navigating asks the generator for a full playlist view model and pushes it to
 * subscribers of NavigateTo. Both subscriptions are tied to the base class's Disposables, so
 * disposing the item stops the title and image updates.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.Meps.RenreRix.Userdata.Operations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public class PlaylistsLaunchItemViewModel : LaunchItemViewModelBase, IPlaylistsLaunchItemViewModel, INavigateTo<IPlaylistViewModel>
    {
        private readonly IPlaylist _playlist;
        private readonly IPlaylistViewModelGenerator _playlistViewModelGenerator;
        private readonly Subject<IPlaylistViewModel> _navigateSubject = new Subject<IPlaylistViewModel>();
        
        public PlaylistsLaunchItemViewModel(IPlaylist playlist, IFolder userdataFolder, IPlaylistViewModelGenerator playlistViewModelGenerator) : base(null)
        {
            Validation.Requires.NotNull(playlist, nameof(playlist));
            Validation.Requires.NotNull(userdataFolder, nameof(userdataFolder));
            Validation.Requires.NotNull(playlistViewModelGenerator, nameof(playlistViewModelGenerator));
            
            _playlist = playlist;
            _playlistViewModelGenerator = playlistViewModelGenerator;
            
            NavigateTo = _navigateSubject.AsObservable();
            // Placeholder image that stays in place until the cover pipeline below emits a real
            // image.
            ImageSource = this.InvalidImageSource();
            
            DeleteCommand = ReactiveCommand.CreateFromTask(() => playlist.DeleteAsync());
            
            // Rename yields true only for RenameResult.Success; any other result becomes false
            // instead of an error.
            RenameCommand = ReactiveCommand.CreateFromObservable<string, bool>(
                name => playlist.RenameAsync(name).ToObservable()
                                .Select(result => result == RenameResult.Success));
            
            playlist.Name
                    .Do(name => Title = name)
                    .Subscribe()
                    .DisposeWith(Disposables);
            
            // Each cover path update is looked up in the userdata folder. A null path or a missing
            // file produces a null image, which the Do step replaces with the invalid placeholder.
            // Merge keeps every image load running rather than switching to the newest one.
            // ObserveOn applies the assignment on the main thread.
            playlist.CoverImagePath
                    .SelectMany(async update =>
                                    update is not null && await userdataFolder.GetFileAsync(update) is IFile file
                                        ? this.LoadImageSource(file)
                                        : Observable.Return<ImageSource>(default))
                    .Merge()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Do(img => ImageSource = img ?? this.InvalidImageSource())
                    .Subscribe()
                    .DisposeWith(Disposables);
        }
        
        public IObservable<IPlaylistViewModel> NavigateTo { get; }
        
        public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
        
        public ReactiveCommand<string, bool> RenameCommand { get; }
        
        /// <summary>
        /// The Subject does not replay, so only current subscribers of NavigateTo receive the view
        /// model, and nothing is emitted if the generator throws.
        /// </summary>
        protected override async Task NavigateAsync()
            => _navigateSubject.OnNext(await _playlistViewModelGenerator.CreatePlaylistViewModelAsync(_playlist));
    }
}
