/*
 * Builds the list of browser languages shown in the language picker, labels each language in the
 * app's current display language, sorts the list by that label and preselects the language whose
 * id was passed in. Each built item reports its own selection back through its Select stream, and
 * Languages exposes this same instance as the filterable collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class BrowserLanguageSelectorViewModel : FilterableCollectionViewModel<ILanguageViewModel>,
        ILanguageSelectorViewModel
    {
        public string Title { get; } = AppResources.action_languages;

        private readonly IBrowserLanguageProvider _languageProvider;
        private readonly Bradano.RenreRix.Meps.Unit.IMepsUnit _mepsUnit;
        /// <summary>
        /// Compared with each built item's LanguageId to choose the initial selection.
        /// </summary>
        private readonly int _currentLanguage;

        public BrowserLanguageSelectorViewModel(
            IBrowserLanguageProvider languageProvider,
            int currentLanguage,
            Bradano.RenreRix.Meps.Unit.IMepsUnit mepsUnit)
        {
            _languageProvider = languageProvider ??
                                throw new ArgumentNullException(nameof(languageProvider));
            _mepsUnit = mepsUnit ?? throw new ArgumentNullException(nameof(mepsUnit));
            _currentLanguage = currentLanguage;
        }

        /// <summary>
        /// Returning this means filtering and selection done through Languages act on this same
        /// view model.
        /// </summary>
        public IFilterableCollectionViewModel<ILanguageViewModel> Languages => this;

        protected override async Task<IEnumerable<ILanguageViewModel>> LoadChildrenAsync()
        {
            // Materialized once, so the count used in the hint and the projection below read the
            // same snapshot.
            var languages = (await _languageProvider.GetLanguagesAsync()).ToList();
            // The count includes null entries that are dropped below; for example, 12 returned
            // with one null still shows 12.
            SearchHintText = AppResources.search_prompt_languages.Replace(
                "{count}",
                languages.Count.ToString());

            // Determine the display language for localized language names.
            // Use English names when the app is in English.
            var currentLocale = _mepsUnit.GetLanguage(int.Parse(AppResources.meps_language_id))?.Id ?? 0;
            // If GetLanguage returns null, the ?? 0 also yields 0, so an unresolved resource id
            // falls back to English names too.
            bool useEnglishNames = currentLocale == 0;

            // Fetch all localized language names at once
            var localizedNames = useEnglishNames
                ? null
                : _mepsUnit.GetAllLocalizedLanguageNames((int)currentLocale);

            var result = languages
                .Where(lang => lang != null)
                .Select(lang =>
                {
                    // Get localized name if available, otherwise use English name
                    string localizedName;
                    // Any one of three cases uses EnglishName: English mode, no dictionary, or the
                    // language id missing from it; for example, an id of 5 that is absent from the
                    // dictionary shows the English name.
                    if (useEnglishNames || localizedNames == null ||
                        !localizedNames.TryGetValue((int)lang.Id, out localizedName))
                    {
                        localizedName = lang.EnglishName;
                    }

                    var languageVm = new LanguageViewModel(lang, localizedName);
                    // The closure captures this exact instance, so selecting it through its Select
                    // stream makes it SelectedChild.
                    languageVm.Select.Subscribe(_ => SelectedChild = languageVm);
                    return (ILanguageViewModel) languageVm;
                })
                .OrderBy(vm => vm.LocalizedName)
                .ToList();

            // result is materialized once, so the preselected instance is one of those returned.
            // No match leaves the selection null.
            SelectedChild = result.FirstOrDefault(q => q.LanguageId == _currentLanguage);

            return result;
        }
    }
}
