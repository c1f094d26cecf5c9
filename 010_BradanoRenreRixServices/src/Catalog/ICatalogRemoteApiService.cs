using System;
using System.Net.Http;
using System.Threading.Tasks;
using Bradano.RenreRix.Services.DataTransfer.Catalog;
using Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Services.Catalog
{
	/// <summary>
	/// A remote API service for interacting with RENVINIA Catalog.
	/// </summary>
	public interface ICatalogRemoteApiService
	{
		/// <summary>
		/// Builds an absolute <see cref="Uri"/> to the indicated catalog's (of type <see cref="CatalogType"/>) remote JWPub assets.
		/// </summary>
		/// <param name="catalogType">The catalog type for which to retrieve remote JWPub assets.</param>
		/// <param name="catalogNameFragment">The catalog's name fragment for which to retrieve remote JWPub assets.</param>
		Uri BuildAbsoluteUriForRemoteJWPubAssets(CatalogType catalogType, string catalogNameFragment);

		/// <summary>
		/// Builds an absolute <see cref="Uri"/> to the indicated catalog's (of type <see cref="CatalogType"/>) remote image assets.
		/// </summary>
		/// <param name="catalogType">The catalog type for which to retrieve remote image assets.</param>
		/// <param name="catalogNameFragment">The catalog's name fragment for which to retrieve remote image assets.</param>
		Uri BuildAbsoluteUriForRemoteImageAssets(CatalogType catalogType, string catalogNameFragment);

		/// <summary>
		/// Builds a <see cref="Uri"/> to the catalog file specified.
		/// </summary>
		/// <param name="catalogType">The type of catalog to which the filename belongs.</param>
		/// <param name="filename">The catalog file requested.</param>
		Uri BuildCatalogFileUri(CatalogType catalogType, string filename);

		/// <summary>
		/// Retrieves the signature of the latest catalog.
		/// </summary>
		/// <param name="catalogType">The type of catalog being requested.</param>
		/// <returns>The catalog signature.</returns>
		Task<string> GetCurrentCatalogSignatureAsync(CatalogType catalogType);

		/// <summary>
		/// Retrieves the latest catalog info for the catalog specified.
		/// </summary>
		/// <param name="catalogType">The type of catalog being requested.</param>
		/// <returns>The catalog info.</returns>
		Task<CatalogInfo> GetCurrentCatalogInfoAsync(CatalogType catalogType);

		/// <summary>
		/// Retrieves the latest catalog delta info for the catalog
		/// </summary>
		/// <param name="catalogType">The type of catalog being requested.</param>
		/// <returns>The catalog delta info.</returns>
		Task<CatalogDeltaInfo> GetCurrentDeltaInfoAsync(CatalogType catalogType);

		/// <summary>
		/// Retrieves a value indicating whether the catalog is obsolete or not.
		/// </summary>
		/// <param name="catalogType">The type of catalog being requested.</param>
		/// <returns>Signifies whether the catalog is obsolete or not.</returns>
		Task<bool?> IsObsoleteAsync(CatalogType catalogType);

		/// <summary>
		/// Retrieves a value indicating whether the test catalog server is reachable.
		/// </summary>
		/// <returns>
		/// A <see cref="Nullable{T}"/> of <see langword="bool"/> indicating whether the test catalog server is reachable; or <see langword="null"/> indicating an error making a request.
		/// </returns>
		Task<bool?> IsTestCatalogServerReachableAsync();

		/// <summary>
		/// Produces a response message from the catalog server at the indicated URI.
		/// </summary>
		/// <param name="catalogType">The type of catalog being requested.</param>
		/// <returns>A request result containing a response message from the catalog server.</returns>
		/// <remarks>
		/// This method does not dispose the response message, transferring ownership of the request result and response message to the caller.
		/// If caller does no releases this response message, it will be leaked.
		/// </remarks>
		Task<INetworkRequestResult<HttpResponseMessage>> GetCatalogServerResponseAsync(CatalogType catalogType);

		/// <summary>
		/// Builds a request message that will have any catalog-specific headers, configuration, and preparation done for the request.
		/// </summary>
		/// <param name="method">The method to use; if <see langword="null"/>, use a "GET" method.</param>
		/// <param name="uri">The URI to use.</param>
		HttpRequestMessage BuildCatalogRequestMessage(HttpMethod method, Uri uri);
	}
}
