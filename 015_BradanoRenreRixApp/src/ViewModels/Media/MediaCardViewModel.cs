/*
 * Builds the card for one media item. It has a thumbnail that starts as a bundled placeholder and
 * is replaced by a cached remote image, plus an age label, a duration and the item's view model
 * from the generator.
 */
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive.Linq;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Services.Images;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    internal sealed class MediaCardViewModel : ReactiveUI.ReactiveObject, IMediaCardViewModel
    {
        [Reactive] public string Image { get; private set; } = "pub_type_video_thmb.png";

        public string AgeLabel { get; }

        public TimeSpan Duration { get; }

        public IMediaItemViewModel MediaItem { get; }

        public MediaCardViewModel(IMediaItem mediatorItem, ILibraryItemViewModelGenerator libraryItemGenerator,
            IRemoteImageCache remoteImageCache)
        {
            // The square image is preferred over its full-size variant. If neither exists, the
            // placeholder stays.
            var imageUrl = mediatorItem.Images?.SquareImageUrl ?? mediatorItem.Images?.SquareFullSizeImageUrl;
            if (imageUrl != null)
            {
                // Only the first path from the cache is used, and an empty path leaves the
                // placeholder in place.
                remoteImageCache.FetchImage(new Uri(imageUrl))
                    .Take(1)
                    .Where(path => !string.IsNullOrEmpty(path))
                    .Do(path => Image = path)
                    .Subscribe();
            }

            // The age label is computed once against the current UTC time, so it does not change
            // while the card exists.
            AgeLabel = LibraryItemFormatting.GetAgeLabel(mediatorItem.FirstPublished.DateTime, DateTime.UtcNow);
            // The item's duration is read as a number of seconds; for example, 90 becomes 1 minute
            // 30 seconds.
            Duration = TimeSpan.FromSeconds(mediatorItem.Duration);

            MediaItem = libraryItemGenerator.CreateMediatorItem(mediatorItem);
        }
    }
}
