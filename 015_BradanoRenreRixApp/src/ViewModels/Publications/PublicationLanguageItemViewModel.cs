/*
 * Builds one row of a publication's language list: the publication key, a localized language name,
 * the title in that language, a size label and a lowercase search key. Two factories feed the
 * private constructor, one from a sideloaded card and one from a catalog entry. Both resolve the
 * language through mepsUnit and build the search key the same way; they differ only in where the
 * key, size and symbol come from.
 */
using System;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public sealed class PublicationLanguageItemViewModel : IPublicationLanguageItemViewModel
        , ISearchable<string>
    {
        public string LanguageName { get; }
        public string VernacularPublicationName { get; }
        public string FileSizeLabel { get; }
        /// <summary>
        /// Lowercase, space-separated text matched when the list is filtered.
        /// </summary>
        public string SearchKey { get; }
        public IPublicationItemViewModel Publication { get; }
        public IPublicationKey PublicationKey { get; }

        private PublicationLanguageItemViewModel(IPublicationKey publicationKey, string languageName, string vernacularName, int size, string searchKey, IPublicationItemViewModel publication = null)
        {
            PublicationKey = publicationKey;
            LanguageName = languageName;
            VernacularPublicationName = vernacularName;
            // The byte count is kept only as this label and is not exposed as a number.
            FileSizeLabel = FileSize.GetLabel(size);
            Publication = publication;
            SearchKey = searchKey;
        }

        /// <summary>
        /// For a locally stored publication, the row shows the card's short title and its expanded
        /// size.
        /// </summary>
        public static PublicationLanguageItemViewModel FromSideloadedPublication(
            IPublicationCard card,
            IPublicationItemViewModel publication,
            IMepsUnit mepsUnit
        )
        {
            var language = mepsUnit.GetLanguage(card.PublicationKey.MepsLanguage);
            var languageName = mepsUnit.GetLocalizedUiLanguageName(language);

            // The search key joins language name, title, short title and key symbol, and null
            // parts concatenate as empty text. For Spanish, "Annual Guide", "Guide" and "ag" the
            // key is "spanish annual guide guide ag".
            return new PublicationLanguageItemViewModel(
                card.PublicationKey,
                languageName,
                card.ShortTitle,
                (int)card.ExpandedSize,
                languageName.ToLower() + " "
                + publication.Title?.ToLower()
                + " " + publication.ShortTitle?.ToLower()
                + " " + (card.PublicationKey.KeySymbol?.ToLower() ?? string.Empty),
                publication: publication
            );
        }

        public static PublicationLanguageItemViewModel FromCatalogedPublication(
            Bradano.Meps.RenreRix.Catalog.ICatalogPublication catalogItem,
            IPublicationItemViewModel publication,
            IMepsUnit mepsUnit
        )
        {
            var language = mepsUnit.GetLanguage((int)catalogItem.MepsLanguageId);
            var languageName = mepsUnit.GetLocalizedUiLanguageName(language);

            return new PublicationLanguageItemViewModel(
                catalogItem.GetPublicationKey(),
                languageName,
                catalogItem.ShortTitle,
                (int)catalogItem.Size,
                languageName.ToLower() + " "
                + publication.Title?.ToLower()
                + " " + publication.ShortTitle?.ToLower()
                + " " + (catalogItem.KeySymbol?.ToLower() ?? string.Empty),
                publication: publication
            );
        }

        public void Dispose()
        {
            // Both factories pass a publication, so rows built through them have one to dispose.
            Publication.Dispose();
        }
    }
}
