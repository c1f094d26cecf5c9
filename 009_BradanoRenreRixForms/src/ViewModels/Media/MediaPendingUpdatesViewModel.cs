using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Xamarin.Forms;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    /// <summary>
    /// A view model for a media pending updates
    /// </summary>
    public class MediaPendingUpdatesViewModel :
        CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>,
        IMediaPendingUpdatesViewModel
    {
        private readonly ILibraryItemService _libraryItemService;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="libraryItemService">Optional library item service. A service is provided if null</param>
        /// <param name="libraryInstallationService">Optional library installation service. A service is provided if null</param>
        public MediaPendingUpdatesViewModel(ILibraryItemService libraryItemService = null,
                                            ILibraryInstallationService libraryInstallationService = null)
        {
            // Each service falls back to the service locator when it is not passed in, so the
            // locator must be configured before this view model is built without arguments.
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
            (libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>())
                .InstallationStatusUpdates
                .Where(update => update.Request.ItemType == InstallationItem.JwpubMedium &&
                                    (update.Status == InstallationStatus.Completed ||
                                        update.Status == InstallationStatus.ToBeInstalled))
                .Select(_ =>
                        {
                            // CanLoad is set back to true before reloading so that a finished
                            // install or a newly queued update always refreshes the list, whatever
                            // state the previous load left it in.
                            CanLoad = true;
                            // The reload task is returned by Select but never awaited by the empty
                            // Subscribe, so several status updates arriving close together can
                            // start overlapping loads.
                            return TryLoadingAsync();
                        })
                .Subscribe()
                .DisposeWith(Disposables);

            Title = Bradano.RenreRix.App.Strings.AppResources.label_pending_updates;
            EmptyStateLabel = Bradano.RenreRix.App.Strings.AppResources.messages_no_pending_updates;
        }

        /// <summary>
        /// The page title
        /// </summary>
        public string Title { get; }

        /// <summary>
        /// The empty state label
        /// </summary>
        public string EmptyStateLabel { get; }

        /// <summary>
        /// Loads an enumerable collection of <see cref="ListGroup{ILibraryItemViewModel}"/>
        /// </summary>
        /// <returns>An enumerable collection of <see cref="ListGroup{ILibraryItemViewModel}"/></returns>
        protected override async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
        {
            // Phones use the compact tile size and every other idiom uses the regular size, so the
            // tiles fit the narrower layout.
            SizeF size = Device.Idiom == TargetIdiom.Phone
                             ? TileImage.LibraryItemCompact
                             : TileImage.LibraryItem;

            // Create the library items sub pages
            var pages = new List<ListGroup<ILibraryItemViewModel>>();
            var mediaItems = await _libraryItemService.GetLibraryItemsPendingUpdateAsync<ILibraryMediaItem>()
                                                      .ConfigureAwait(false);
            // When nothing is pending, no group is added and the empty list lets the view show
            // EmptyStateLabel instead of an empty group header.
            if (mediaItems.Any())
            {
                var page = await mediaItems.CreateViewModelsAsync(size)
                                           .ConfigureAwait(false);
                // All pending items go into a single untitled group.
                pages.Add(new ListGroup<ILibraryItemViewModel>(page));
            }

            return pages;
        }
    }
}
