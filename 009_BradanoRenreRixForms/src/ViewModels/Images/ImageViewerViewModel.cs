/*
 * Holds the title and file path of one image for display, and offers a command that runs the
 * supplied factory and yields the playlist selector it produces, so the caller decides how that
 * selector is built.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Forms.ViewModels.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Images {
    public sealed class ImageViewerViewModel : IImageViewerViewModel {
        public ImageViewerViewModel(string title, string imagePath, Func<Task<IPlaylistSelectorViewModel>> createPlaylistSelector) {
            Title = title;
            ImagePath = imagePath;
            // The factory is called afresh on each run.
            AddToPlaylistCommand = ReactiveCommand.CreateFromTask<Unit, IPlaylistSelectorViewModel>(_ => createPlaylistSelector());
        }

        public string Title { get; }

        public string ImagePath { get; }

        public ReactiveCommand<Unit, IPlaylistSelectorViewModel> AddToPlaylistCommand { get; }
    }
}
