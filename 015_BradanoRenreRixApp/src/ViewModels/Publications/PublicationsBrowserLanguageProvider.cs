using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.MepsUnit;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
	/// <inheritdoc />
	public sealed class PublicationsBrowserLanguageProvider : IBrowserLanguageProvider
	{
		private readonly IMepsUnit _mepsUnit;
		private readonly ICatalogClient _catalogClient;
		private readonly IPublicationCollection _publicationCollection;

        /// <summary>
        ///     Initializes a new instance of the <see cref="PublicationsBrowserLanguageProvider"/> class.
        /// </summary>
        /// <param name="mepsUnit">
        ///     See <see cref="mepsUnit"/>.
        /// </param>
        /// <param name="catalogClient">
        ///     See <see cref="catalogClient"/>.
        /// </param>
        /// <param name="publicationCollection">
        ///     See <see cref="publicationCollection"/>.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="mepsUnit"/> is <see langword="null"/>.
        ///     
        ///     -- OR --
        ///     
        ///     <paramref name="catalogClient"/> is <see langword="null"/>.
        ///     
        ///     -- OR --
        ///     
        ///     <paramref name="publicationCollection"/> is <see langword="null"/>.
        /// </exception>
        public PublicationsBrowserLanguageProvider(
            IMepsUnit mepsUnit,
            ICatalogClient catalogClient,
            IPublicationCollection publicationCollection)
        {
            // Dependencies are checked here so a missing registration fails at construction
            // instead of on the first language query.
            _mepsUnit = mepsUnit ?? throw new System.ArgumentNullException(nameof(mepsUnit));
            _catalogClient = catalogClient ?? throw new System.ArgumentNullException(nameof(catalogClient));
            _publicationCollection = publicationCollection ??
                                     throw new System.ArgumentNullException(nameof(publicationCollection));
        }

		/// <inheritdoc />
		public async Task<IEnumerable<Language>> GetLanguagesAsync() =>
			await _catalogClient
				.CurrentCatalog
				.SelectMany(catalog => catalog.Languages)
				.SelectMany(async catalogLanguages => (await _publicationCollection.GetPublicationCardsAsync())
					.Where(card => card.PublicationType.Value != 1)
					.Select(card => card.PublicationKey.MepsLanguage)
					.Distinct()
					.Union(catalogLanguages.Select(language => (int)language.MepsLanguageId)))
				.Select(languageIds => languageIds
					.Select(mepsLanguage => _mepsUnit
						.GetLanguageById((uint)mepsLanguage)))
				.FirstAsync();
	}
}
