/*
 * Builds and runs GET requests against the pub-media links endpoint and turns the JSON reply into
 * media files grouped by FileFormat. QueryBuilder owns one Flurl client bound to the caller's
 * HttpClient. Each Build method fills the query string and passes the request to the private
 * MediaFileQuery constructor, which adds the fileformat parameter and, when langwritten has no
 * usable value, a txtCMSLang parameter. GetMediaFilesAsync calls GetMetadataAsync, which gets the
 * raw JObject from GetPubMediaApiResponseAsync and shapes it with ExtractFiles; a 404 triggers one
 * retry with langwritten set to univ. Request and parsing failures come back as error results
 * rather than exceptions.
 */
using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Core.Http;
using HttpRequestError = Bradano.Meps.XPlat.Core.Http.HttpRequestError;

namespace Bradano.Meps.PubMedia.Query
{
	internal sealed class MediaFileQuery : IMediaFileQuery
	{
		internal const string DefaultDomain = "https://app.pubmedia-cdn.example";
		private const string BaseUrl = "/apis/pub-media/GETPUBMEDIALINKS?";
		private const string TxtCmsLangParam = "txtCMSLang";
		private const string LangWrittenParam = "langwritten";
		private const string PubParam = "pub";
		private const string TrackParam = "track";
		private const string BookNumParam = "booknum";
		private const string DocIdParam = "docid";
		private const string IssueParam = "issue";
		private const string FileFormatParam = "fileformat";
		private const string EditionParam = "edition";
		private const string AlternateFoldersParam = "altfolders";
		/// <summary>
		/// Value of langwritten for language-neutral media; it is also the language of the 404
		/// retry and the key looked up under files during that retry.
		/// </summary>
		private const string UniversalMediaSymbol = "univ";

		/// <summary>
		/// Set to true only by BuildForBibleBooksWithAudio; when false, ExtractFiles drops entries
		/// whose MimeType is application/zip.
		/// </summary>
		private readonly bool _includeZipFilesInResults;
		/// <summary>
		/// Kept so the univ retry in GetMediaFilesAsync can set txtCMSLang again on its new
		/// request.
		/// </summary>
		private readonly string _uiLanguageSymbol;

		/// <summary>
		/// Each Build method returns a new query that wraps a fresh request from the shared client;
		/// building sends nothing, and only GetMediaFilesAsync performs the HTTP call.
		/// </summary>
		internal sealed class QueryBuilder : IQueryBuilder
		{
			private readonly IFlurlClient _httpClient;

			internal QueryBuilder(HttpClient httpClient, string domain)
			{
				// Every request from this client goes through SharedClientHttpClientFactory, so
				// all queries reuse the HttpClient passed in rather than one created by Flurl.
				_httpClient = new FlurlClient(domain + BaseUrl)
					.Configure(settings => settings.HttpClientFactory = new SharedClientHttpClientFactory(httpClient));
			}

			public IMediaFileQuery BuildForPublication(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint? issueTagNumber = null, params FileFormat[] formats)
			{
				var request = _httpClient.Request()
					.SetQueryParam(PubParam, keySymbol)
					.SetQueryParam(LangWrittenParam, languageSymbol);
				// A uint is never below zero, so both null and zero leave out the issue parameter.
				if (issueTagNumber.HasValue && issueTagNumber.Value > 0)
					request.SetQueryParam(IssueParam, issueTagNumber.Value);

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, formats, request, false);
			}

			public IMediaFileQuery BuildForTrack(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint track, uint? issueTagNumber, params FileFormat[] formats)
			{
				var request = _httpClient.Request()
					.SetQueryParam(PubParam, keySymbol)
					.SetQueryParam(LangWrittenParam, languageSymbol)
					.SetQueryParam(TrackParam, track);
				if (issueTagNumber.HasValue && issueTagNumber.Value > 0)
					request.SetQueryParam(IssueParam, issueTagNumber.Value);

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, formats, request, false);
			}

