/*
 * Builds a list card for one mediator video. It holds the duration, converted from seconds, and an
 * age label from the first published date measured against the current UTC time. It also holds the
 * library item view model and an image that starts as a bundled placeholder and is replaced when
 * the remote cache returns a path.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Services.Images;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.RenreRix.App.ViewModels.Media
{
  internal sealed class MediatorVideoItemViewModel : ReactiveObject, IMediaCardViewModel
  {
    /// <summary>
    /// This placeholder stays shown until a fetched path arrives, and remains if none does.
    /// </summary>
    private string? _image = "pub_type_video_hero.png";

    public MediatorVideoItemViewModel(
      IMediaItem mediatorItem, bool useSquareImage, Services.Library.ILibraryItemViewModelGenerator libraryItemGenerator,
      IRemoteImageCache remoteImageCache)
    {
      // The item's duration is in seconds; for example, 90 becomes 00:01:30.
      Duration = TimeSpan.FromSeconds(mediatorItem.Duration);
      MediaItem = libraryItemGenerator.CreateMediatorItem(mediatorItem);
      AgeLabel = LibraryItemFormatting.GetAgeLabel(mediatorItem.FirstPublished.DateTime, DateTime.UtcNow);

      // The caller's flag chooses between square and wide art; each prefers the smaller URL and
      // falls back to the full-size one.
      string? imageUrl = useSquareImage
        ? mediatorItem.Images?.SquareImageUrl ?? mediatorItem.Images?.SquareFullSizeImageUrl
        : mediatorItem.Images?.WideImageUrl ?? mediatorItem.Images?.WideFullSizeImageUrl;

      if (imageUrl != null)
        remoteImageCache.FetchImage(new Uri(imageUrl))
          .Take(1)
          .Where(path => !string.IsNullOrEmpty(path))
          .Do(path => Image = path)
          .Subscribe();
    }

    public string? Image
    {
      get => _image;
      private set => this.RaiseAndSetIfChanged(ref _image, value);
    }

    public string AgeLabel { get; }

    public TimeSpan Duration { get; }

    public IMediaItemViewModel MediaItem { get; }
  }
}
