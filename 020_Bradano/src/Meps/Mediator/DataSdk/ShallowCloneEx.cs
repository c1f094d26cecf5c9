/*
 * Builds detached copies of stored Language, Category and MediaItem objects by copying each
 * property into a new instance. Category and MediaItem clones also copy their image records.
 * Category clones its subcategories recursively, so a whole category tree is copied.
 */
using System.Linq;
using Bradano.Meps.Mediator.Data;

namespace Bradano.Meps.Mediator.DataSdk
{
    /// <summary>
    /// Copies of stored objects that belong to no realm, so they stay readable after the realm is
    /// closed and do not change with later writes; linked objects and lists are copied too.
    /// </summary>
    internal static class ShallowCloneEx
    {
        internal static Language ShallowClone(this Language language) => new Language
        {
            Symbol = language.Symbol,
            ETag = language.ETag,
            IsLanguagePair = language.IsLanguagePair,
            IsRtl = language.IsRtl,
            IsSignLanguage = language.IsSignLanguage,
            Locale = language.Locale,
            Name = language.Name,
            Vernacular = language.Vernacular,
        };

        internal static Category ShallowClone(this Category category)
        {
            // A null image record or language stays null because of the ?. calls.
            var clone = new Category
            {
                Key = category.Key,
                Name = category.Name,
                Type = category.Type,
                PersistedImages = category.PersistedImages?.ShallowClone(),
                PersistedLanguage = category.PersistedLanguage?.ShallowClone(),
            };
            // The media keys and subcategories are added to the clone's own lists, not set by
            // assigning the original lists.
            foreach (var key in category.Media)
            {
                clone.Media.Add(key);
            }
            foreach (var subcategory in category.PersistedSubcategories)
            {
                // Each subcategory is cloned in turn, along with its own media and subcategories.
                clone.PersistedSubcategories.Add(subcategory.ShallowClone());
            }
            return clone;
        }

        /// <summary>
        /// ToList copies the checksums into a new list, which is passed to the constructor. Every
        /// other property is assigned from the original.
        /// </summary>
        internal static MediaItem ShallowClone(this MediaItem item) => new MediaItem(item.PersistedChecksums.ToList())
        {
            CompoundKey = item.CompoundKey,
            DocumentId = item.DocumentId,
            Duration = item.Duration,
            FirstPublished = item.FirstPublished,
            IsConventionRelease = item.IsConventionRelease,
            IssueDate = item.IssueDate,
            LanguageAgnosticNaturalKey = item.LanguageAgnosticNaturalKey,
            LanguageSymbol = item.LanguageSymbol,
            NaturalKey = item.NaturalKey,
            PersistedImages = item.PersistedImages?.ShallowClone(),
            PersistedType = item.PersistedType,
            PrimaryCategory = item.PrimaryCategory,
            PubSymbol = item.PubSymbol,
            Title = item.Title,
            Track = item.Track,
        };

        /// <summary>
        /// Copies the URLs of all three shapes in both their sized and full-size forms. It is
        /// private because only the clones above call it.
        /// </summary>
        private static RealmImages ShallowClone(this RealmImages images) => new RealmImages
        {
            SquareImageUrl = images.SquareImageUrl,
            SquareFullSizeImageUrl = images.SquareFullSizeImageUrl,
            WideImageUrl = images.WideImageUrl,
            WideFullSizeImageUrl = images.WideFullSizeImageUrl,
            ExtraWideImageUrl = images.ExtraWideImageUrl,
            ExtraWideFullSizeImageUrl = images.ExtraWideFullSizeImageUrl,
        };
    }
}