			public IMediaFileQuery BuildForEditionTrack(
				string keySymbol, string languageSymbol, string uiLanguageSymbol,
				uint track, uint issueTagNumber, string edition, params FileFormat[] formats)
			{
				// Because issueTagNumber is a uint, this rejects only zero; unlike in
				// BuildForTrack, the issue is required here.
				if (issueTagNumber <= 0)
					throw new ArgumentException("issueTagNumber must be set for editions");

				var request = _httpClient.Request()
					.SetQueryParam(PubParam, keySymbol)
					.SetQueryParam(LangWrittenParam, languageSymbol)
					.SetQueryParam(TrackParam, track)
					.SetQueryParam(IssueParam, issueTagNumber)
					.SetQueryParam(EditionParam, edition);

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, formats, request, false);
			}

			public IMediaFileQuery BuildForEditionTrackStoredInAlternateFolders(
				string keySymbol, string languageSymbol, string uiLanguageSymbol,
				uint track, uint issueTagNumber, string edition, params FileFormat[] formats)
			{
				if (issueTagNumber <= 0)
					throw new ArgumentException("issueTagNumber must be set for editions");

				var request = _httpClient.Request()
					.SetQueryParam(PubParam, keySymbol)
					.SetQueryParam(LangWrittenParam, languageSymbol)
					.SetQueryParam(TrackParam, track)
					.SetQueryParam(IssueParam, issueTagNumber)
					.SetQueryParam(EditionParam, edition)
					.SetQueryParam(AlternateFoldersParam, 1); // must be the specific value of 1

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, formats, request, false);
			}

			public IMediaFileQuery BuildForDocument(uint documentId, string languageSymbol, string uiLanguageSymbol, params FileFormat[] formats)
			{
				var request = _httpClient.Request()
					.SetQueryParam(DocIdParam, documentId)
					.SetQueryParam(LangWrittenParam, languageSymbol);

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, formats, request, false);
			}

			public IMediaFileQuery BuildForDocumentAndTrack(uint documentId, uint track, string languageSymbol, string uiLanguageSymbol, params FileFormat[] formats)
			{
				var request = _httpClient.Request()
					.SetQueryParam(DocIdParam, documentId)
					.SetQueryParam(TrackParam, track)
					.SetQueryParam(LangWrittenParam, languageSymbol);

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, formats, request, false);
			}

			public IMediaFileQuery BuildForBibleBook(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint bibleBookNumber, params FileFormat[] formats)
			{
				// Special case for Bible Study Edition
				keySymbol = keySymbol == "nwtsty" ? "nwt" : keySymbol;

				// Because of the line above, nwtsty and nwt produce identical queries.
				var request = _httpClient.Request()
					.SetQueryParam(PubParam, keySymbol)
					.SetQueryParam(LangWrittenParam, languageSymbol)
					.SetQueryParam(BookNumParam, bibleBookNumber);

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, formats, request, false);
			}

			public IMediaFileQuery BuildForBibleBooksWithAudio(string keySymbol, string languageSymbol, string uiLanguageSymbol)
			{
				// Special case for Bible Study Edition
				keySymbol = keySymbol == "nwtsty" ? "nwt" : keySymbol;

				var request = _httpClient.Request()
					.SetQueryParam(PubParam, keySymbol)
					.SetQueryParam(LangWrittenParam, languageSymbol)
					.SetQueryParam(BookNumParam, 0);

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, new[] { FileFormat.Audio }, request, true);
			}

			public IMediaFileQuery BuildForBibleChapter(string keySymbol, string languageSymbol, string uiLanguageSymbol, uint bookNumber, uint chapterNumber, params FileFormat[] formats)
			{
				// Special case for Bible Study Edition
				keySymbol = keySymbol == "nwtsty" ? "nwt" : keySymbol;

				var request = _httpClient.Request()
					.SetQueryParam(PubParam, keySymbol)
					.SetQueryParam(LangWrittenParam, languageSymbol)
					.SetQueryParam(BookNumParam, bookNumber)
					.SetQueryParam(TrackParam, chapterNumber);

				return new MediaFileQuery(languageSymbol, uiLanguageSymbol, formats, request, false);
			}

			/// <summary>
			/// Returns the same caller-owned HttpClient for every request and ignores the handler
			/// Flurl supplies, so handler behaviour comes from that HttpClient alone.
			/// </summary>
			private sealed class SharedClientHttpClientFactory : DefaultHttpClientFactory
			{
				private readonly HttpClient _httpClient;

				internal SharedClientHttpClientFactory(HttpClient client)
				{
					_httpClient = client;
				}

				public override HttpClient CreateHttpClient(HttpMessageHandler handler)
				{
					return _httpClient;
				}
			}
		}

		/// <summary>
		/// Main constructor used by every Build method. FileFormats.ToQueryString turns the format
		/// array into the fileformat value. DetermineLanguageParameter runs last because it
		/// inspects the query string as finished by the builder.
		/// </summary>
		private MediaFileQuery(
			string languageSymbol, string uiLanguageSymbol,
			FileFormat[] formats, IFlurlRequest request,
			bool includeZipFiles)
		{
			_uiLanguageSymbol = uiLanguageSymbol;

			Request = request
				.SetQueryParam(FileFormatParam, FileFormats.ToQueryString(formats));

			LanguageSymbol = languageSymbol;
			_includeZipFilesInResults = includeZipFiles;
			DetermineLanguageParameter(uiLanguageSymbol);
		}

		// This is used to fall back to UNIV when a document is not found in the current language
		private MediaFileQuery(
			string languageSymbol, string uiLanguageSymbol,
			IFlurlRequest request)
		{
			_uiLanguageSymbol = uiLanguageSymbol;

			// SetQueryParam replaces the langwritten value copied from the first request, so the
			// retry keeps every other parameter, including fileformat, but asks for univ.
			Request = request.SetQueryParam(LangWrittenParam, languageSymbol);
			LanguageSymbol = languageSymbol;
			// _includeZipFilesInResults is not assigned in this constructor and stays false, so
			// the retry filters out zip entries. With langwritten now univ, this call always adds
			// txtCMSLang.
			DetermineLanguageParameter(uiLanguageSymbol);
		}

		internal string LanguageSymbol { get; }

		internal IFlurlRequest Request { get; }

		/// <summary>
		/// Adds txtCMSLang only when langwritten is missing, univ or empty; every builder sets
		/// langwritten, so in practice this applies to univ or empty language symbols.
		/// SetQueryParam changes Request in place, which is why its return value is not used.
		/// </summary>
		private void DetermineLanguageParameter(string uiLanguageSymbol)
		{
			if (!Request.Url.QueryParams.ContainsKey(LangWrittenParam) ||
				(Request.Url.QueryParams[LangWrittenParam] as string == UniversalMediaSymbol) ||
				(Request.Url.QueryParams[LangWrittenParam] as string == string.Empty))
			{
				Request.SetQueryParam(TxtCmsLangParam, uiLanguageSymbol);
			}
		}

		public async Task<IHttpRequestResult<IReadOnlyDictionary<FileFormat, IEnumerable<IMediaFile>>>> GetMediaFilesAsync()
		{
			var result = await GetMetadataAsync().ConfigureAwait(false);
			// The retry builds a new FlurlRequest from the URL text, so the original Request is
			// left unchanged, and it copies Request.Client, so the retry still uses the shared
			// HttpClient.
			if (result.Payload == null && result.Error?.StatusCode == HttpStatusCode.NotFound)
			{
				// Probably requested a non-UNIV language and couldn't find the document so try universal
				result = await new MediaFileQuery(
					UniversalMediaSymbol, _uiLanguageSymbol,
					new FlurlRequest(new Url(Request.Url.ToString())) { Client = Request.Client })
						.GetMetadataAsync()
						.ConfigureAwait(false);
			}

			// When a retry ran, this is the retry's result, even if the retry also failed.
			return result;
		}

		/// <summary>
		/// Any exception from ExtractFiles, such as a missing language key or a format entry that
		/// is not a JSON array, becomes an error result built from that exception.
		/// </summary>
		private async Task<IHttpRequestResult<IReadOnlyDictionary<FileFormat, IEnumerable<IMediaFile>>>> GetMetadataAsync()
		{
			var requestResult = await GetPubMediaApiResponseAsync().ConfigureAwait(false);

			var root = requestResult.Payload;
			// A null payload means sending or parsing already failed, so that error is passed on,
			// re-typed for the dictionary result.
			if (root == null)
				return HttpRequestResult.FromError<IReadOnlyDictionary<FileFormat, IEnumerable<IMediaFile>>>(requestResult.OriginalRequestUri, requestResult.Error);

			try
			{
				return HttpRequestResult.FromSuccess(Request.Url.ToUri(), ExtractFiles(root));
			}
			catch (Exception ex)
			{
				return HttpRequestResult.FromError<IReadOnlyDictionary<FileFormat, IEnumerable<IMediaFile>>>(requestResult.OriginalRequestUri, HttpRequestError.FromException(ex));
			}
		}

		private async Task<IHttpRequestResult<JObject>> GetPubMediaApiResponseAsync()
		{
			// Captured before sending, so every error result names the requested URI even when the
			// send throws.
			var originalUri = Request.Url.ToUri();
			try
			{
				// AllowAnyHttpStatus stops Flurl from throwing on non-2xx replies, so a 404
				// arrives here as a status and can reach the retry check in GetMediaFilesAsync.
				var request = Request.AllowAnyHttpStatus();

				var response = await request.GetAsync().ConfigureAwait(false);
				if (!response.IsSuccessStatusCode)
					return HttpRequestResult.FromError<JObject>(originalUri, HttpRequestError.FromStatus(response.StatusCode));

				var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				JObject root;
				try
				{
					// A body that is not valid JSON becomes an error result instead of escaping as
					// an exception.
					root = JObject.Parse(content);
				}
				catch (JsonReaderException ex)
				{
					return HttpRequestResult.FromError<JObject>(originalUri, HttpRequestError.FromException(ex));
				}

				return HttpRequestResult.FromSuccess(originalUri, root);
			}
			catch (Exception ex)
			{
				// Timeouts, connection failures and any other exception during the call are also
				// returned as error results.
				return HttpRequestResult.FromError<JObject>(originalUri, HttpRequestError.FromException(ex));
			}
		}

		/// <summary>
		/// Reads root.files[LanguageSymbol], whose properties name formats and hold arrays of file
		/// entries. Names that FileFormats.ToFileFormat cannot map are dropped, and names that map
		/// to the same format have their arrays merged before they are deserialized into MediaFile.
		/// For example, two names that both map to Audio, holding 3 and 2 entries, give one Audio
		/// list of 5 before any zip entries are filtered out.
		/// </summary>
		private IReadOnlyDictionary<FileFormat, IEnumerable<IMediaFile>> ExtractFiles(JObject root)
		{
			// Null-conditional indexing yields null when the language key is absent, which leads
			// to the throw below.
			var file = root["files"]?[LanguageSymbol];

			if (file != null)
			{
				// Note: Because FileFormat enum has a min value of zero, Nullable<FileFormat>.HasValue checks are valid against the default value of FileFormat.
				return (
						from property in file.Cast<JProperty>()
						select (property: FileFormats.ToFileFormat(property.Name), property.Value)
						into property
						where property.property.HasValue
						group (JArray)property.Value by property.property.GetValueOrDefault()
						into @group
						select new
						{
							@group.Key,
							mediaFiles = JsonConvert
								.DeserializeObject<IEnumerable<MediaFile>>(@group
									.Aggregate(new JArray(), (accum, next) => new JArray(accum.Union(next)))
									.ToString())
								.Where(meta => _includeZipFilesInResults || meta.MimeType != "application/zip")
						})
							.ToDictionary(group => group.Key, group => (IEnumerable<IMediaFile>)group.mediaFiles);
			}

			// GetMetadataAsync catches this and returns an error result built from the exception.
			throw new Exception("No files found for language: " + LanguageSymbol);
		}
	}
}
