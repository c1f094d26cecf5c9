/*
 * Creates language selector view models. Bible selectors are built from a publication key, with a
 * book number for the per-book variant. The publication selector is built from a catalog entry,
 * and the two browser selectors from the current language number.
 */
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.RenreRix.Catalog;

namespace Bradano.RenreRix.App.Services.Library
{
    public interface ILanguageSelectorGenerator
    {
        IBibleLanguageSelectorViewModel CreateBibleLanguageSelector(IPublicationKey publicationKey);
        IBibleLanguageSelectorViewModel CreateBibleBookLanguageSelector(IPublicationKey publicationKey, int bookNumber);
        IPublicationLanguageSelectorViewModel CreatePublicationLanguageSelector(ICatalogPublication catalogPublication);
        ILanguageSelectorViewModel CreateMediaBrowserLanguageSelector(int currentLanguage);
        ILanguageSelectorViewModel CreatePublicationsBrowserLanguageSelector(int currentLanguage);
    }
}
