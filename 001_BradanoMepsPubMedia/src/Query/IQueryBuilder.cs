namespace Bradano.Meps.PubMedia.Query
{
	/// <summary>
	/// Builds queries that send nothing until GetMediaFilesAsync is called. Every query carries
	/// langwritten and fileformat. When langwritten is "univ" or empty, the uiLanguageSymbol is
	/// also sent as txtCMSLang. An issue tag number of null or zero is left out of the request, but
	/// both edition methods throw ArgumentException when it is zero. The three Bible methods send
	/// "nwtsty" as "nwt", so both symbols return the same media. BuildForBibleBooksWithAudio always
	/// asks for audio only, with a book number of zero, and it is the only query that keeps
	/// application/zip files in its results. BuildForEditionTrackStoredInAlternateFolders adds
	/// altfolders=1 and is otherwise the same as BuildForEditionTrack. Queries from one builder
	/// share the HttpClient passed to it.
	/// </summary>
	public interface IQueryBuilder
	{
		/// <summary>
		/// Creates a new query using the specified parameters.
		/// </summary>
		/// <param name="keySymbol">The key symbol to use in the query (e.g. "nwt").</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <param name="issueTagNumber">The IssueTags value representing the Year and Month of publication (e.g. "20201231" for issue "December 2020"), if applicable.</param>
		/// <param name="formats">The media formats to query (e.g. video, audio, or publication file).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English.").</returns>
		IMediaFileQuery BuildForPublication(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint? issueTagNumber = null, params FileFormat[] formats);

		/// <summary>
		/// Creates a new query using the specified parameters.
		/// </summary>
		/// <param name="keySymbol">The key symbol to use in the query (e.g. "nwt").</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <param name="track">The track to search for (e.g. 13 for a magazine's "February 12 - 18" article).</param>
		/// <param name="issueTagNumber">The IssueTags value representing the Year and Month of publication (e.g. "20201231" for issue "December 2020"), if applicable.</param>
		/// <param name="formats">The media formats to query (e.g. video, audio, or publication file).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English.").</returns>
		IMediaFileQuery BuildForTrack(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint track, uint? issueTagNumber, params FileFormat[] formats);

		/// <summary>
		/// Creates a new query using the specified parameters.
		/// </summary>
		/// <param name="keySymbol">The key symbol to use in the query (e.g. "nwt").</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <param name="track">The track to search for (e.g. 13 for a magazine's "February 12 - 18" article).</param>
		/// <param name="issueTagNumber">The IssueTags value representing the Year and Month of publication (e.g. "20201231" for issue "December 2020"), if applicable.</param>
		/// <param name="edition">The edition to search for (e.g. "M" for the Memorial invitation).</param>
		/// <param name="formats">The media formats to query (e.g. video, audio, or publication file).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English for this month's Memorial edition).</returns>
		IMediaFileQuery BuildForEditionTrack(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint track, uint issueTagNumber, string edition, params FileFormat[] formats);

		/// <summary>
		/// Creates a new query using the specified parameters.
		/// </summary>
		/// <param name="keySymbol">The key symbol to use in the query (e.g. "nwt").</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <param name="track">The track to search for (e.g. 13 for a magazine's "February 12 - 18" article).</param>
		/// <param name="issueTagNumber">The IssueTags value representing the Year and Month of publication (e.g. "20201231" for issue "December 2020"), if applicable.</param>
		/// <param name="edition">The edition to search for (e.g. "M" for the Memorial invitation).</param>
		/// <param name="formats">The media formats to query (e.g. video, audio, or publication file).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English for this month's Memorial edition).</returns>
		/// <remarks>
		/// Use this method only when alternate folder storage for an edition causes MEPS to report alternate URLs for your edition track. For example, when a Memorial edition exists but uses the same articles as a corresponding magazine edition, MEPS may report corresponding media in an alternate folder to save server space rather than storing copies of the media in the Memorial edition's folder.
		/// </remarks>
		IMediaFileQuery BuildForEditionTrackStoredInAlternateFolders(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint track, uint issueTagNumber, string edition, params FileFormat[] formats);

		/// <summary>
		/// Creates a new query using the specified parameters.
		/// </summary>
		/// <param name="documentId">The MEPS DocumentID to search for (e.g. 507002 for Genesis chapter 1).</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <param name="formats">The media formats to query (e.g. video, audio, or publication file).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English.").</returns>
		IMediaFileQuery BuildForDocument(uint documentId, string languageSymbol, string uiLanguageSymbol, params FileFormat[] formats);

		/// <summary>
		/// Creates a new query using the specified parameters for retrieving a subset of media from a document.
		/// </summary>
		/// <param name="documentId">The MEPS DocumentID to search for (e.g. 507002 for Genesis chapter 1).</param>
		/// <param name="track">The track to search for (e.g. for Acts, track 16 is Acts 16:1-42 and track 17 is Acts 17:1-48).</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <param name="formats">The media formats to query (e.g. video, audio, or publication file).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English.").</returns>
		IMediaFileQuery BuildForDocumentAndTrack(uint documentId, uint track, string languageSymbol, string uiLanguageSymbol, params FileFormat[] formats);

		/// <summary>
		/// Creates a new query using the specified parameters.
		/// </summary>
		/// <param name="keySymbol">The key symbol to use in the query (e.g. "nwt", "nwtsty").</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <param name="bookNumber">The number of the Bible book to search for (e.g. 2 for Exodus)</param>
		/// <param name="formats">The media formats to query (e.g. video, audio, or publication file).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English for the book of Exodus.").</returns>
		IMediaFileQuery BuildForBibleBook(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint bookNumber, params FileFormat[] formats);

		/// <summary>
		/// Creates a new query using the specified parameters.
		/// </summary>
		/// <param name="keySymbol">The key symbol to use in the query (e.g. "nwt", "nwtsty").</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English for the book of Exodus.").</returns>
		IMediaFileQuery BuildForBibleBooksWithAudio(string keySymbol, string languageSymbol, string uiLanguageSymbol);

		/// <summary>
		/// Creates a new query using the specified parameters.
		/// </summary>
		/// <param name="keySymbol">The key symbol to use in the query (e.g. "nwt", "nwtsty").</param>
		/// <param name="languageSymbol">The language symbol to use in the query (e.g. "E", "F").</param>
		/// <param name="uiLanguageSymbol">The language to use in user-facing UI strings (i.e. track names).</param>
		/// <param name="bookNumber">The number of the Bible book to search for (e.g. 2 for Exodus)</param>
		/// <param name="chapterNumber">The number of the Bible chapter to search for (e.g. 1 for Exodus chapter 1)</param>
		/// <param name="formats">The media formats to query (e.g. video, audio, or publication file).</param>
		/// <returns>An <see cref="IMediaFileQuery"/> object that can be used to results based on the specified values (e.g. "Get links for all NWT audio files in English for the book of Exodus.").</returns>
		IMediaFileQuery BuildForBibleChapter(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint bookNumber, uint chapterNumber, params FileFormat[] formats);
	}
}
