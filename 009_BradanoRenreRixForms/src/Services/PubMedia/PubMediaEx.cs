/*
 * Extension methods that turn publication keys, Bible references, multimedia records and media
 * keys into media-file queries built by the client's QueryBuilder. Every query path runs through
 * QueryPubMediaAsync, which runs the request under the conditional executor and reports errors
 * through the dialog interactions. Each caller then takes the file list for the format it asked
 * for, or an empty sequence. The remaining helpers work on those lists: they match a document to a
 * track, build stream options from the available frame heights, and collect paragraph markers. Two
 * static string arrays decide how edition variations are queried.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.PubMedia.Query;
using Bradano.Meps.XPlat.Core.Http;
using Bradano.Meps.XPlat.Media.Models;
using FileFormat = Bradano.Meps.PubMedia.Query.FileFormat;
using MajorMediaType = Bradano.Meps.Jwpub.Entity.MajorMediaType;
using MediaType = Bradano.RenreRix.Meps.JWMedia.MediaType;

namespace Bradano.RenreRix.Forms.Services.PubMedia
{
    using RenreRix.Services.PubMedia;

    public static class PubMediaEx
    {
        /// <summary>
        /// Asks only for the JwPub format of the publication and turns the first returned file's
        /// download URL into a Uri. It returns null when the query yields no dictionary or has no
        /// JwPub entry.
        /// </summary>
        public static async Task<Uri?> QueryJwPubDownloadUriAsync(
            this IPubMediaClient client,
            IPublicationKey publicationKey,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            var queryBuilder = client.QueryBuilder;
            var symbol = publicationKey.KeySymbol;
            // The publication's MEPS language index is resolved to its symbol. The UI language is
            // the best match the unit finds for the current UI culture.
            var language = mepsUnit.GetLanguage(publicationKey.MepsLanguage).Symbol;
            var uiLanguage = mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol;

            var mediaFilesByFormat = await QueryPubMediaAsync(
                    queryBuilder.BuildForPublication(
                        symbol,
                        language,
                        uiLanguage,
                        publicationKey.IssueTagNumber > 0 ? (uint?) publicationKey.IssueTagNumber : null,
                        new[] { FileFormat.JwPub }),
                    interactions,
                    guard)
                .ConfigureAwait(false);

            return mediaFilesByFormat != null && mediaFilesByFormat.TryGetValue(FileFormat.JwPub, out var mediaFiles)
                ? new Uri(mediaFiles.First().File.DownloadUrl)
                : null;
        }

        /// <summary>
        /// Queries one Bible chapter under a fixed key symbol, with the language symbol supplied
        /// directly instead of taken from a publication key. The book and chapter are cast to uint
        /// unchecked.
        /// </summary>
        public static async Task<IEnumerable<IMediaFile>> QueryForBibleChapterAsync(
            this IPubMediaClient client,
            int book,
            int chapter,
            string languageSymbol,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            var mediaFilesByFormat = await QueryPubMediaAsync(
                client.QueryBuilder.BuildForBibleChapter(
                    "nwt",
                    languageSymbol,
                    mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    (uint) book,
                    (uint) chapter,
                    new[] { FileFormat.MediaArchive }),
                interactions,
                guard);

            // When the query fails, QueryPubMediaAsync has already shown a dialog and returns an
            // empty dictionary. TryGetValue then fails and the caller gets an empty sequence, so
            // no second dialog appears.
            return mediaFilesByFormat != null && mediaFilesByFormat.TryGetValue(FileFormat.MediaArchive, out var mediaFiles) 
                ? mediaFiles 
                : Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// Returns every media-archive file listed for the whole publication (or issue), without
        /// narrowing to a track or document.
        /// </summary>
        public static async Task<IEnumerable<IMediaFile>> QueryForPublicationAsync(
            this IPubMediaClient client,
            IPublicationKey publicationKey,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            var queryBuilder = client.QueryBuilder;
            var symbol = publicationKey.KeySymbol;
            var language = mepsUnit.GetLanguage(publicationKey.MepsLanguage).Symbol;
            var uiLanguage = mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol;

            var mediaFilesByFormat = await QueryPubMediaAsync(
                    queryBuilder.BuildForPublication(
                        symbol,
                        language,
                        uiLanguage,
                        publicationKey.IssueTagNumber > 0 ? (uint?) publicationKey.IssueTagNumber : null,
                        new[] { FileFormat.MediaArchive }),
                    interactions,
                    guard)
                .ConfigureAwait(false);

            return mediaFilesByFormat != null && mediaFilesByFormat.TryGetValue(FileFormat.MediaArchive, out var mediaFiles)
                ? mediaFiles
                : Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// Same shape as the chapter query but for a whole book: the language comes from the
        /// publication key, and the fixed key symbol is used in place of the key's own symbol.
        /// </summary>
        public static async Task<IEnumerable<IMediaFile>> QueryForBibleBookAsync(
            this IPubMediaClient client,
            IPublicationKey publicationKey,
            int bookNumber,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            var mediaFilesByFormat = await QueryPubMediaAsync(
                client.QueryBuilder.BuildForBibleBook(
                    "nwt",
                    mepsUnit.GetLanguage(publicationKey.MepsLanguage).Symbol,
                    mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    (uint) bookNumber,
                    new[] { FileFormat.MediaArchive }),
                interactions,
                guard);

            return mediaFilesByFormat != null && mediaFilesByFormat.TryGetValue(FileFormat.MediaArchive, out var mediaFiles) 
                ? mediaFiles 
                : Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// Builds a publication-wide media-archive query and hands it to the private overload. That
        /// overload keeps only the files on the track whose markers name documentId.
        /// </summary>
        public static Task<IEnumerable<IMediaFile>> QueryForDocumentAsync(
            this IPubMediaClient client,
            MepsDocumentId documentId,
            IPublicationKey publicationKey,
            IDialogInteractionViewModel interactions,
            IMepsUnit mepsUnit,
            IConditionalExecutor guard)
        {
            var queryBuilder = client.QueryBuilder;
            var symbol = publicationKey.KeySymbol;
            var language = mepsUnit.GetLanguage(publicationKey.MepsLanguage).Symbol;
            var uiLanguage = mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol;

            return QueryForDocumentAsync(
                queryBuilder.BuildForPublication(
                    symbol,
                    language,
                    uiLanguage,
                    publicationKey.IssueTagNumber > 0 ? (uint?) publicationKey.IssueTagNumber : null,
                    new[] { FileFormat.MediaArchive }),
                documentId,
                interactions,
                guard);
        }

        /// <summary>
        /// Picks one of three query builders. A plain track query is used when there is no
        /// variation or the symbol is in PubsNotSupportingEditions. An Edition variation uses an
        /// edition track query. Any other variation type throws before a request is made.
        /// </summary>
        public static async Task<IEnumerable<IMediaFile>> QueryForDocumentAsync(
            this IPubMediaClient client,
            TrackNumber track,
            IPublicationKey publicationKey,
            IDialogInteractionViewModel interactions,
            IMepsUnit mepsUnit,
            IConditionalExecutor guard,
            PublicationVariation? publicationVariation = null)
        {
            IMediaFileQuery query;

            if (publicationVariation == null || PubsNotSupportingEditions.Contains(publicationKey.KeySymbol))
            {
                var queryBuilder = client.QueryBuilder;
                var symbol = publicationKey.KeySymbol;
                var language = mepsUnit.GetLanguage(publicationKey.MepsLanguage).Symbol;
                var uiLanguage = mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol;

                query = queryBuilder.BuildForTrack(
                    symbol,
                    language,
                    uiLanguage,
                    (uint) track.Value,
                    publicationKey.IssueTagNumber > 0 ? (uint?) publicationKey.IssueTagNumber : null,
                    new[] { FileFormat.MediaArchive });
            }
            else if (publicationVariation.Type == Variation.Edition)
            {
                // Inside this branch the issue tag is cast straight to uint, so an issue tag of 0
                // is sent as 0 rather than null as in the plain track branch.
                var variation = publicationVariation.Value;

                // The variation value is matched against VariationsStoredInAlternateFolders using
                // ordinal, case-sensitive string equality, which decides which edition builder is
                // used.
                if (VariationsStoredInAlternateFolders.Contains(variation))
                {
                    query = client.QueryBuilder.BuildForEditionTrackStoredInAlternateFolders(
                        publicationKey.KeySymbol,
                        mepsUnit.GetLanguage(publicationKey.MepsLanguage).Symbol,
                        mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                        (uint) track.Value,
                        (uint) publicationKey.IssueTagNumber,
                        variation,
                        new[] { FileFormat.MediaArchive });
                }
                else
                {
                    query = client.QueryBuilder.BuildForEditionTrack(
                        publicationKey.KeySymbol,
                        mepsUnit.GetLanguage(publicationKey.MepsLanguage).Symbol,
                        mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                        (uint) track.Value,
                        (uint) publicationKey.IssueTagNumber,
                        variation,
                        new[] { FileFormat.MediaArchive });
                }
            }
            else
            {
                throw new NotImplementedException($"{publicationVariation.Type} is not yet supported");
            }

            var mediaFilesByFormat = await QueryPubMediaAsync(query, interactions, guard);

            if (mediaFilesByFormat != null)
            {
                // The first entry the dictionary yields is taken with no key lookup. An empty
                // dictionary gives a default pair whose Value is null, which falls through to the
                // empty result.
                var mediaFiles = mediaFilesByFormat.FirstOrDefault().Value;

                if (mediaFiles != null)
                {
                    return mediaFiles;
                }
            }

            return Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// Resolves a reference to another publication: the key symbol comes from the catalog by
        /// English symbol, and the language and issue tag come from the reference's own index
        /// values. It then filters by document the same way the IPublicationKey overload does.
        /// </summary>
        public static Task<IEnumerable<IMediaFile>> QueryForDocumentAsync(
            this IPubMediaClient client,
            MepsDocumentId documentId,
            RefPublication targetPub,
            ICatalog catalog,
            IDialogInteractionViewModel interactions,
            IMepsUnit mepsUnit,
            IConditionalExecutor guard)
        {
            var symbol = catalog.GetKeySymbol(targetPub.EnglishSymbol);
            var queryBuilder = client.QueryBuilder;
            var language = mepsUnit.GetLanguage((int)targetPub.MepsLanguageIndex).Symbol;
            var uiLanguage = mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol;

            return QueryForDocumentAsync(
                queryBuilder.BuildForPublication(
                    symbol,
                    language,
                    uiLanguage,
                    (int)targetPub.IssueTagNumber > 0 ? (uint?)(int)targetPub.IssueTagNumber : null,
                    new[] { FileFormat.MediaArchive }),
                documentId,
                interactions,
                guard);
        }

        /// <summary>
        /// These three overloads reduce a location, a catalog item or a library item to a media key
        /// and delegate to the private key-based query. The location needs the media type to build
        /// its key.
        /// </summary>
        public static Task<IEnumerable<IMediaFile>> QueryForMediatorMediaAsync(
            this IPubMediaClient client,
            MediatorLocation location,
            MediaType mediaType,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard) => QueryForMediatorMediaAsync(client, location.ToMediaKeyBuilder(mediaType), mepsUnit, interactions, guard);

        public static Task<IEnumerable<IMediaFile>> QueryForMediatorMediaAsync(
            this IPubMediaClient client,
            ICatalogMediaItem catalogMediaItem,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard) => QueryForMediatorMediaAsync(client, catalogMediaItem.MediaKey, mepsUnit, interactions, guard);

        public static Task<IEnumerable<IMediaFile>> QueryForMediatorMediaAsync(
            this IPubMediaClient client,
            ILibraryMediaItem libraryMediaItem,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard) => QueryForMediatorMediaAsync(client, libraryMediaItem.MediaKey, mepsUnit, interactions, guard);

        /// <summary>
        /// Only a multimedia record that has both a track and a key symbol takes the track or
        /// edition branches. Without them, a document id leads to a document query. With neither,
        /// an empty sequence is returned without any request or dialog.
        /// </summary>
        public static async Task<IEnumerable<IMediaFile>> QueryForMultimediaAsync(
            this IPubMediaClient client,
            Multimedia multimedia,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard,
            PublicationVariation? publicationVariation = null)
        {
            // Video is taken from the media archive and everything else from independent media.
            // The edition and document queries below ask for the same format, so the lookup at the
            // end matches their results.
            var format = multimedia.MultimediaType.MajorType == MajorMediaType.Video ? FileFormat.MediaArchive : FileFormat.IndependentMedia;

            IMediaFileQuery query;

            if (multimedia.Track is {} track
                && multimedia.KeySymbol is { } keySymbol)
            {
                // The PubsNotSupportingEditions check uses the key symbol converted to string, the
                // same value passed to the builders.
                if (publicationVariation == null || PubsNotSupportingEditions.Contains((string) keySymbol))
                {
                    var queryBuilder = client.QueryBuilder;

                    query = queryBuilder.BuildForTrack(
                        (string) keySymbol,
                        multimedia.MepsLanguageIndex is { } languageIndex ? mepsUnit.GetLanguage(languageIndex.Value)?.Symbol : null,
                        mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                        (uint) track.Value,
                        (uint) (int) multimedia.IssueTagNumber,
                        new[] { format });
                }
                else if (publicationVariation.Type == Variation.Edition)
                {
                    var variation = publicationVariation.Value;

                    if (VariationsStoredInAlternateFolders.Contains(variation))
                    {
                        query = client.QueryBuilder.BuildForEditionTrackStoredInAlternateFolders(
                            (string) keySymbol,
                            mepsUnit.GetLanguage((int) multimedia.MepsLanguageIndex.GetValueOrDefault()).Symbol,
                            mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                            (uint) track.Value,
                            (uint) (int) multimedia.IssueTagNumber,
                            variation,
                            new[] { format });
                    }
                    else
                    {
                        query = client.QueryBuilder.BuildForEditionTrack(
                            (string) keySymbol,
                            mepsUnit.GetLanguage((int) multimedia.MepsLanguageIndex.GetValueOrDefault()).Symbol,
                            mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                            (uint) track.Value,
                            (uint) (int) multimedia.IssueTagNumber,
                            variation,
                            new[] { format });
                    }
                }
                else
                {
                    throw new NotImplementedException($"Support for {publicationVariation.Type} not yet implemented");
                }
            }
            else if (multimedia.MepsDocumentId is {} documentId)
            {
                // The document query is keyed only by document id and language, so the record's
                // key symbol and issue tag play no part here.
                query = client.QueryBuilder.BuildForDocument(
                    (uint) documentId.Value,
                    multimedia.MepsLanguageIndex is { } mepsLanguageIndex ? mepsUnit.GetLanguage((int) mepsLanguageIndex).Symbol : null,
                    mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    new[] { format });
            }
            else
            {
                return Enumerable.Empty<IMediaFile>();
            }

            var mediaFilesByFormat = await QueryPubMediaAsync(query, interactions, guard);

            return mediaFilesByFormat != null && mediaFilesByFormat.TryGetValue(format, out var files)
                ? files
                : Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// The call runs through guard.GetResultOrDefaultAsync, so result may be null, and the
        /// null-conditional operators cover that case. A result carrying an error shows a
        /// no-internet dialog only when NotConnected is true; any other error, including a null
        /// flag, shows the no-media dialog. An error returns an empty dictionary, while a missing
        /// result returns null, and the callers handle both.
        /// </summary>
        public static async Task<IReadOnlyDictionary<FileFormat, IEnumerable<IMediaFile>>?> QueryPubMediaAsync(
            this IMediaFileQuery query,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            var result = await guard.GetResultOrDefaultAsync(() => query.GetMediaFilesAsync());

            if (result?.Error is { } error)
            {
                if (error.NotConnected == true)
                {
                    await interactions.Inform.Handle(InformDialog.NoInternet);
                }
                else
                {
                    await interactions.Inform.Handle(InformDialog.NoMedia);
                }

                return new Dictionary<FileFormat, IEnumerable<IMediaFile>>();
            }

            return result?.Payload;
        }

        /// <summary>
        /// Branches run in a fixed order of precedence. A positive document id wins. Next, a
        /// positive book number makes a Bible-chapter query, with Track used as the chapter. Next,
        /// any track of 0 or more makes a track query. Otherwise a publication-wide query is made.
        /// For example, a key with document id 0, book 0 and track 0 takes the track branch.
        /// </summary>
        private static async Task<IEnumerable<IMediaFile>> QueryForMediatorMediaAsync(this IPubMediaClient client, MediaKey mediaKey, IMepsUnit mepsUnit, IDialogInteractionViewModel interactions, IConditionalExecutor guard)
        {
            // Video keys use the media-archive format and all other types use independent media.
            // The chapter and track branches use this format.
            var fileFormat = mediaKey.MediaType == MediaType.Video
                ? FileFormat.MediaArchive
                : FileFormat.IndependentMedia;

            IMediaFileQuery query;

            if (mediaKey.MepsDocumentId > 0)
            {
                query = client.QueryBuilder.BuildForDocument(
                    (uint)mediaKey.MepsDocumentId,
                    mepsUnit.GetLanguage(mediaKey.MepsLanguage).Symbol,
                    mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    new[] { FileFormat.MediaArchive });
            }
            else if (mediaKey.BookNumber > 0)
            {
                query = client.QueryBuilder.BuildForBibleChapter(
                    mediaKey.KeySymbol,
                    mepsUnit.GetLanguage(mediaKey.MepsLanguage).Symbol,
                    mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    (uint) mediaKey.BookNumber,
                    (uint) mediaKey.Track,
                    new[] { fileFormat });
            }
            else if (mediaKey.Track > -1)
            {
                var queryBuilder = client.QueryBuilder;
                var symbol = mediaKey.KeySymbol;
                var language = mepsUnit.GetLanguage(mediaKey.MepsLanguage).Symbol;
                var uiLanguage = mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol;

                query = queryBuilder.BuildForTrack(
                    symbol,
                    language,
                    uiLanguage,
                    (uint) mediaKey.Track,
                    mediaKey.IssueTagNumber > 0 ? (uint?) mediaKey.IssueTagNumber : null,
                    new[] { fileFormat });
            }
            else
            {
                var queryBuilder = client.QueryBuilder;
                var symbol = mediaKey.KeySymbol;
                var language = mepsUnit.GetLanguage(mediaKey.MepsLanguage).Symbol;
                var uiLanguage = mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol;

                query = queryBuilder.BuildForPublication(
                    symbol,
                    language,
                    uiLanguage,
                    mediaKey.IssueTagNumber > 0 ? (uint?) mediaKey.IssueTagNumber : null,
                    new[] { FileFormat.MediaArchive });
            }

            var mediaFilesByFormat = await QueryPubMediaAsync(query, interactions, guard);

            return mediaFilesByFormat != null && mediaFilesByFormat.TryGetValue(FileFormat.MediaArchive, out var files)
                ? files.Where(@file => @file.FrameHeight > 0)
                : Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// Shared by the public document overloads. It takes the media-archive list, finds the
        /// track whose markers carry documentId, and returns every file on that track.
        /// </summary>
        private static async Task<IEnumerable<IMediaFile>> QueryForDocumentAsync(
            this IMediaFileQuery query,
            MepsDocumentId documentId,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            var mediaFilesByFormat = await QueryPubMediaAsync(query, interactions, guard);

            if (mediaFilesByFormat == null 
                || !mediaFilesByFormat.TryGetValue(FileFormat.MediaArchive, out var files))
            {
                return Enumerable.Empty<IMediaFile>();
            }

            if (files.FindTrack(documentId) is {} track)
            {
                return files.Where(@file => @file.Track == track);
            }

            // The query succeeded but no file's markers named the document, so the user sees the
            // no-media dialog here. Failed queries were already reported inside
            // QueryPubMediaAsync.
            await interactions.Inform.Handle(InformDialog.NoMedia);

            return Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// The Validation checks reject a null or empty file list and null settings before any work
        /// is done. Filtering by frame height happens after that check, so it does not prevent an
        /// empty list later on.
        /// </summary>
        public static StreamOptions ToStreamOptions(this IEnumerable<IMediaFile> remoteMediaFiles, ISettings settings)
        {
            Validation.Requires.NotNullOrEmpty(remoteMediaFiles, nameof(remoteMediaFiles));
            Validation.Requires.NotNull(settings, nameof(settings));

            remoteMediaFiles = remoteMediaFiles.Where(@file => @file.FrameHeight > 0);

            // The preferred resolution comes from settings, or 360 when the key is absent. It is
            // passed to FindClosest together with the frame heights of the remaining files.
            var selectedResolution = settings.GetValueOrDefault("preferred_streaming_resolution", 360)
                .FindClosest(remoteMediaFiles.Select(m => m.FrameHeight));

            // Files are grouped by frame height and the first file of each height becomes its
            // source.
            var sources = remoteMediaFiles
                .GroupBy(metadata => metadata.FrameHeight)
                .ToDictionary(
                    group => group.Key,
                    group => new VideoSource(group.First().File.DownloadUrl, group.First().Label));

            // The sources dictionary is indexed by selectedResolution and First looks for a file
            // at that height, so both rely on FindClosest returning one of the listed heights. The
            // duration is taken from the first file at that height, in seconds.
            return new StreamOptions(sources[selectedResolution], sources, TimeSpan.FromSeconds(remoteMediaFiles.First(@file => @file.FrameHeight == selectedResolution).Duration));
        }

        /// <summary>
        /// Returns the track of the first file whose marker container's document id equals
        /// documentId. Files with no markers compare as null and never match, and the result is
        /// null when nothing matches.
        /// </summary>
        public static int? FindTrack(
            this IEnumerable<IMediaFile> mediaFiles,
            MepsDocumentId documentId)
        {
            return mediaFiles.FirstOrDefault(file => file.Markers?.DocumentId == (int?) documentId)
                ?.Track;
        }

        /// <summary>
        /// The variation values checked in the edition branches are compared exactly as they are
        /// written here.
        /// </summary>
        private static readonly string[] VariationsStoredInAlternateFolders = { "Ru" };
        /// <summary>
        /// Key symbols listed here always get a plain track query, even when an edition variation
        /// is supplied.
        /// </summary>
        internal static readonly string[] PubsNotSupportingEditions = { "km" };

        /// <summary>
        /// Yields the keys of the paragraph lookup built from the first marker container found. The
        /// result is an empty sequence instead of null when no file has markers.
        /// </summary>
        public static IEnumerable<IMarker> GetDistinctParagraphMarkers(this IEnumerable<IMediaFile> files)
        {
            return files.GetParagraphMarkersLookup()?.ParagraphsByMarker.Keys ?? Enumerable.Empty<IMarker>();
        }

        public static PubMediaParagraphMarkerLookup? GetParagraphMarkersLookup(this IEnumerable<IMediaFile> files)
        {
            // Only the first non-null Markers container among the files is used; containers on any
            // later files are ignored.
            var markersContainer = files
                .Select(@file => @file.Markers)
                .FirstOrDefault(container => container != null);

            if (markersContainer == null)
            {
                return null;
            }

            return PubMediaParagraphMarkerLookup.Create(markersContainer);
        }
    }
}
