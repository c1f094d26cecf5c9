using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Mediator;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.ViewModels.Home
{
	internal sealed partial class HomeViewModel
	{
		/// <summary>
		/// Updates the publication catalog, then the media of the language the update result picks,
		/// and reports whether both were updated. A failed update counts as not updated.
		/// </summary>
		private static async Task<bool> RefreshCatalogsAsync(
			ICatalogClient catalogClient,
			IRenviniaMediator mediator,
			Func<bool, Language> mediaLanguage,
			Action<bool> refreshed)
		{
			var catalogUpdated = await catalogClient.CurrentCatalog
				.FirstAsync()
				.SelectMany(catalog => catalog.Update())
				.Catch(Observable.Return(false));

			var mediaUpdated = await mediator
				.UpdateLanguage(mediaLanguage(catalogUpdated))
				.Catch(Observable.Return(false))
				.DefaultIfEmpty(false);

			refreshed(catalogUpdated && mediaUpdated);
			return catalogUpdated && mediaUpdated;
		}
	}
}
