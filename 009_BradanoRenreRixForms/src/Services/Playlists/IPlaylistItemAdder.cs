/*
 * Adds items to playlists from media streams, installed or streamed documents, mediator media,
 * Bible chapters and image markers. Methods named ...ItemsAsync return sequences, so one call may
 * add several items; the rest return one item. Ten of the thirteen methods take an optional
 * position that defaults to null; AddDocumentPlaylistItemAsync, AddStreamingBiblePlaylistItemAsync
 * and AddImageFromMarkerAsync do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Forms.Services.Playlists
{
    public interface IPlaylistItemAdder
    {
        /// <summary>
        /// Builds an item from a media stream with its path and file name rather than from catalog
        /// or publication content; title defaults to null.
        /// </summary>
        Task<IPlaylistItem> AddIndependentItemAsync(IPlaylist destination, Stream mediaFile, string path, string filename, string title = null, uint? position = null);
        /// <summary>
        /// The dictionary pairs marker view models with paragraph markers; this installed variant
        /// takes a media card, while the streaming one below takes stream options instead.
        /// </summary>
        Task<IEnumerable<IPlaylistItem>> AddInstalledDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, string label, IMediaCard mediaCard, uint? position = null);
        Task<IEnumerable<IPlaylistItem>> AddStreamingDocumentPlaylistItemsAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, PlaybackMediaType mediaType, BibleInfo bibleInfo, IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers, string label, StreamOptions streamOptions, uint? position = null);
        /// <summary>
        /// Unlike the other document methods, this one takes a plain marker list and an explicit
        /// duration, and returns a single item.
        /// </summary>
        Task<IPlaylistItem> AddDocumentPlaylistItemAsync(IPlaylist playlist, PublicationLocation publicationLocation, DocumentLocation documentLocation, IEnumerable<PlaylistItemParagraphMarker> markers, PlaybackMediaType mediaType, string label, TimeSpan duration);
        /// <summary>
        /// Three overloads add a streamed mediator item: from a location with stream options, from
        /// a catalog item, or from multimedia with a label and duration.
        /// </summary>
        Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, MediatorLocation location, PlaybackMediaType mediaType, string label, StreamOptions streamOptions, uint? position = null);
        Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, ICatalogMediaItem catalogItem, uint? position = null);
        Task<IPlaylistItem> AddStreamingMediatorPlaylistItemAsync(IPlaylist playlist, Multimedia multimedia, string label, TimeSpan duration, uint? position = null);
        /// <summary>
        /// Local counterpart that builds the item from a media card.
        /// </summary>
        Task<IPlaylistItem> AddLocalMediatorPlaylistItemAsync(IPlaylist playlist, IMediaCard mediaCard, uint? position = null);
        /// <summary>
        /// Installed Bible chapter variant taking a media card, BibleInfo and
        /// JwpubVerseMarkerViewModel markers.
        /// </summary>
        Task<IEnumerable<IPlaylistItem>> AddInstalledBiblePlaylistItemsAsync(IPlaylist playlist, IMediaCard mediaCard, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, uint? position = null);
        /// <summary>
        /// Single-item streaming Bible variant built from a catalog item, with no markers.
        /// </summary>
        Task<IPlaylistItem> AddStreamingBiblePlaylistItemAsync(IPlaylist playlist, LanguageId languageId, ICatalogMediaItem catalogItem, BibleInfo bibleInfo, ChapterLocation chapterLocation);
        /// <summary>
        /// The two streaming Bible overloads differ in marker type: JwpubVerseMarkerViewModel
        /// together with BibleInfo, or PubMediaVerseMarkerViewModel without it.
        /// </summary>
        Task<IEnumerable<IPlaylistItem>> AddStreamingBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, StreamOptions streamOptions, BibleInfo bibleInfo, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, uint? position = null);
        Task<IEnumerable<IPlaylistItem>> AddStreamingBiblePlaylistItemsAsync(IPlaylist playlist, LanguageId languageId, StreamOptions streamOptions, ChapterLocation chapterLocation, IEnumerable<PubMediaVerseMarkerViewModel> verseMarkers, uint? position = null);
        /// <summary>
        /// Takes the marker before the playlist, whereas every other method here takes the playlist
        /// first.
        /// </summary>
        Task<IPlaylistItem> AddImageFromMarkerAsync(IMediaMarkerViewModel marker, IPlaylist playlist);
    }
}
