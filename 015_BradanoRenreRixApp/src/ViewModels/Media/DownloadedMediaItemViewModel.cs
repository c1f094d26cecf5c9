/*
 * Builds the display data for one downloaded media item. The duration, localized language name,
 * file size label and library item view model are fixed at construction. The thumbnail path
 * arrives later from the remote image cache and raises a change notification when it is set.
 */
using System;
using System.Reactive.Linq;
using JetBrains.Annotations;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Media.Downloaded;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Images;
using Bradano.Meps.Mediator.Entity;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Bradano.RenreRix.App.ViewModels.Media
{
  public sealed class DownloadedMediaItemViewModel :
    ReactiveObject, IDownloadedMediaItemViewModel
  {
    private string? _image;

    public DownloadedMediaItemViewModel([NotNull] IMediaCard mediaCard,
      [NotNull] IMediaItem mediatorItem, IMepsUnit mepsUnit, ILibraryItemViewModelGenerator libraryItemGenerator,
      IRemoteImageCache remoteImageCache)
    {
      // Prefers the square image URL and falls back to the full-size square one. If neither
      // exists, nothing is fetched and Image stays null. Only the first cache result is used, and
      // a null path is replaced by the bundled placeholder file name.
      if ((mediatorItem.Images?.SquareImageUrl ?? mediatorItem.Images?.SquareFullSizeImageUrl) is { } imageUrl)
        remoteImageCache.FetchImage(new Uri(imageUrl))
          .Take(1)
          .Do(path => Image = path ?? "pub_type_video_thmb.png")
          .Subscribe();

      Duration = mediaCard.Duration;
      LanguageName = mepsUnit.GetLocalizedUiLanguageName(mepsUnit.GetLanguage(mediatorItem.LanguageSymbol));
      FileSizeLabel = FileSize.GetLabel(mediaCard.FileSize);
      MediaItem = libraryItemGenerator.CreateMediatorItem(mediatorItem);
    }

    public string LanguageName { get; }

    public string FileSizeLabel { get; }

    public string? Image
    {
      get => _image;
      // RaiseAndSetIfChanged notifies bindings only when the value differs, so the path set by the
      // fetch above reaches the view after construction.
      private set => this.RaiseAndSetIfChanged(ref _image, value);
    }

    public TimeSpan Duration { get; }

    public IMediaItemViewModel MediaItem { get; }
  }
}
