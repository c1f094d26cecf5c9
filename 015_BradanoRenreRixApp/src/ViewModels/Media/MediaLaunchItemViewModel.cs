/*
 * Represents one tile on the media launch screen: it holds a title and a right-to-left flag, and
 * loads a background image from a category's extra-wide image URL through the remote image cache.
 */
namespace Bradano.RenreRix.App.ViewModels.Media
{
    using ReactiveUI;
    using ReactiveUI.Fody.Helpers;
    using System;
    using System.Reactive;
    using System.Reactive.Linq;
    using Bradano.RenreRix.Services.Images;
    using Bradano.Meps.Mediator.Entity;

    public class MediaLaunchItemViewModel : ReactiveObject
        , ILaunchItemViewModel
    {
        [Reactive]
        public string? BackgroundImage { get; private set; }

        public string Title { get; }

        public bool LanguageIsRtl { get; }

        public ReactiveCommand<Unit, Unit> SelectCommand { get; } = ReactiveCommand.Create(() => Unit.Default);

        public string? Icon => null;

        public MediaLaunchItemViewModel(
            string title,
            ICategory? mediaCategory,
            IRemoteImageCache remoteImageCache)
        {
            if (mediaCategory?.Images?.ExtraWideFullSizeImageUrl is not null)
            {
                // Take(1) keeps only the first path the cache emits, and setting the reactive
                // property lets a bound view update when the fetch finishes.
                remoteImageCache
                    .FetchImage(new Uri(mediaCategory.Images.ExtraWideFullSizeImageUrl))
                    .Take(1)
                    .Do(path => BackgroundImage = path)
                    .Subscribe();
            }

            LanguageIsRtl = mediaCategory?.Language.IsRtl == true;
            Title = title;
        }
    }
}
