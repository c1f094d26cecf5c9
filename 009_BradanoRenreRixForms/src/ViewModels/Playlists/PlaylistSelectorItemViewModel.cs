/*
 * Represents one playlist in a picker: it copies each playlist name into Title, loads one cover
 * image from the userdata folder, and offers a command that reports the choice and returns a
 * confirmation view model. Every subscription made in the constructor joins one disposable group,
 * so Dispose stops title updates and any pending image load.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using FFImageLoading.Cache;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Validation;
using IFolder = Bradano.RenreRix.Core.IO.IFolder;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public class PlaylistSelectorItemViewModel : ReactiveObject, IPlaylistSelectorItemViewModel, IImageLoadable, IDisposable
    {
        /// <summary>
        /// Owns the constructor's subscriptions until Dispose.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        public PlaylistSelectorItemViewModel(IPlaylist playlist, IFolder userdataFolder, IPlaylistViewModelGenerator playlistViewModelGenerator, AddToPlaylistDelegate onPlaylistSelected)
        {
            Requires.NotNull(playlist, nameof(playlist));
            Requires.NotNull(userdataFolder, nameof(userdataFolder));
            Requires.NotNull(onPlaylistSelected, nameof(onPlaylistSelected));

            SelectCommand = ReactiveCommand.Create<IAddedToPlaylistViewModel>(() =>
            {
                // The selection delegate is called with null as its second argument before the
                // confirmation view model is built for the same playlist.
                onPlaylistSelected(playlist, null);
                return new AddedToPlaylistViewModel(playlist, playlistViewModelGenerator);
            });

            // A placeholder is set first so the view has an image before any cover loads.
            ImageSource = this.InvalidImageSource();
            playlist.Name
                .Do(name => Title = name)
                .Subscribe()
                .DisposeWith(_disposables);
            // A null path or a file the folder does not return yields null, which maps to the
            // placeholder. Take(1) keeps only the first loaded result, so later cover changes are
            // ignored, and the property is set on the main thread.
            playlist.CoverImagePath
                .SelectMany(async update =>
                    update is { } &&
                        (await userdataFolder.GetFileAsync(update)) is { } thumbnailFile
                    ? this.LoadImageSource(thumbnailFile)
                    : Observable.Return<ImageSource?>(null)
                )
                .Merge()
                .Take(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(img => ImageSource = img ?? this.InvalidImageSource())
                .Subscribe()
                .DisposeWith(_disposables);
        }
        public ReactiveCommand<Unit, IAddedToPlaylistViewModel> SelectCommand { get; }

        [Reactive] public string? Title { get; private set; }
        [Reactive] public bool DownsampleToViewSize { get; private set; }
        [Reactive] public ImageSource? ImageSource { get; private set; }
        public CacheType CacheType => CacheType.Memory;

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
