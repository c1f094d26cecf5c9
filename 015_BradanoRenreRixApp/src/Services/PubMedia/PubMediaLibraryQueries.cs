/*
 * Turns the app's media references (mediator items, locations, multimedia records, Bible chapters
 * and books, and publication keys) into media-file queries, sends them, and returns the matching
 * files. Each public entry point picks a query builder based on which identifiers are present. The
 * builders resolve language indexes to symbols through the unit service and add the current UI
 * language. SendQuery runs every query through the supplied guard, reports failures through the
 * interaction dialogs, and deduplicates the payload for each file format. Callers then read one
 * format from the resulting map or, for document queries, narrow the files to the track that holds
 * the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.Core.Linq;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.PubMedia.Query;
using Bradano.Meps.XPlat.Http;
using MediaType = Bradano.RenreRix.Meps.JWMedia.MediaType;
using MediatorMediaType = Bradano.Meps.Mediator.Entity.MediaType;

namespace Bradano.RenreRix.App.Services.PubMedia
{
    /// <summary>
    /// Holds no per-query state beyond the two injected services and three constants; result paths
    /// fall back to an empty sequence, or null for the jwpub URL, rather than a null collection.
    /// </summary>
    public sealed class PubMediaLibraryQueries : IPubMediaLibraryQueries
    {
        private readonly IPubMediaClient _pubMedia;
        private readonly IMepsUnit _mepsUnit;

        /// <summary>
        /// Key symbols for which BuildTrackQuery ignores any publication variation and sends a
        /// plain track query; the match is exact and case-sensitive.
        /// </summary>
        private static readonly string[] PubsNotSupportingEditions = { "km" };
        /// <summary>
        /// Variation values whose edition tracks go to the alternate-folder builder in
        /// BuildEditionQuery; they are also matched exactly and case-sensitively.
        /// </summary>
        private static readonly string[] VariationsStoredInAlternateFolders = { "Ru" };
        /// <summary>
        /// Key symbol used by every Bible chapter and Bible book query, whatever publication key
        /// the caller passes in.
        /// </summary>
        private const string NwtSymbol = "nwt";

        /// <param name="pubMedia">Pass `null` to use the default `ServiceLocator`.</param>
        /// <param name="mepsUnit">Pass `null` to use the default `ServiceLocator`.</param>
        public PubMediaLibraryQueries(
            IPubMediaClient? pubMedia = null,
            IMepsUnit? mepsUnit = null)
        {
            // Services are resolved once, here, so a service registered with the locator after
            // construction is not picked up. Passing both arguments keeps the locator out of it
            // entirely.
            _pubMedia = pubMedia ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
            _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
        }

        /// <summary>
        /// Throws when the item has neither a document ID nor a pub symbol. Otherwise it returns
        /// the Video or Audio entry of the response, depending on the item's type.
        /// </summary>
        public async Task<IEnumerable<IMediaFile>> Query(
            IMediaItem mediatorItem,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            IMediaFileQuery query;

            // The document ID takes precedence over the pub symbol when both are set. With a
            // track, BuildDocumentQuery can turn this into a document-and-track query.
            if (mediatorItem.DocumentId is { } i)
            {
                query = BuildDocumentQuery((uint) i, (uint?) mediatorItem.Track,
                    mediatorItem.LanguageSymbol);
            }
            else if (mediatorItem.PubSymbol is { } pubSymbol)
            {
                // No publication variation is passed, so BuildTrackQuery always takes its plain
                // track path here.
                query = mediatorItem.Track is { } track
                    ? BuildTrackQuery(pubSymbol, (uint?) mediatorItem.IssueDate,
                        mediatorItem.LanguageSymbol, (uint) track, null)
                    : BuildFullPubQuery(pubSymbol, mediatorItem.LanguageSymbol,
                        (uint?) mediatorItem.IssueDate);
            }
            else
            {
                throw new InvalidOperationException(
                    "Malformed Mediator item. Must contain document ID or pub symbol.");
            }

            var fileMap = await SendQuery(
                query,
                interactions,
                guard);

            // The item's media type only selects which format entry to read; any type other than
            // Video reads the Audio entry. Files with a frame height of zero or less are dropped.
            return fileMap is not null &&
                   fileMap.TryGetValue(
                       mediatorItem.Type == MediatorMediaType.Video
                           ? FileFormat.Video
                           : FileFormat.Audio, out var files)
                ? files.Where(file => file.FrameHeight > 0)
                : Enumerable.Empty<IMediaFile>();
        }

        public async Task<IEnumerable<IMediaFile>> Query(
            MediatorLocation location,
            MediaType mediaType,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            IMediaFileQuery query;

            // Same selection order as the mediator overload: document ID first, then key symbol.
            // Without a track, the key symbol goes through BuildPubSymbolQuery, which converts the
            // language index into a symbol.
            if (location.MepsDocumentId is { } i)
            {
                query = BuildDocumentQuery(i, location.Track, location.MepsLanguage);
            }
            else if(location.KeySymbol is { } keySymbol)
            {
                query = location.Track is { } t
                    ? BuildTrackQuery(
                        keySymbol,
                        (uint?)location.IssueTagNumber,
                        location.MepsLanguage,
                        t,
                        null)
                    : BuildPubSymbolQuery(
                        keySymbol,
                        location.MepsLanguage,
                        (uint?)location.IssueTagNumber);
            }
            else
            {
                throw new InvalidOperationException(
                    "Malformed Mediator item. Must contain document ID or pub symbol.");
            }

            var fileMap = await SendQuery(
                query,
                interactions,
                guard);

            return fileMap is not null &&
                   fileMap.TryGetValue(mediaType == MediaType.Video
                           ? FileFormat.Video
                           : FileFormat.Audio, out var files)
                ? files.Where(file => file.FrameHeight > 0)
                : Enumerable.Empty<IMediaFile>();
        }

        public async Task<IEnumerable<IMediaFile>> Query(
            Multimedia multimedia,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            IMediaFileQuery query;

            // Here the key symbol is checked before the document ID, the reverse of the overloads
            // above, so a record that has both gets a publication or track query.
            if (multimedia.KeySymbol is { } keySymbol)
            {
                // The track branch passes the variation parsed from the file path, so edition
                // tracks can be requested. A missing language index throws before any query is
                // built. In the pub branch, the ?. lets a null language lookup through as a null
                // language symbol.
                query = multimedia.Track is { } track
                    ? BuildTrackQuery(
                        (string) keySymbol,
                        GetIssueTagNumber(multimedia),
                        (uint) (multimedia.MepsLanguageIndex?.Value ?? throw new InvalidOperationException("Track queries require a valid language.")),
                        (uint) track.Value,
                        GetPublicationVariation(multimedia))
                    : BuildFullPubQuery(
                        (string) keySymbol,
                        _mepsUnit.GetLanguage(
                            multimedia.MepsLanguageIndex?.Value ??
                            throw new InvalidOperationException("Pub queries require a valid language.")
                        )?.Symbol,
                        GetIssueTagNumber(multimedia));
            }
            else if (multimedia.MepsDocumentId is { } mepsDocumentId)
            {
                // Track and language index come from the record and may be null; see
                // BuildDocumentQuery for when the track is dropped.
                query = BuildDocumentQuery(multimedia, mepsDocumentId);
            }
            else
            {
                // A record with neither identifier yields no files and shows no dialog, unlike the
                // ExtractMultimedia overload.
                return Enumerable.Empty<IMediaFile>();
            }

            var fileMap = await SendQuery(
                query,
                interactions,
                guard);

            // Unlike the first two overloads, no frame-height filter is applied here.
            return fileMap is not null &&
                   fileMap.TryGetValue(multimedia.MultimediaType.MajorType == MajorMediaType.Video
                           ? FileFormat.Video
                           : FileFormat.Audio, out var files)
                ? files
                : Enumerable.Empty<IMediaFile>();
        }

        public async Task<IEnumerable<IMediaFile>> Query(
            ExtractMultimedia multimedia,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            IMediaFileQuery query;

            // A track query needs both a key symbol and a track; a key symbol without a track
            // falls through to the document ID check. A missing language index is passed on as
            // null rather than throwing, although a null language together with a parsed variation
            // still throws in BuildTrackQuery.
            if (multimedia.KeySymbol is { } keySymbol &&
                multimedia.Track is { } track)
            {
                query = BuildTrackQuery(
                    (string) keySymbol,
                    GetIssueTagNumber(multimedia),
                    (uint?) multimedia.MepsLanguageIndex?.Value,
                    (uint) track.Value,
                    GetPublicationVariation(multimedia));
            }
            else if (multimedia.MepsDocumentId is { } mepsDocumentId)
            {
                query = BuildDocumentQuery(
                    (uint) mepsDocumentId.Value,
                    (uint?) multimedia.Track?.Value,
                    (uint?) multimedia.MepsLanguageIndex?.Value);
            }
            else
            {
                // Missing identifiers are shown to the user as a technical error before the method
                // returns nothing.
                await interactions.Inform.Handle(InformDialog.TechnicalError);
                return Enumerable.Empty<IMediaFile>();
            }

            var fileMap = await SendQuery(
                query,
                interactions,
                guard);

            // Only the Video entry is read, whatever the record's media type.
            return fileMap is not null &&
                   fileMap.TryGetValue(FileFormat.Video, out var files)
                ? files
                : Enumerable.Empty<IMediaFile>();
        }

        public async Task<IEnumerable<IMediaFile>> Query(
            ChapterLocation bibleChapter,
            int language,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            // The language is a unit language index, which BuildBibleChapterQuery converts into a
            // symbol. The key symbol is always NwtSymbol.
            var fileMap = await SendQuery(
                BuildBibleChapterQuery(NwtSymbol, language, bibleChapter),
                interactions,
                guard);

            return fileMap is not null &&
                   fileMap.TryGetValue(FileFormat.Video, out var files)
                ? files
                : Enumerable.Empty<IMediaFile>();
        }

        public async Task<IEnumerable<IMediaFile>> Query(
            IPublicationKey bibleKey,
            BookNumber bookNumber,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            // Only the language is taken from bibleKey; its key symbol is not used.
            var fileMap = await SendQuery(
                BuildBibleBookQuery(bibleKey, bookNumber),
                interactions,
                guard);

            return fileMap is not null &&
                   fileMap.TryGetValue(FileFormat.Video, out var files)
                ? files
                : Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// Returns the download URL of the first Jwpub file. It returns null when the guard
        /// produces no response, or when the map has no Jwpub entry, which includes the empty map
        /// returned after an error dialog.
        /// </summary>
        public async Task<Uri?> QueryJwpub(
            IPublicationKey publicationKey,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            var fileMap = await SendQuery(
                BuildJwpubQuery(publicationKey),
                interactions,
                guard);

            // Only the first Jwpub file is used. If that entry exists but holds no files,
            // First throws.
            return fileMap is not null &&
                   fileMap.TryGetValue(FileFormat.Jwpub, out var files)
                ? new Uri(files.First().File.DownloadUrl)
                : null;
        }

        public async Task<IEnumerable<IMediaFile>> QueryPublicationMedia(
            IPublicationKey publicationKey,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            // Full publication query; the whole Video entry is returned without narrowing to a
            // document or track.
            var fileMap = await SendQuery(
                BuildFullPubQuery(publicationKey),
                interactions,
                guard);

            return fileMap is not null &&
                   fileMap.TryGetValue(FileFormat.Video, out var files)
                ? files
                : Enumerable.Empty<IMediaFile>();
        }

        /// <summary>
        /// The publication's files are fetched, then SendQueryForDocument keeps only the track that
        /// carries documentId.
        /// </summary>
        public Task<IEnumerable<IMediaFile>> Query(
            int documentId,
            ICatalogPublication targetPub,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard) =>
                SendQueryForDocument(
                    BuildPubSymbolQuery(
                        targetPub.KeySymbol,
                        targetPub.MepsLanguageId,
                        targetPub.IssueTagNumber),
                    (uint) documentId,
                    interactions,
                    guard);

        public Task<IEnumerable<IMediaFile>> Query(
            DocumentLocation document,
            IPublicationKey? publicationKey,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            // Without a publication key, the document's own ID, track and language drive the
            // query.
            if (publicationKey is null)
            {
                return SendQueryForDocument(
                    BuildDocumentQuery(
                        document.MepsDocumentId,
                        document.Track,
                        document.MepsLanguage),
                    document.MepsDocumentId,
                    interactions,
                    guard);
            }

            // With a track, QueryTrack returns the first format entry without checking the
            // document ID. Without a track, the whole publication is fetched and then narrowed to
            // the document's track.
            return document.Track is { } track
                ? QueryTrack(
                    track, publicationKey,
                    interactions, guard, null)
                : SendQueryForDocument(
                    BuildFullPubQuery(publicationKey),
                    document.MepsDocumentId,
                    interactions, guard);
        }

        public Task<IEnumerable<IMediaFile>> Query(
            TrackNumber track,
            IPublicationKey publicationKey,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard,
            PublicationVariation? publicationVariation = null) =>
            QueryTrack(
                (uint) (int) track, publicationKey,
                interactions, guard, publicationVariation);

        /// <summary>
        /// An empty, whitespace or unparsable file name gives null, which makes BuildTrackQuery
        /// send a plain track query.
        /// </summary>
        private static PublicationVariation? GetPublicationVariation(string filename) =>
            !string.IsNullOrWhiteSpace(filename) &&
            FilenameParser.TryParse(filename, out var info)
                ? info.GetPublicationVariation()
                : null;

        private static PublicationVariation? GetPublicationVariation(Multimedia multimedia) =>
            GetPublicationVariation((string)multimedia.FilePath);

        private static PublicationVariation? GetPublicationVariation(ExtractMultimedia multimedia) =>
            GetPublicationVariation((string)multimedia.FilePath);

        /// <summary>
        /// Issue tags of zero or less count as absent. For example, a tag of 5 stays 5, while 0
        /// becomes null.
        /// </summary>
        private static uint? GetIssueTagNumber(IPublicationKey publicationKey) =>
            publicationKey.IssueTagNumber > 0
                ? (uint?) publicationKey.IssueTagNumber
                : null;

        /// <summary>
        /// Never null: a zero tag becomes 0 rather than null, so the null check for editions in
        /// BuildTrackQuery does not throw for these records.
        /// </summary>
        private static uint? GetIssueTagNumber(Multimedia multimedia) =>
            (uint) (int) multimedia.IssueTagNumber;

        /// <summary>
        /// Same conversion as the Multimedia overload; never null.
        /// </summary>
        private static uint? GetIssueTagNumber(ExtractMultimedia multimedia) =>
            (uint) (int) multimedia.IssueTagNumber;

        private async Task<IEnumerable<IMediaFile>> QueryTrack(
            uint track,
            IPublicationKey publicationKey,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard,
            PublicationVariation? publicationVariation)
        {
            var fileMap = await SendQuery(BuildTrackQuery(
                    publicationKey,
                    track,
                    publicationVariation),
                interactions,
                guard);

            // The first entry of the map is taken regardless of its format key. An empty map
            // yields a default pair whose Value is null, so the ?? returns an empty sequence; a
            // null map does the same through the ?. operator.
            return (fileMap
                       ?.FirstOrDefault()
                       .Value
                   ?? Enumerable.Empty<IMediaFile>());
        }

        private IMediaFileQuery BuildJwpubQuery(IPublicationKey publicationKey)
        {
            // The only builder that requests the Jwpub format instead of Video. It applies the
            // same zero-or-less issue-tag rule as GetIssueTagNumber.
            return _pubMedia.QueryBuilder.BuildForPublication(
                publicationKey.KeySymbol,
                _mepsUnit.GetLanguage(publicationKey.MepsLanguage).Symbol,
                _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                publicationKey.IssueTagNumber > 0
                    ? (uint?) publicationKey.IssueTagNumber
                    : null,
                FileFormat.Jwpub);
        }

        /// <summary>
        /// The language index is widened to uint? so that this path can share BuildPubSymbolQuery
        /// with callers whose language is optional.
        /// </summary>
        private IMediaFileQuery BuildFullPubQuery(IPublicationKey publicationKey) =>
            BuildPubSymbolQuery(
                publicationKey.KeySymbol,
                (uint?) publicationKey.MepsLanguage, GetIssueTagNumber(publicationKey));

        /// <summary>
        /// A null language index becomes a null language symbol without any lookup.
        /// </summary>
        private IMediaFileQuery BuildPubSymbolQuery(
            string keySymbol,
            uint? language,
            uint? issueTagNumber) =>
            BuildFullPubQuery(
                keySymbol,
                language is { } l ? _mepsUnit.GetLanguage((int) l).Symbol : null,
                issueTagNumber);

        private IMediaFileQuery BuildFullPubQuery(
            string keySymbol, string? languageSymbol,
            uint? issueTagNumber)
        {
            // Publication queries request the Video format, whatever entry the caller later reads
            // from the map. The UI language is taken from the current UI culture at the moment the
            // query is built.
            return _pubMedia.QueryBuilder.BuildForPublication(
                keySymbol,
                languageSymbol,
                _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                issueTagNumber,
                FileFormat.Video);
        }

        private IMediaFileQuery BuildDocumentQuery(Multimedia multimedia, MepsDocumentId documentId) =>
            BuildDocumentQuery(
                (uint)documentId.Value,
                (uint?) multimedia.Track?.Value,
                (uint?) multimedia.MepsLanguageIndex?.Value);

        /// <summary>
        /// A language index is converted to a symbol only when present; null passes through as a
        /// null symbol.
        /// </summary>
        private IMediaFileQuery BuildDocumentQuery(uint documentId, uint? track, uint? language) =>
            BuildDocumentQuery(
                documentId, track,
                language is { } l
                    ? _mepsUnit.GetLanguage((int) l).Symbol
                    : null);

        private IMediaFileQuery BuildDocumentQuery(uint documentId, uint? track, string? language)
        {
            // A document-and-track query needs both a track and a language symbol; if either is
            // missing, the track is dropped. For example, track 3 with a null language goes to
            // BuildForDocument with a null language.
            if (track is null || language is null)
            {
                return _pubMedia.QueryBuilder.BuildForDocument(
                    documentId,
                    language,
                    _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    FileFormat.Video);
            }

            return _pubMedia.QueryBuilder.BuildForDocumentAndTrack(
                documentId,
                track.Value,
                language,
                _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                FileFormat.Video);
        }

        /// <summary>
        /// Uses GetIssueTagNumber, so an issue tag of zero reaches the builder as null.
        /// </summary>
        private IMediaFileQuery BuildTrackQuery(
            IPublicationKey publicationKey,
            uint track,
            PublicationVariation? publicationVariation) =>
            BuildTrackQuery(
                publicationKey.KeySymbol,
                GetIssueTagNumber(publicationKey),
                (uint) publicationKey.MepsLanguage,
                track,
                publicationVariation);

        /// <summary>
        /// A language index is converted to a symbol only when present, so null language indexes
        /// reach the final overload as null symbols.
        /// </summary>
        private IMediaFileQuery BuildTrackQuery(
            string keySymbol,
            uint? issueTagNumber,
            uint? language,
            uint track,
            PublicationVariation? publicationVariation) =>
            BuildTrackQuery(
                keySymbol,
                issueTagNumber,
                language is { } l
                    ? _mepsUnit.GetLanguage((int) l).Symbol
                    : null,
                track,
                publicationVariation);

        private IMediaFileQuery BuildTrackQuery(
            string keySymbol,
            uint? issueTagNumber,
            string? languageSymbol,
            uint track,
            PublicationVariation? publicationVariation)
        {
            // Without a variation, or for key symbols listed in PubsNotSupportingEditions, the
            // variation is ignored and a plain track query is built.
            if (publicationVariation is null ||
                PubsNotSupportingEditions.Contains(keySymbol))
            {
                return _pubMedia.QueryBuilder.BuildForTrack(
                    keySymbol,
                    languageSymbol,
                    _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    track,
                    issueTagNumber,
                    FileFormat.Video);
            }

            var variation = publicationVariation;
            // Only edition variations with a known language are handled. Any other type, or a null
            // language, throws NotImplementedException, and the type check takes priority when
            // choosing the message.
            if (variation.Type != Variation.Edition ||
                languageSymbol is null)
            {
                throw new NotImplementedException(variation.Type != Variation.Edition
                    ? $"{variation.Type} is not yet supported."
                    : "Language must not be null when querying for variation.");
            }

            // Edition queries need an issue tag; a null tag throws here, after the variation and
            // language checks have passed.
            return BuildEditionQuery(
                keySymbol,
                issueTagNumber ?? throw new InvalidOperationException(
                    "Issue tag number is required to query for editions."),
                languageSymbol,
                track,
                variation.Value);
        }

        private IMediaFileQuery BuildEditionQuery(
            string keySymbol,
            uint issueTagNumber,
            string languageSymbol,
            uint track,
            string variation) =>
            VariationsStoredInAlternateFolders.Contains(variation)
                ? _pubMedia.QueryBuilder.BuildForEditionTrackStoredInAlternateFolders(
                    keySymbol,
                    languageSymbol,
                    _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    track,
                    issueTagNumber,
                    variation,
                    FileFormat.Video)
                : _pubMedia.QueryBuilder.BuildForEditionTrack(
                    keySymbol,
                    languageSymbol,
                    _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                    track,
                    issueTagNumber,
                    variation,
                    FileFormat.Video);

        private IMediaFileQuery BuildBibleBookQuery(IPublicationKey bibleKey, BookNumber bookNumber)
        {
            // The book number goes through its conversion to int to reach uint, and the language
            // comes from the key's language index.
            return _pubMedia.QueryBuilder.BuildForBibleBook(
                NwtSymbol,
                _mepsUnit.GetLanguage(bibleKey.MepsLanguage).Symbol,
                _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                (uint) (int) bookNumber,
                FileFormat.Video);
        }

        private IMediaFileQuery BuildBibleChapterQuery(
            string keySymbol,
            int language,
            ChapterLocation bibleChapter) =>
            BuildBibleChapterQuery(
                keySymbol,
                language,
                (uint)(int)bibleChapter.BookNumber,
                (uint)(int)bibleChapter.ChapterNumber);

        private IMediaFileQuery BuildBibleChapterQuery(
            string keySymbol,
            int language,
            uint book,
            uint chapter) =>
            _pubMedia.QueryBuilder.BuildForBibleChapter(
                keySymbol,
                _mepsUnit.GetLanguage(language).Symbol,
                _mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
                book,
                chapter,
                FileFormat.Video);

        private async Task<IEnumerable<IMediaFile>> SendQueryForDocument(
            IMediaFileQuery query,
            uint documentId,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            var fileMap = await SendQuery(
                query,
                interactions,
                guard);

            // An empty map, which SendQuery returns after it has already shown an error dialog,
            // fails TryGetValue and returns quietly, so no second dialog appears. A null map,
            // meaning the guard gave no response, also returns quietly.
            if (fileMap is null ||
                !fileMap.TryGetValue(FileFormat.Video, out var files))
            {
                return Enumerable.Empty<IMediaFile>();
            }

            // A file matches when either its marker document ID or its own document ID equals
            // documentId. The first match's track then selects every file on that track, such as
            // the same track at several frame heights.
            if (files.FirstOrDefault(file =>
                        file.Markers?.DocumentId == documentId ||
                        file.MepsDocumentId == documentId)
                    ?.Track is { } track)
            {
                return files.Where(file => file.Track == track);
            }

            // No matching file, or a match that has no track, is reported as a technical error.
            await interactions.Inform.Handle(InformDialog.TechnicalError);
            return Enumerable.Empty<IMediaFile>();
        }

        private async Task<IReadOnlyDictionary<FileFormat, IEnumerable<IMediaFile>>?> SendQuery(
            IMediaFileQuery query,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            // When the guard produces no response, the result becomes a null map, which callers
            // treat as no files and without a dialog.
            var response = await guard.GetResultOrDefaultAsync(
                query.GetMediaFilesAsync);

            var error = response?.Error;
            // An error response shows exactly one dialog: no-internet when NotConnected is true,
            // and a technical error otherwise, including when NotConnected is null. It then
            // returns an empty map, so callers find no format entry and add no dialog of their
            // own.
            if (error is not null)
            {
                if (error.NotConnected == true)
                {
                    await interactions.Inform.Handle(InformDialog.NoInternet);
                }
                else
                {
                    await interactions.Inform.Handle(InformDialog.TechnicalError);
                }

                return new Dictionary<FileFormat, IEnumerable<IMediaFile>>();
            }

            // Within each format, files are deduplicated on track, document ID and frame height.
            // For example, two entries for track 2, document 7 and height 720 collapse into one,
            // while the same track at 480 is kept as a separate file.
            return response == null
                ? null
                : response.Payload.ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value.DistinctBy(meta =>
                        (meta.Track, meta.MepsDocumentId, meta.FrameHeight)));
        }
    }
}
