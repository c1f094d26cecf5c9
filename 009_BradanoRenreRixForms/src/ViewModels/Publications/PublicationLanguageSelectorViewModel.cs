/*
 * Lists every language edition of one publication so the user can pick one. Loading fetches the
 * language-agnostic items for the key and root symbol, puts their count into the search hint,
 * builds one child per language and preselects the child whose key matches. Picking a child lets
 * that child run its language-selection step, which then triggers the base selection. Disposal
 * disposes any children that are disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonServiceLocator;
using System.Linq;
using System.Reactive.Disposables;
using Validation;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    /// <summary>
    /// This view model provides access to the different publication languages
    /// </summary>
    public class PublicationLanguageSelectorViewModel : FilterableCollectionViewModel<ILibraryPublicationItemViewModel>, IDisposable
    {
        private readonly IPublicationKey _publicationKey;
        private readonly string _rootSymbol;
        private readonly ILibraryItemService _libraryItemService;

        public PublicationLanguageSelectorViewModel(
            IPublicationKey publicationKey,
            string rootSymbol,
            ILibraryItemService? libraryItemService = null)
        {
            Requires.NotNull(publicationKey, nameof(publicationKey));
            Requires.NotNull(rootSymbol, nameof(rootSymbol));

            _publicationKey = publicationKey;
            _rootSymbol = rootSymbol;
            // An injected service takes precedence; otherwise it is resolved from the global
            // service locator, which must be configured before construction.
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
        }

        protected override void OnDisposing()
        {
            foreach(var child in ChildViewModels)
            {
                (child as IDisposable)?.Dispose();
            }
        }

        protected override async Task<IEnumerable<ILibraryPublicationItemViewModel>> LoadChildrenAsync()
        {
            var items = await _libraryItemService.GetLanguageAgnosticLibraryItemsAsync<ILibraryPublicationItem>(
                _publicationKey,
                _rootSymbol);

            // For example, with 12 items the {count} placeholder in the localized prompt becomes
            // 12.
            SearchHintText = AppResources.search_prompt_languages.Replace("{count}", items.Count.ToString());

            var models = await items.CreateLanguageViewModelsAsync();

            // Stays null when no language edition has a key equal to the one passed to the
            // constructor.
            SelectedChild = models.FirstOrDefault(q => q.PublicationKey.Equals(_publicationKey));

            return models;
        }

        protected override Task OnSelectedAsync(ILibraryPublicationItemViewModel childViewModel)
        {
            // The child decides when selection completes, because base selection runs only when
            // the child invokes this callback.
            return childViewModel.OnLanguageSelectedAsync(() =>
                {
                    base.OnSelectedAsync(childViewModel);
                });
        }
    }
}
