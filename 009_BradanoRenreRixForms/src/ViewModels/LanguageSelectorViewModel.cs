/*
 * Builds the language list for the picker. It fetches the languages available for the chosen
 * filter, names each one in the app's UI language, sorts them by that name and preselects the
 * current content language. The base class calls LoadChildrenAsync and turns the result into its
 * child list.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.MepsUnit;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Core.Linq;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;
using CSLocator = CommonServiceLocator.ServiceLocator;

namespace Bradano.RenreRix.Forms.ViewModels
{
    public class LanguageSelectorViewModel : FilterableCollectionViewModel<ILanguageViewModel>
    {
        private readonly LanguageSelectorFilter _languageSelectorFilter;
        private readonly ILibraryItemService _libraryItemService;
        private readonly IMepsUnit _mepsUnit;
        private readonly LanguageId _currentLanguage;

        public LanguageSelectorViewModel(
            LanguageSelectorFilter languageSelectorFilter,
            LanguageId currentLanguage,
            ILibraryItemService libraryItemService = null,
            IMepsUnit mepsUnit = null)
        {
            _languageSelectorFilter = languageSelectorFilter;
            _currentLanguage = currentLanguage;
            _libraryItemService = libraryItemService ?? CSLocator.Current.GetInstance<ILibraryItemService>();
            _mepsUnit = mepsUnit ?? CSLocator.Current.GetInstance<IMepsUnit>();
        }

        protected override async Task<IEnumerable<ILanguageViewModel>> LoadChildrenAsync()
        {
            IEnumerable<Language> availableLanguages;
            switch (_languageSelectorFilter)
            {
                case LanguageSelectorFilter.All:
                    availableLanguages = await _libraryItemService.GetAvailableLanguagesAsync();
                    break;
                case LanguageSelectorFilter.Media:
                    availableLanguages = await _libraryItemService.GetAvailableMediaLanguagesAsync();
                    break;
                case LanguageSelectorFilter.Publications:
                    availableLanguages = await _libraryItemService.GetAvailablePublicationLanguagesAsync();
                    break;
                default:
                    throw new System.InvalidOperationException("Invalid enum value passed for LanguageSelectorFilter");
            }

            // Count() enumerates the available languages; with 240 of them, {count} in the prompt
            // becomes 240.
            SearchHintText = Bradano.RenreRix.App.Strings.AppResources.search_prompt_languages.Replace("{count}", availableLanguages.Count().ToString());

            // The UI language comes from a numeric id stored as a string resource; int.Parse
            // throws if that string is not an integer.
            var selectedLanguage = _mepsUnit.GetLanguage(int.Parse(Bradano.RenreRix.App.Strings.AppResources.meps_language_id));
            
            var useEnglishNames = selectedLanguage.Id == LanguageId.English;
            var localizedNames = useEnglishNames
                ? null
                : _mepsUnit.GetAllLocalizedLanguageNames((int) selectedLanguage.Id);

            // Each language shows its localized name. It falls back to EnglishName when the UI
            // language is English, when no name table was returned, or when the table lacks that
            // id.
            var languages =
                from lang in availableLanguages
                let localizedName = useEnglishNames || localizedNames == null || !localizedNames.TryGetValue((int)lang.Id, out var value) ? lang.EnglishName : value
                orderby localizedName
                select new LanguageViewModel(lang, localizedName);

            // The query is deferred, so FirstOrDefault and the base class each run it and get
            // separate LanguageViewModel objects. The preselected item is still found in the
            // loaded list because LanguageViewModel.Equals compares Language references. The base
            // class holds back this selection, made while loading, until the list arrives.
            SelectedChild = languages.FirstOrDefault(q => q.Language.Id == _currentLanguage);

            return languages;
        }
    }
}
