/*
 * Lists the publications that contain one Bible book, one entry per language, so the user can pick
 * another language edition. Loading asks the library service for the matching items, puts their
 * count into the search hint, builds the language view models and preselects the entry whose key
 * equals the current publication. Picking an entry hands control to that entry's own
 * language-selection step, which receives the base selection as a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommonServiceLocator;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Forms.Services.Navigation.NavStack.Args;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.Forms.ViewModels.Bible {
    public class BibleBookLanguageSelectorViewModel : FilterableCollectionViewModel<ILibraryPublicationItemViewModel> {
        private readonly IPublicationKey _publicationKey;
        private readonly int _bookNumber;
        private readonly ILibraryItemService _libraryItemService;
        /// <summary>
        /// The service argument is optional; when it is null, the service is resolved from the
        /// service locator, so callers and tests can inject their own. The book number must be
        /// positive.
        /// </summary>
        public BibleBookLanguageSelectorViewModel(IPublicationKey publicationKey, int bibleBookNumber, ILibraryItemService libraryItemService = default) {
            Validation.Requires.NotNull(publicationKey, nameof(publicationKey));
            Validation.Requires.Argument(bibleBookNumber > 0, nameof(bibleBookNumber), $"Bible book number must be valid.");
            _publicationKey = publicationKey;
            _bookNumber = bibleBookNumber;
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
        }

        protected override async Task<IEnumerable<ILibraryPublicationItemViewModel>> LoadChildrenAsync() {
            var items = await _libraryItemService.GetLibraryPublicationItemsContainingBibleBookAsync(_bookNumber);
            // The hint shows the raw item count: for example, 12 items give the languages prompt
            // with {count} replaced by 12.
            SearchHintText = AppResources.search_prompt_languages.Replace("{count}", items.Count.ToString());
            var models = await LibraryItemEx.CreateLanguageViewModelsAsync(items);
            // FirstOrDefault leaves SelectedChild null when no entry has the current publication
            // key, so nothing is preselected.
            SelectedChild = models.FirstOrDefault(q => q.PublicationKey.Equals(_publicationKey));
            return models;
        }

        // User selects the publication
        protected override Task OnSelectedAsync(ILibraryPublicationItemViewModel childViewModel) => childViewModel.OnLanguageSelectedAsync(() => base.OnSelectedAsync(childViewModel));
    }
}
