using System;
using System.Collections.Immutable;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Core;

namespace Bradano.RenreRix.Services.Library
{
	/// <summary>
	/// Holds general library item info.
	/// </summary>
	public interface ILibraryItem
	{
		/// <summary>
		/// The Library item's <see cref="Bradano.RenreRix.Meps.Unit.PublicationType" />.
		/// </summary>
		PublicationType PublicationType { get; }
		/// <summary>
		/// The Library Item's <see cref="Bradano.RenreRix.Meps.JWPub.IPublicationKey"/>.
		/// </summary>
		IPublicationKey PublicationKey { get; }

		/// <summary>
		/// The Library item's associated Meps langauge.
		/// </summary>
		int MepsLanguage { get; }

		/// <summary>
		/// The publication Issue year.
		/// Title is the year for yearbooks.
		/// </summary>
		int IssueYear { get; }

		/// <summary>
		/// Issue Title.
		/// Month, month + year, week.
		/// </summary>
		string IssueTitle { get; }

		/// <summary>
		/// Formatted title from the library item and any subtitle.
		/// </summary>
		string Title { get; }

		/// <summary>
		/// Short title is for magazines and Bradano.  The short title is used for the header throughout the reading experience to aid in reducing crowding.
		/// </summary>
		string ShortTitle { get; }

		/// <summary>
		/// Reservation Type
		/// </summary>
		CatalogItemReservationType ReservationType { get; }

		/// <summary>
		/// Cataloged date for the item, if applicable.
		/// </summary>
		DateTimeOffset? CatalogedDate { get; }

		/// <summary>
		/// Generally Available Date for the item, if applicable.
		/// </summary>
		DateTimeOffset? GenerallyAvailableDate { get; }

		/// <summary>
		/// Whether the item is generally available.
		/// </summary>
		bool IsGenerallyAvailable { get; }

		/// <summary>
		/// The download file size of the item, if applicable.
		/// </summary>
		long FileSize { get; }

		/// <summary>
		/// Whether this Library item is cataloged, i.e., whether downloadable (but not necessarily downloaded, check <see cref="IsLocal"/> to see whether download is complete or not).
		/// </summary>
		bool IsCataloged { get; }

		/// <summary>
		/// Whether the file is local on the device.
		/// </summary>
		bool IsLocal { get; }

		/// <summary>
		/// Whether the local copy is out of date or not.
		/// </summary>
		bool IsOutOfDate { get; }

		/// <summary>
		/// Whether this Library item is a periodical.
		/// </summary>
		bool IsPeriodical { get; }

		/// <summary>
		/// Whether this Library item is a Media (i.e., Audio, Video).
		/// </summary>
		bool IsMedia { get; }

		/// <summary>
		/// Image assets listed for this item in the catalog. The immutable list can be handed out
		/// without callers changing the item.
		/// </summary>
		ImmutableList<ICatalogImageAsset> CatalogImageAssets { get; }

		/// <summary>
		/// Applies an installation status change to this item, which can change state such as
		/// whether it is local or out of date.
		/// </summary>
		void Update(InstallationStatusUpdate e);
	}
}
