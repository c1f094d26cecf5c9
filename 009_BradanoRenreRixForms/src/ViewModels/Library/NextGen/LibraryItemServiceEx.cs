/*
 * Builds the grouped lists of item view models that the library screens bind to, as extension
 * methods on ILibraryItemService. Each method asks the service for downloaded items in one
 * arrangement: by publication type, by popularity in either direction, or by size. It then
 * converts each list with CreateViewModelsAsync at the requested image size. Grouping by type
 * yields one titled group per key, while the others return a single untitled group. For
 * publication items, the size view re-sorts by aggregate download size, which needs the media
 * collection.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Forms.Strings;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public static class LibraryItemServiceEx
    {
        #region Methods

        /// <summary>
        /// Produces one group per publication type, in the order the service's dictionary
        /// enumerates them; an empty dictionary yields an empty list.
        /// </summary>
        internal static async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>>
            GetViewModelsByTypeAsync<TLibraryItem>(this ILibraryItemService libraryItemService,
                                                   SizeF desiredImageSize
            )
            where TLibraryItem : ILibraryItem
        {
            var groups = new List<ListGroup<ILibraryItemViewModel>>();

            IReadOnlyDictionary<PublicationType, IReadOnlyList<TLibraryItem>> grouped =
                await libraryItemService.GetDownloadedLibraryItemsGroupedByTypeAsync<TLibraryItem>();

            foreach (KeyValuePair<PublicationType, IReadOnlyList<TLibraryItem>> pair in grouped)
            {
                var group = new ListGroup<ILibraryItemViewModel>(
                    await pair.Value.CreateViewModelsAsync(desiredImageSize)
                );

                PublicationType type = pair.Key;

                // The formatted map is consulted, keyed by type.Value, only when TLibraryItem is
                // exactly ILibraryPublicationItem. A key missing from the map, or any other item
                // type, falls back to type.Name.
                group.Title = typeof(TLibraryItem) == typeof(ILibraryPublicationItem)
                    ? FormattedUIStrings.PublicationTypeMap.ContainsKey(type.Value)
                        ? FormattedUIStrings.PublicationTypeMap[type.Value]
                        : type.Name
                    : type.Name;

                groups.Add(group);
            }

            return groups;
        }

        internal static async
            Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> GetViewModelsByMostPopularAsync<TLibraryItem>(
                this ILibraryItemService libraryItemService, SizeF desiredImageSize
            )
            where TLibraryItem : ILibraryItem
        {
            // Most popular comes first because the service is asked for descending order; the
            // least-popular method below differs only in passing ascending: true.
            IReadOnlyList<TLibraryItem> popular =
                await libraryItemService.GetDownloadedLibraryItemsByPopularityAsync<TLibraryItem>(ascending: false);

            return new List<ListGroup<ILibraryItemViewModel>> {
                new ListGroup<ILibraryItemViewModel>(
                    await popular.CreateViewModelsAsync(desiredImageSize)
                )
            };
        }

        internal static async
            Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> GetViewModelsByLeastPopularAsync<TLibraryItem>(
                this ILibraryItemService libraryItemService, SizeF desiredImageSize
            )
            where TLibraryItem : ILibraryItem
        {
            IReadOnlyList<TLibraryItem> leastPopular =
                await libraryItemService.GetDownloadedLibraryItemsByPopularityAsync<TLibraryItem>(ascending: true);

            return new List<ListGroup<ILibraryItemViewModel>> {
                new ListGroup<ILibraryItemViewModel>(
                    await leastPopular.CreateViewModelsAsync(desiredImageSize)
                )
            };
        }

        internal static async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> GetViewModelsByFileSize<TLibraryItem>(
            this ILibraryItemService libraryItemService, SizeF desiredImageSize, IMediaCollection mediaCollection = null
        )
            where TLibraryItem : ILibraryItem
        {
            // The type check is exact, so the collection is required only when TLibraryItem is
            // ILibraryPublicationItem itself; other item types ignore it.
            if (typeof(TLibraryItem) == typeof(ILibraryPublicationItem) && mediaCollection == null)
            {
                throw new System.ArgumentException("Cannot be null for a ILibraryPublicationItem",
                                                   nameof(mediaCollection)
                );
            }

            var groups = new List<ListGroup<ILibraryItemViewModel>>();
            IReadOnlyList<TLibraryItem> libraryItems =
                await libraryItemService.GetDownloadedLibraryItemsBySizeAsync<TLibraryItem>();

            IReadOnlyList<TLibraryItem> ordered;

            if (typeof(TLibraryItem) == typeof(ILibraryPublicationItem))
            {
                // Size tasks for the non-media publications are started and awaited together
                // before the sort reads each item's size through Result.
                await Task.WhenAll(
                    from p in libraryItems.Where(n => !n.IsMedia).Cast<ILibraryPublicationItem>()
                    select p.GetAggregateDownloadSizeAsync(mediaCollection).Value
                );

                // The largest aggregate download size comes first. The sorted list is cast back to
                // TLibraryItem so that both branches fill the same variable.
                ordered = libraryItems.Cast<ILibraryPublicationItem>()
                                      .OrderByDescending(
                                          q => q.GetAggregateDownloadSizeAsync(mediaCollection).Value.Result
                                      )
                                      .Cast<TLibraryItem>()
                                      .ToList();
            }
            else
            {
                // Other item types keep the order returned by the service's by-size query.
                ordered = libraryItems;
            }

            var group = new ListGroup<ILibraryItemViewModel>(
                await ordered.CreateViewModelsAsync(desiredImageSize)
            );

            groups.Add(group);
            return groups;
        }

        #endregion Methods
    }
}
