/*
 * Builds the language list for a Bible picker by merging Bibles from the current catalog with
 * locally held publication cards, keyed by publication key. The loaded view models become the
 * filterable children, and the prior key picks the initial selection. Later picks from the list
 * are passed to the Bible service as the current Bible. The subscription that reacts to picks and
 * the key-to-view-model map are both created inside the load.
 */
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Library;
using ReactiveUI;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Meps.JWPub;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.RenreRix.Catalog;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public class BibleLanguageSelectorViewModel :
        FilterableCollectionViewModel<IPublicationLanguageItemViewModel>,
        IBibleLanguageSelectorViewModel
    {
        /// <summary>
        /// May be null, in which case nothing is preselected after loading.
        /// </summary>
        readonly IPublicationKey _publicationKey;
        readonly ICatalogClient _catalogClient;
        readonly IBibleService _bibleService;
        readonly ILibraryItemViewModelGenerator _viewModelGenerator;
        readonly IPublicationCollection _publicationCollection;

        public BibleLanguageSelectorViewModel(
            IPublicationKey publicationKey,
            ICatalogClient catalogClient,
            IBibleService bibleService,
            ILibraryItemViewModelGenerator libraryItemViewModelGenerator,
            IPublicationCollection publicationCollection)
        {
            _publicationKey = publicationKey;

            _catalogClient = catalogClient;
            _bibleService = bibleService;
            _viewModelGenerator = libraryItemViewModelGenerator;
            _publicationCollection = publicationCollection;
        }

        public string Title => AppResources.action_languages;
        /// <summary>
        /// Returns this instance, so the view filters and selects over the same children this class
        /// loads.
        /// </summary>
        public IFilterableCollectionViewModel<IPublicationLanguageItemViewModel> Languages => this;

        protected override async Task<IEnumerable<IPublicationLanguageItemViewModel>> LoadChildrenAsync()
        {
            // The catalog side takes one snapshot each of the catalog, its languages and each
            // set's Bibles, and ToList gathers those pairs into one list. Concat starts the local
            // card query only after that list completes, and the query also yields one list.
            // Take(2) and ToList collect both lists, Union merges them in order, and GroupBy keeps
            // the first entry per key, so a catalog entry wins over a local card with the same
            // key. For example, catalog keys A and B plus local keys B and C give A and B from the
            // catalog and C from the local cards.
            var viewModels = await
                _catalogClient
                    .CurrentCatalog
                    .Take(1)
                    .SelectMany(catalog => catalog.Languages.Take(1))
                    .SelectMany(languages => languages)
                    .SelectMany(languageSet => languageSet.Bibles.Take(1))
                    .Select(bibles => bibles.Select(bible => bible.Publication).ToList())
                    .SelectMany(pubs => pubs)
                    .Select(pub =>
                        (key: pub.GetPublicationKey(), vm: _viewModelGenerator.CreatePublicationLanguage(pub)))
                    .ToList()
                    .Concat(
                        Observable.FromAsync(() =>
                            _publicationCollection
                                .GetPublicationCardsAsync(PublicationType.FromValue(1)))
                            .Select(bibles => bibles
                                .Select(bible =>
                                    (key: (IPublicationKey)bible.PublicationKey,
                                        vm: _viewModelGenerator.CreatePublicationLanguage(bible)))))
                    .Take(2)
                    .ToList()
                    .Select(groups => groups.Aggregate((aggregate, group) => aggregate.Union(group)))
                    .Select(entries => entries
                        .GroupBy(entry => entry.key)
                        .Select(group => group.First()))
                    .Select(entries => entries.ToDictionary(entry => entry.key, entry => entry.vm))
                    .FirstAsync();

            // Fills the "{count}" placeholder with the number of distinct keys, so three merged
            // entries give a hint showing 3.
            SearchHintText =
                AppResources.search_prompt_languages.Replace("{count}",viewModels.Count.ToString());

            // The previous key is looked up with the dictionary indexer, so a non-null key is
            // expected to be among the loaded keys.
            SelectedChild = _publicationKey != null ? viewModels[_publicationKey] : null;
            // Maps the picked view model back to its key by reference equality over the
            // dictionary, so only instances created in this load will match. A Bible not
            // installed yet is downloaded first and made current once it is installed.
            this.SelectedViewModelChangeEvents
                .Select(change => change.SelectedViewModel)
                .Where(selected => selected != null)
                .SelectMany(selectedBible => selectedBible.Publication.VisualState != LibraryItemVisualState.NotInstalled
                    ? Observable.Return(selectedBible)
                    : selectedBible.Publication.Select.Execute()
                        .SelectMany(_ => selectedBible.Publication.WhenAnyValue(publication => publication.VisualState))
                        .FirstAsync(state => state != LibraryItemVisualState.Downloading && state != LibraryItemVisualState.Installing)
                        .Select(_ => selectedBible))
                .SelectMany(selectedBible =>
                    _bibleService.SetCurrentBibleAsync(viewModels.First(entry => entry.Value == selectedBible).Key))
                .Subscribe();
            // Orders by language name after StripPunctuation, using ordinal comparison, so the
            // order follows character codes rather than culture rules.
            return viewModels.Values.OrderBy(item => item.LanguageName,
                Comparer<string>.Create((t1, t2) =>
                    string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation())));
        }
    }
}
