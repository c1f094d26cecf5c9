/*
 * Contracts for a playlist and its items. IPlaylist exposes its name, cover image, items and an
 * index of items by location, all as observables. It offers one add method per source: a document,
 * a Bible chapter, a mediator location, an uploaded stream, or a remote URI. IPlaylistItem exposes
 * its own settings as observables and changes them asynchronously. IPlaylistItemLocationMap groups
 * items under the location types defined in the Locations namespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Operations;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    public interface IPlaylist
    {
        IObservable<string> CoverImagePath { get; }
        IObservable<IReadOnlyList<IPlaylistItem>> PlaylistItems { get; }
        IObservable<IPlaylistItemLocationMap> LocationMap { get; }
        IObservable<string> Name { get; }

        Task<RenameResult> RenameAsync(string newName);
        /// <summary>
        /// The trailing thumbnail, trim offsets and playlist position are optional and default to
        /// null.
        /// </summary>
        Task<IPlaylistItem> AddDocumentPlaylistItemAsync(PublicationLocation publication, DocumentLocation document, IEnumerable<PlaylistItemParagraphMarker> paragraphMarkers, PlaybackMediaType mediaType, string label, EndAction endAction, TimeSpan baseDuration, Thumbnail? thumbnail = null, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null);
        /// <summary>
        /// Unlike the document variant, a Bible item takes verse markers instead of paragraph
        /// markers, plus an optional document id.
        /// </summary>
        Task<IPlaylistItem> AddBiblePlaylistItemAsync(PublicationLocation publicationLocation, BibleChapterLocation chapterLocation, IEnumerable<PlaylistItemVerseMarker> verseMarkers, PlaybackMediaType mediaType, string label, uint? documentId, EndAction endAction, TimeSpan baseDuration, Thumbnail? thumbnail = null, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null);
        Task<IPlaylistItem> AddMediatorPlaylistItemAsync(MediatorLocation location, PlaybackMediaType mediaType, string label, EndAction endAction, TimeSpan baseDuration, Thumbnail? thumbnail = null, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null);
        /// <summary>
        /// The only add method that takes raw bytes, passed together with their original file name
        /// and MIME type.
        /// </summary>
        Task<IPlaylistItem> AddIndependentPlaylistItemAsync(Stream file, string originalFilename, string mimeType, string label, EndAction endAction, TimeSpan duration, Thumbnail? thumbnail = null, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null);
        /// <summary>
        /// A remote item takes only a name, a URI and an optional position, with no media type, end
        /// action, duration or thumbnail.
        /// </summary>
        Task<IPlaylistItem> AddRemotePlaylistItemAsync(string displayName, Uri remoteMedia, uint? playlistPosition = null);

        Task DeleteAsync();
    }

    public interface IPlaylistItem : IEquatable<IPlaylistItem>
    {
        PlaybackMediaType MediaType { get; }
        IObservable<string> Label { get; }
        IObservable<string> ThumbnailFilePath { get; }
        IObservable<EndAction> EndAction { get; }
        IObservable<TimeSpan?> StartTrimOffset { get; }
        IObservable<TimeSpan?> EndTrimOffset { get; }
        TimeSpan BaseDuration { get; }
        IReadOnlyList<PlaylistItemParagraphMarker> ParagraphMarkers { get; }
        IReadOnlyList<PlaylistItemVerseMarker> VerseMarkers { get; }

        Task RenameAsync(string newName);
        Task SetEndActionAsync(EndAction endAction);
        Task TrimAsync(TimeSpan? startOffset, TimeSpan? endOffset);
        Task SetThumbnailAsync(Thumbnail thumbnail);
        Task DeleteAsync();
        Task<IReadOnlyList<IReorderOption>> GetReorderOptionsAsync();
    }

    public interface IPlaylistItemLocationMap
    {
        /// <summary>
        /// Keys use each location type's own Equals, so documents group regardless of track, while
        /// mediator keys must match on all five fields.
        /// </summary>
        IReadOnlyDictionary<BibleChapterLocation, IEnumerable<IPlaylistItem>> ItemsByBibleChapter { get; }
        IReadOnlyDictionary<DocumentLocation, IEnumerable<IPlaylistItem>> ItemsByDocument { get; }
        IReadOnlyDictionary<PublicationLocation, IEnumerable<IPlaylistItem>> ItemsByPublication { get; }
        IReadOnlyDictionary<MediatorLocation, IEnumerable<IPlaylistItem>> ItemsByMediatorLocation { get; }
        IReadOnlyDictionary<Uri, IEnumerable<IPlaylistItem>> ItemsByIndependentUri { get; }
    }
}
