using Plugin.Settings.Abstractions;
using ReactiveUI;
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Validation;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.Pages.Media;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.Meps.MepsUnit.Entity;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    /// <summary>
    /// ViewModel for media launch items.
    /// </summary>
    public partial class MediaLaunchItemViewModel : LaunchItemViewModelBase, IMediaLaunchItemViewModel
    {
        /// <summary>
        /// Creates a new instance of <see cref="MediaLaunchItemViewModel"/>.
        /// </summary>
        /// <param name="navigation">Navigation parameters used on navigates away from this view model.</param>
        /// <param name="pageType">Media page that initializes this view model.</param>
        /// <param name="contentLanguage">Content language of the media.</param>
        /// <param name="mediaCategory">Media category for the launch item.</param>
        /// <param name="imageLocatorService">Image locator service.</param>
        /// <param name="settings">User settings.</param>
        /// <param name="mepsUnit">Meps unit service.</param>
        public MediaLaunchItemViewModel(INavigation navigation,
            MediaPage pageType,
            Language contentLanguage,
            IMediaCategory mediaCategory = null,
            IImageLocatorService imageLocatorService = null,
            ISettings settings = null,
            IMepsUnit mepsUnit = null
        ) : base(null)
        {
            // Navigation and content language are required because NavigateAsync uses them; the
            // other dependencies may be null.
            Requires.NotNull(navigation, nameof(navigation));
            Requires.NotNull(contentLanguage, nameof(contentLanguage));

            _navigation = navigation;
            _mediaCategory = mediaCategory;
            PageType = pageType;
            ImageIsVisible = true;

            // Injected services are used when given, otherwise they are resolved from the service
            // locator.
            _settings = settings ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<ISettings>();
            _mepsUnit = mepsUnit ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IMepsUnit>();
            _contentLanguage = contentLanguage;

            // Load media category image when specified.
            if (_mediaCategory != null)
            {
                // Locate image for media launch item.
                imageLocatorService = imageLocatorService ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IImageLocatorService>();

                // The lookup runs on the default scheduler so the constructor returns at once;
                // ObserveOn brings the result back to the main thread because ImageSource is bound
                // to the view.
                Observable.FromAsync(() =>
                    {
                        return imageLocatorService.LocateImageAsync(
                            mediaCategory,
                            TileImage.LaunchItem
                        );
                    }, Scheduler.Default)
                .Take(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(uri =>
                {
                    // A null uri yields a stream-based source whose factory returns null, while a
                    // failed lookup falls to the error handler and gets the invalid-image source
                    // instead.
                    ImageSource = (uri != null) ? ImageSource.FromUri(uri) : ImageSource.FromStream(() => null);
                },
                ex =>
                {
                    // Any exception from the lookup ends the sequence here, so the tile always
                    // settles on some image rather than staying blank.
                    this.ImageSource = this.InvalidImageSource();
                });
            }

            // Title is set after the fields above because GetTitle reads _mediaCategory and
            // PageType; with no category and a Video page type it throws, so such a tile cannot be
            // built.
            Title = GetTitle();
        }

        /// <summary>
        /// Navigate to a media page.
        /// </summary>
        protected override Task NavigateAsync()
        {
            // Only the Video page receives the category, settings and meps unit; a Video tile
            // created without a category passes null to MediaVideoViewModel.
            switch (PageType)
            {
                case MediaPage.Video:
                    var mediaVideoViewModel = new MediaVideoViewModel(_contentLanguage, _mediaCategory, _settings, _mepsUnit);
                    return _navigation.PushAsync(new MediaVideoPage(mediaVideoViewModel));
                case MediaPage.WhatsNew:
                    var mediaWhatsNewViewModel = new MediaWhatsNewViewModel(_contentLanguage);
                    return _navigation.PushAsync(new MediaWhatsNewPage(mediaWhatsNewViewModel));
                case MediaPage.Downloaded:
                    var mediaDownloadViewModel = new MediaDownloadedViewModel();
                    return _navigation.PushAsync(new MediaDownloadedPage(mediaDownloadViewModel));
                case MediaPage.PendingUpdates:
                    var mediaPendingUpdatesViewModel = new MediaPendingUpdatesViewModel();
                    return _navigation.PushAsync(new MediaPendingUpdatesPage(mediaPendingUpdatesViewModel));
                default:
                    // Any other page type fails here, at tap time.
                    throw new ArgumentException("Unsupported page type.");
            }
        }

        /// <summary>
        /// Gets the title for the launch item based on the media page type and media category.
        /// </summary>
        /// <returns>Title for the page.</returns>
        private string GetTitle()
        {
            // When there is a media category, use the name of the category as the title.
            if (_mediaCategory != null)
            {
                // The category name wins over the page type, so a Video tile shows its category's
                // name.
                return _mediaCategory.Name;
            }

            switch (PageType)
            {
                case MediaPage.WhatsNew:
                    return AppResources.navigation_whats_new;
                case MediaPage.Downloaded:
                    return AppResources.label_downloaded;
                case MediaPage.PendingUpdates:
                    return AppResources.label_pending_updates;
                default:
                    throw new ArgumentException("Unsupported shell type.");
            }
        }
    }
}
