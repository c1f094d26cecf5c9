/*
 * Lists downloaded publications whose catalog entry was modified more recently than the local
 * copy, in a single list group. Each time the catalog client publishes a catalog, the library
 * cards are matched against it and turned into card view models. The result is replayed, so the
 * first load and later reloads share one pipeline. Each card view model watches its own visual
 * state. Once it becomes installed or not installed, it removes itself from the group, and an
 * emptied group is removed from the collection.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog;
using LibraryPublicationCard = Bradano.RenreRix.Meps.JWPub.IPublicationCard;
using CatalogPublication = Bradano.Meps.RenreRix.Catalog.ICatalogPublication;

using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    using Strings = Bradano.RenreRix.App.Strings.AppResources;
    public class PublicationsPendingUpdatesViewModel : CollectionViewModelBase<ListGroup<IPublicationCardViewModel>>,
        IPublicationsPendingUpdatesViewModel
    {
        /// <summary>
        /// This is a connectable, one-item replay of the group set for the latest catalog. It only
        /// starts running when LoadChildrenAsync connects it.
        /// </summary>
        private readonly IConnectableObservable<IEnumerable<ListGroup<IPublicationCardViewModel>>> _children;

        public string Title { get; } = Strings.label_pending_updates;

        public string EmptyStateLabel { get; } = Strings.messages_no_pending_updates;

        public PublicationsPendingUpdatesViewModel(
            IPublicationCollection publicationCollection,
            ICatalogClient catalogClient,
            ILibraryItemViewModelGenerator viewModelGenerator)
        {
            // All three dependencies are required, and a null one throws before any pipeline is
            // built.
            if (publicationCollection == null)
                throw new ArgumentNullException(nameof(publicationCollection));

            if (catalogClient == null)
                throw new ArgumentNullException(nameof(catalogClient));

            if (viewModelGenerator == null)
                throw new ArgumentNullException(nameof(viewModelGenerator));

            // For each catalog, the cards are fetched, flattened and matched against their first
            // catalog hit. ToList waits until every card is processed, so one array holding one
            // group is emitted per catalog. For example, a card whose LastModified is earlier than
            // its catalog entry's is kept, while an equal timestamp is dropped.
            _children =
            catalogClient
                .CurrentCatalog
                .SelectMany(catalog => publicationCollection
                    .GetPublicationCardsAsync()
                        .ToObservable()
                        .Select(cards => cards.ToList()).SelectMany(cards => cards)

                        // Find the relevant catalog item (if available)
                        .SelectMany(card => catalog
                            .FindPublication(card)
                                .Take(1)
                                .Select(catalogItem => (catalogItem, card)))

                        // Only notify if a catalog item exists and it is newer than the library publication
                        .Where(item => item.catalogItem != null)
                        .Where(item => item.catalogItem.LastModified > item.card.LastModified)

                        .Select(outdatedItem =>
                        {
                            var viewModel = viewModelGenerator.CreateDownloadedPublicationCard(
                                outdatedItem.card,
                                outdatedItem.catalogItem);

                            // Single assumes the collection holds exactly one group, as built
                            // below. The group itself is removed only when its last card leaves
                            // it.
                            viewModel.ObservableForProperty(vm => vm.Publication.VisualState)
                                .Where(change => change.Value == LibraryItemVisualState.NotInstalled || change.Value == LibraryItemVisualState.Installed)
                                .Select(_ => ChildViewModels.Single())
                                .Do(group => group.Remove(viewModel))
                                .Where(group => !group.Any())
                                .Select(ChildViewModels.Remove)
                                .Subscribe();

                            return viewModel;
                        })
                        .ToList()
                        .Select(viewModels => new[] { new ListGroup<IPublicationCardViewModel>(viewModels) }))
                .Replay(1);

            // LoadChildrenAsync consumes the first emission. Every later catalog marks the
            // collection loadable again and reloads it.
            _children
                .Skip(1)
                .Do(_ => CanLoad = true)
                .SelectMany(_ => TryLoadingAsync().ToObservable())
                .Subscribe()
                .DisposeWith(Disposables);
        }

        protected override async Task<IEnumerable<ListGroup<IPublicationCardViewModel>>> LoadChildrenAsync()
        {
            // Connecting starts the catalog pipeline. FirstAsync then returns the replayed latest
            // group set, or waits for the first one.
            _children.Connect().DisposeWith(Disposables);
            return await _children.FirstAsync();
        }
    }
}
