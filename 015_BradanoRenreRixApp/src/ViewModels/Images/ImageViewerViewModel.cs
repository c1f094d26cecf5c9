/*
 * Holds the title and image path for an image viewer and offers a command that obtains a playlist
 * selector from a caller-supplied factory.
 */
using System;
using RUnit = System.Reactive.Unit;

using ReactiveUI;
using System.Reactive;
using Bradano.RenreRix.App.Player.Images;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Images {

	public sealed class ImageViewerViewModel : IImageViewerViewModel {

		public string Title { get; }

		public string ImagePath { get; }

		public ImageViewerViewModel( string title, string imagePath, Func<Task<IPlaylistSelectorViewModel>> createPlaylistSelector )
		{
			Title = title;
			ImagePath = imagePath;

			// Each execution calls the factory again and returns the awaited selector as the
			// command's result.
			AddToPlaylistCommand = ReactiveCommand.CreateFromTask( (RUnit _) => createPlaylistSelector() );
		}

		public ReactiveCommand<RUnit, IPlaylistSelectorViewModel> AddToPlaylistCommand { get; }

	}
}
