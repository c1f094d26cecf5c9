/*
 * Declares how items get into a playlist from several sources: a raw media stream, a document in
 * an installed or streamed publication, Mediator media, Bible chapters with verse markers, and an
 * image taken from a marker. Each method receives the target playlist and returns the new item, or
 * a sequence of items, asynchronously. An optional position, null by default, lets the caller
 * place the new entries at a chosen slot.
 */
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App.Services.Playlists
{
    public interface IPlaylistItemAdder
    {
        /// <summary>
        /// The caller passes the open stream together with its path and file name; title and
        /// position default to null.
        /// </summary>
        Task<IPlaylistItem> AddIndependentItemAsync(IPlaylist destination, Stream mediaFile, string path, string filename, string title = null, uint? position = null);

        /// <summary>
        /// The installed and streaming variants match except for their source argument: an
        /// IMediaCard here, StreamOptions below. The markers dictionary pairs each marker view
        /// model with its paragraph marker.
        /// </summary>
        Task<IEnumerable<IPlaylistItem>> AddInstalledDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, string label, IMediaCard mediaCard, uint? position = null);
        Task<IEnumerable<IPlaylistItem>> AddStreamingDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, string label, StreamOptions streamOptions, uint? position = null);

        /// <summary>
        /// Unlike the two above, this takes markers as a plain sequence with an explicit duration,
        /// returns one item and has no position parameter.
        /// </summary>
        Task<IPlaylistItem> AddDocumentPlaylistItemAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, IEnumerable<PlaylistItemParagraphMarker> markers, PlaybackMediaType mediaType, string label, TimeSpan duration);

        /// <summary>
        /// The three streaming Mediator overloads take a location with media type, label and stream
        /// options, a media item alone, or a Multimedia entity with label and duration.
        /// </summary>
        Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, MediatorLocation location, PlaybackMediaType mediaType, string label, StreamOptions streamOptions, uint? position = null);
        Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, IMediaItem mediatorItem, uint? position = null);
        Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, Multimedia multimedia, string label, TimeSpan duration, uint? position = null);
        /// <summary>
        /// Local counterpart of the streaming Mediator overloads, fed by a media card already
        /// present.
        /// </summary>
        Task<IPlaylistItem> AddLocalMediatorPlaylistItemAsync(IPlaylist playlist, IMediaCard mediaCard, uint? position = null);

        /// <summary>
        /// Installed Bible audio comes from a media card and returns one item per resulting entry.
        /// </summary>
        Task<IEnumerable<IPlaylistItem>> AddInstalledBiblePlaylistItemsAsync(IPlaylist playlist, IMediaCard mediaCard, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<ViewModels.Player.Markers.JwpubVerseMarkerViewModel> verseMarkers, uint? position = null);
        /// <summary>
        /// Returns a single item for one given media file and has no position parameter.
        /// </summary>
        Task<IPlaylistItem> AddStreamingBiblePlaylistItemAsync(IPlaylist playlist, LanguageId languageId, IMediaFile mediaFile, BibleInfo bibleInfo, ChapterLocation chapterLocation);
        /// <summary>
        /// The two streaming Bible overloads differ in their marker type: this one needs BibleInfo
        /// with JwpubVerseMarkerViewModel markers, the next uses PubMediaVerseMarkerViewModel
        /// markers without BibleInfo.
        /// </summary>
        Task<IEnumerable<IPlaylistItem>> AddStreamingBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, StreamOptions streamOptions, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<ViewModels.Player.Markers.JwpubVerseMarkerViewModel> verseMarkers, uint? position = null);
        Task<IEnumerable<IPlaylistItem>> AddStreamingBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, StreamOptions streamOptions, ChapterLocation chapterLocation, IEnumerable<ViewModels.Player.Markers.PubMediaVerseMarkerViewModel> verseMarkers, uint? position = null);

        /// <summary>
        /// The marker comes first here, the reverse of the playlist-first order used by the other
        /// methods.
        /// </summary>
        Task<IPlaylistItem> AddImageFromMarkerAsync(IMediaMarkerViewModel marker, IPlaylist playlist);
    }
}
