/*
 * Lists the Bible editions that contain one given book, lets the user pick one, and makes that
 * pick the current Bible. Editions from the current catalog and from the publication collection
 * are merged into one dictionary keyed by publication key. Loading then sets the search hint,
 * preselects the edition whose key was passed in, and subscribes to selection changes so they are
 * forwarded to the Bible service. Children are returned ordered by language name with punctuation
 * ignored.
 */
using System;
using System.Linq;
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.Services.Catalog;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Services.Library;
using System.Reactive.Linq;
using Bradano.RenreRix.Core.Primitives;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public class BibleBookLanguageSelectorViewModel : FilterableCollectionViewModel<IPublicationLanguageItemViewModel>, IBibleLanguageSelectorViewModel
    {
        readonly IPublicationKey _publicationKey;
        readonly int _bookNumber;
        private readonly ICatalogClient _catalogClient;
        private readonly IBibleService _bibleService;
        private readonly ILibraryItemViewModelGenerator _viewModelGenerator;
        private readonly IPublicationCollection _publicationCollection;

        public string Title { get; } = Strings.AppResources.action_languages;

        public BibleBookLanguageSelectorViewModel(IPublicationKey publicationKey,
                                                  int bibleBookNumber,
                                                  ICatalogClient catalogClient,
                                                  IBibleService bibleService,
                                                  ILibraryItemViewModelGenerator libraryItemViewModelGenerator,
                                                  IPublicationCollection publicationCollection)
        {
            // Rejects zero and negative book numbers; the number is later cast to uint, and this
            // check keeps that cast from wrapping.
            if (bibleBookNumber <= 0)
                throw new ArgumentException(nameof(bibleBookNumber), "Bible book number must be valid.");

            _publicationKey = publicationKey ?? throw new ArgumentNullException(nameof(publicationKey));
            _bookNumber = bibleBookNumber;
            _catalogClient = catalogClient ?? throw new ArgumentNullException(nameof(catalogClient));
            _bibleService = bibleService ?? throw new ArgumentNullException(nameof(bibleService));
            _viewModelGenerator = libraryItemViewModelGenerator ?? throw new ArgumentNullException(nameof(libraryItemViewModelGenerator));
            _publicationCollection = publicationCollection ?? throw new ArgumentNullException(nameof(publicationCollection));
        }

        /// <summary>
        /// Returns this instance, so the filtering and selection it exposes are this view model's
        /// own.
        /// </summary>
        public IFilterableCollectionViewModel<IPublicationLanguageItemViewModel> Languages => this;

        protected async override Task<IEnumerable<IPublicationLanguageItemViewModel>> LoadChildrenAsync()
        {
            // Take(1) reads only the current catalog snapshot, and ToList packs its editions into
            // one list so Concat can append the collection's editions as a second list. Union
            // joins the two lists with the catalog list first, so GroupBy followed by First keeps
            // the catalog entry for a key found in both. For example, catalog keys A and B plus
            // collection keys B and C give A, B from the catalog, and C.
            var viewModels = await _catalogClient.CurrentCatalog
                .Take(1)
                .SelectMany(catalog => catalog.GetBiblesContainingBook((uint)_bookNumber))
                .Select(bibles => bibles.Select(bible => bible.Publication).ToList())
                .SelectMany(pubs => pubs)
                .Select(pub => (CatalogEx.GetPublicationKey(pub), _viewModelGenerator.CreatePublicationLanguage(pub)))
                .ToList()
                .Concat(Observable.FromAsync(() => _publicationCollection.GetPublicationCardsContainingBibleBookAsync(_bookNumber))
                        .Select(bibles => bibles.Select(bible => (bible.PublicationKey, _viewModelGenerator.CreatePublicationLanguage(bible)))))
                .Take(2)
                .ToList()
                .Select(groups => groups.Aggregate((aggregate, group) => aggregate.Union(group)))
                .Select(entries => entries.GroupBy(entry => entry.Item1).Select(group => group.First())) // Filter dupes
                .Select(entries => entries.ToDictionary(entry => entry.Item1, entry => entry.Item2))
                .FirstAsync();

            // Fills {count} with the number of distinct editions, such as 3 in the example above.
            SearchHintText = (Strings.AppResources.search_prompt_languages).Replace("{count}", viewModels.Count.ToString());

            // The key passed to the constructor must be among the merged editions, or this indexer
            // throws.
            SelectedChild = viewModels[_publicationKey];

            // A null selection is ignored; otherwise the selected item is mapped back to its key
            // by reference comparison against the dictionary values.
            this.SelectedViewModelChangeEvents.Select(change => change.SelectedViewModel)
                .Where(selected => selected != null)
                .SelectMany(async (selectedBible) => await _bibleService.SetCurrentBibleAsync(viewModels.First(entry => entry.Value == selectedBible).Key))
                .Subscribe();

            // The comparison is ordinal after stripping punctuation, so order follows character
            // codes and is case-sensitive.
            return viewModels.Values.OrderBy(item => item.LanguageName, Comparer<string>.Create((t1, t2) => string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation())))
                                    .ToList();
        }
    }
}
