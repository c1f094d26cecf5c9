/*
 * Lists the Bible editions in the library, one per language, so the user can pick a language.
 * LoadChildrenAsync fetches the Bible publications, sets the search hint, and turns each
 * publication into an item view model through the asynchronous factory in _toViewModel. It then
 * sorts the items by language name and preselects the one whose key matches the key given at
 * construction. Selecting an item runs through that item's own language-selection step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Prism.Events;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.PubMedia;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
    public partial class BibleLanguageSelectorViewModel
        : FilterableCollectionViewModel<ILibraryPublicationItemViewModel>
    {
        private readonly IPublicationKey _publicationKey;
        private readonly ILibraryItemService _libraryItemService;

        public BibleLanguageSelectorViewModel(
            IPublicationKey publicationKey,
            ILibraryItemService libraryItemService,
            IPublicationCollection publicationCollection,
            IMediaCollection mediaCollection,
            ICatalogService catalogService,
            ICatalogRemoteApiService catalogRemoteApiService,
            IPubMediaClient pubMediaClient,
            ILibraryInstallationService libraryInstallationService,
            IImageLocatorService imageLocatorService,
            IMepsUnit mepsUnit,
            IBibleService bibleService,
            IEventAggregator eventAggregator,
            IConnectivity connectivity,
            IPopularityContest popularityContest)
        {
            _publicationKey = publicationKey;
            _libraryItemService = libraryItemService;
            // Wraps the factory's Task as an observable so LoadChildrenAsync can build the list
            // with Rx operators, and captures every service the items need.
            _toViewModel =
                item => LibraryPublicationItemViewModel.CreateForLanguageAsync(
                    item,
                    publicationCollection,
                    mediaCollection,
                    catalogService,
                    catalogRemoteApiService,
                    pubMediaClient,
                    libraryInstallationService,
                    imageLocatorService,
                    mepsUnit,
                    bibleService,
                    eventAggregator,
                    connectivity,
                    popularityContest).ToObservable();
        }

        protected override async Task<IEnumerable<ILibraryPublicationItemViewModel>> LoadChildrenAsync()
        {
            var libraryPublications = await _libraryItemService.GetLibraryPublicationItemsAsync(PublicationType.Bible);
            // The {count} placeholder takes the number of publications found, so eight Bibles put
            // 8 in the hint.
            SearchHintText = AppResources.search_prompt_languages.Replace("{count}", libraryPublications.Count.ToString());

            // Concat subscribes to one factory observable at a time in source order, ToList
            // gathers the results, and awaiting yields that single list sorted by language name.
            // Punctuation is stripped before the ordinal comparison, so leading marks do not
            // decide the order.
            var children = await libraryPublications
                .Select(_toViewModel)
                .Concat()
                .ToList()
                .Select(
                    list => list
                        .OrderBy(item => item.LanguageName, Comparer<string>.Create(
                            (t1, t2) =>
                            string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation()))));

            // SelectedChild stays null when no item has the same publication key.
            SelectedChild = children.FirstOrDefault(IsLibraryPublicationSelected);

            return children;
        }

        protected override Task OnSelectedAsync(ILibraryPublicationItemViewModel childViewModel)
        {
            // The base selection handling is passed to the item as a delegate instead of being
            // called here, so it runs inside the item's language-selection step.
            return childViewModel.OnLanguageSelectedAsync(() => base.OnSelectedAsync(childViewModel));
        }

        private bool IsLibraryPublicationSelected(LibraryPublicationItemViewModel q)
        {
            return q.PublicationKey.Equals(_publicationKey);
        }
    }
}
