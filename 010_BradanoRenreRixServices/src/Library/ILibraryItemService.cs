using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Services.Library
{
	/// <summary>
	/// A service for retrieving Library Items from the current catalog
	/// </summary>
	public interface ILibraryItemService
	{
		/// <summary>
		/// Gets a list of available languages in the catalog
		/// </summary>
		/// <returns>A list of <see cref="Language"/>.</returns>
		Task<IReadOnlyList<Language>> GetAvailableLanguagesAsync();

		/// <summary>
		/// Gets a list of available languages in the catalog that contain publications.
		/// Publications are media-free documents like "Bradano" and "Bible."
		/// </summary>
		/// <returns>A list of <see cref="Language"/>.</returns>
		Task<IReadOnlyList<Language>> GetAvailablePublicationLanguagesAsync();

		/// <summary>
		/// Gets a list of available languages in the catalog that contain media.
		/// Media includes audio and video files.
		/// </summary>
		/// <returns>A list of <see cref="Language"/>.</returns>
		Task<IReadOnlyList<Language>> GetAvailableMediaLanguagesAsync();

		/// <summary>
		/// Gets a list of <see cref="PublicationType"/>s available for the language supplied.
		/// </summary>
		Task<IReadOnlyList<PublicationType>> GetAvailablePublicationTypesAsync(LanguageId mepsLanguage);

		/// <summary>
		/// Gets a list of available years the publication of the <see cref="PublicationType"/> supplied, narrowed by
		/// mepsLanguage.
		/// </summary>
		/// <param name="mepsLanguage">The language for the publication.</param>
		/// <param name="publicationType">The type of publication. See also: <seealso cref="PublicationType"/>.</param>
		/// <returns>All available years the corresponding publication has, for the language supplied.</returns>
		Task<IReadOnlyList<int>> GetAvailableYearsAsync(LanguageId mepsLanguage, PublicationType publicationType);

		/// <summary>
		/// Gets a list of <see cref="IMediaCategory"/>s available for the intersection of language, PublicationType, and UI language supplied.
		/// </summary>
		Task<IReadOnlyList<IMediaCategory>> GetAvailableMediaCategoriesAsync(LanguageId mepsLanguage, LanguageId uiLanguageId, PublicationType publicationType);

		/// <summary>
		/// Gets a list of convention days that have Media for the given language
		/// </summary>
		/// <remarks>
		/// Result will be something like {1,2,3,7} indicating media for convention days 1 - 3 and day 7
		/// </remarks>
		/// <param name="mepsLanguage">The language for the publication.</param>
		/// <returns>A list of days for the convention days that have media.</returns>
		Task<IReadOnlyList<int>> GetConventionDaysThatHaveReleasesAsync(LanguageId mepsLanguage);

		/// <summary>
		/// Gets a list of Library Items for the purpose of a Convention, narrowed by convention day (1-7)
		/// </summary>
		/// <param name="mepsLanguage">The language for the publication.</param>
		/// <param name="conventionDay">The day of the convention. Valid values are 1-7.</param>
		Task<IReadOnlyList<ILibraryItem>> GetLibraryItemsForConventionAsync(LanguageId mepsLanguage, int conventionDay);

		/// <summary>
		/// Gets listings for the latest issue of all publications.
		/// </summary>
		/// <param name="pubType">The pubication type <see cref="PublicationType"/>, if <paramref name="pubYear"></paramref> is specified; if not, denotes the document type.</param>
		/// <param name="pubYear">The publication year, if specified.</param>
		Task<IReadOnlyList<ILibraryPublicationItem>> GetLibraryPublicationItemsAsync(PublicationType pubType, int pubYear = 0);

		/// <summary>
		/// Gets listings for publications narrowed by language and publication type.
		/// </summary>
		Task<IReadOnlyList<ILibraryPublicationItem>> GetLibraryPublicationItemsAsync(LanguageId mepsLanguage, PublicationType pubType, int pubYear = 0);

		/// <summary>
		/// Gets media items for a specific language and type of media.
		/// </summary>
		/// <param name="pubType">The media type to list. i.e., 'MedVideo' for video or 'MepsAudio' for Music, Videos, or Audio.</param>
		Task<IReadOnlyList<ILibraryMediaItem>> GetLibraryMediaItemsAsync(LanguageId mepsLanguage, PublicationType pubType, IMediaCategory? mediaCategory = null);

		/// <summary>
		/// Gets media items for a specific publication and category.
		/// Note: this method will ignore media cards that do not actually correlate to downloadable media.
		/// </summary>
		/// <param name="publication">The publication whose media must be gotten.</param>
		Task<IReadOnlyList<ILibraryMediaItem>> GetLibraryMediaItemsAsync(IPublication publication, Bradano.Meps.Jwpub.Entity.MultimediaCategory multimediaCategory);

		/// <summary>
		/// Gets the media items for an entire bible.  
		/// Defaults to all Media Items for a Bible if not book is specified in the Bible Book Info object.
		/// Will just return a specific audio file for a given book if the Bible Book Info is present.
		/// </summary>
		/// <param name="bibleBook">The book to list for. Leave null to list for every book.</param>
		Task<IReadOnlyList<ILibraryMediaItem>> GetLibraryMediaItemsAsync(IBible bible, Bradano.Meps.MepsUnit.Entity.BibleBookInfo bibleBook);

		/// <summary>
		/// Newest items for a language, typed to the caller's choice of library item interface. It
		/// returns items of that type only, so media and publication results are asked for
		/// separately.
		/// </summary>
		Task<IReadOnlyList<TLibraryItem>> GetNewestLibraryItemsAsync<TLibraryItem>(LanguageId mepsLanguage) where TLibraryItem : ILibraryItem;

		/// <summary>
		/// Gets downloaded library media and publication items grouped by their publication type and ordered each group by the UI language attribute first and last language second, descending.
		/// </summary>
		Task<IDictionary<PublicationType, IReadOnlyList<TLibraryItem>>> GetDownloadedLibraryItemsGroupedByTypeAsync<TLibraryItem>() where TLibraryItem : ILibraryItem;
		/// <summary>
		/// Downloaded items ordered by popularity, descending by default. The limit defaults to -1,
		/// a negative value rather than a count, so callers pass a positive number to cap the
		/// results.
		/// </summary>
		Task<IReadOnlyList<TLibraryItem>> GetDownloadedLibraryItemsByPopularityAsync<TLibraryItem>(bool ascending = false, int limit = -1) where TLibraryItem : ILibraryItem;
		/// <summary>
		/// Downloaded items ordered by size. The limit default of -1 is the same sentinel as for
		/// popularity, not a count.
		/// </summary>
		Task<IReadOnlyList<TLibraryItem>> GetDownloadedLibraryItemsBySizeAsync<TLibraryItem>(int limit = -1) where TLibraryItem : ILibraryItem;
		/// <summary>
		/// Items whose local copy has a pending update. The limit follows the same -1 default.
		/// </summary>
		Task<IReadOnlyList<TLibraryItem>> GetLibraryItemsPendingUpdateAsync<TLibraryItem>(int limit = -1) where TLibraryItem : ILibraryItem;
		/// <summary>
		/// Looks up a single media item by its media key.
		/// </summary>
		Task<ILibraryMediaItem> GetLibraryMediaItemAsync(MediaKey mediaKey);
		/// <summary>
		/// Items sharing this media key across languages. The language is left out of the match, so
		/// the result can hold one entry per language.
		/// </summary>
		Task<IReadOnlyList<TLibraryItem>> GetLanguageAgnosticLibraryItemsAsync<TLibraryItem>(MediaKey mediaKey) where TLibraryItem : ILibraryMediaItem;
		/// <summary>
		/// Publication items matching the key across languages, narrowed by the given root symbol.
		/// </summary>
		Task<IReadOnlyList<TLibraryItem>> GetLanguageAgnosticLibraryItemsAsync<TLibraryItem>(
			IPublicationKey publicationKey,
			string rootSymbol) where TLibraryItem : ILibraryPublicationItem;

		/// <summary>
		/// Publications that contain the Bible book with the given number.
		/// </summary>
		Task<IReadOnlyList<ILibraryPublicationItem>> GetLibraryPublicationItemsContainingBibleBookAsync(int bibleBookNumber);

		/// <summary>
		/// By default every language is searched, so a pending update for the same publication in
		/// another language also counts.
		/// </summary>
		Task<bool> GetHasPendingUpdateAsync(IPublicationKey publicationKey, bool searchAllLanguages = true);

		/// <summary>
		/// Looks up a single publication item by its publication key.
		/// </summary>
		Task<ILibraryPublicationItem> GetLibraryPublicationItemAsync(IPublicationKey publicationKey);
	}
}
