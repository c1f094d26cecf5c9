using System.Collections.Immutable;
using Bradano.RenreRix.Core.Async;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.Services.Library
{
	/// <summary>
	/// A publication library item
	/// </summary>
	public interface ILibraryPublicationItem : ILibraryItem
	{
		/// <summary>
		/// The catalog publication card this item was built from.
		/// </summary>
		IPublicationCard PublicationCard { get; }

		/// <summary>
		/// Catalog attributes of the publication. The downloaded-items grouping orders by its
		/// attributes.
		/// </summary>
		IImmutableList<string> Attributes { get; }

		/// <summary>
		/// The name fragment passed when building remote asset URIs for the catalog.
		/// </summary>
		string CatalogNameFragment { get; }

		/// <summary>
		/// File name of the publication's JWPub package.
		/// </summary>
		string JWPubName { get; }

		/// <summary>
		/// Fetches the full, on-disk aggregate size of this publication and its media, if applicable.
		/// </summary>
		/// <param name="mediaCollection">The media collection to use to detect media files belonging to this publication.</param>
		AsyncLazy<long> GetAggregateDownloadSizeAsync(IMediaCollection mediaCollection);
	}
}
