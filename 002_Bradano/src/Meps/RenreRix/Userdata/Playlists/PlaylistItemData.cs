/*
 * Bundles a stored playlist item with the source it plays from, its media type, its duration and
 * the marker maps that PlaylistItem reads. Two factories cover the two kinds of source. One is
 * media from a location, which carries paragraph and verse marker maps. The other is independent
 * media, which gets empty marker maps. Instances are only created through these factories, since
 * the constructor is private.
 */
using System;
using System.Collections.Generic;
using Bradano.Meps.RenreRix.Userdata.Schema;

namespace Bradano.Meps.RenreRix.Userdata.Playlists {
    internal sealed class PlaylistItemData {
        internal PlaylistItemDto PlaylistItem { get; }
        internal LocationDto Location { get; }
        internal IndependentMediaDto IndependentMedia { get; }
        internal PlaybackMediaType MediaType { get; }
        internal TimeSpan Duration { get; }
        /// <summary>
        /// Each marker maps to all of its paragraph mapping rows, which may belong to several
        /// documents.
        /// </summary>
        internal IDictionary<PlaylistItemMarkerDto, IEnumerable<PlaylistItemMarkerParagraphMapDto>>
            MarkerParagraphMap { get; }
        /// <summary>
        /// Each marker maps to a single verse row, unlike the paragraph map.
        /// </summary>
        internal IDictionary<PlaylistItemMarkerDto, PlaylistItemMarkerBibleVerseMapDto> MarkerVerseMap { get; }

        /// <summary>
        /// Leaves IndependentMedia null and stores the marker maps as given. PlaylistItem
        /// enumerates these maps when its marker lists are first read, so callers pass empty
        /// dictionaries, not null, when there are no markers.
        /// </summary>
        internal static PlaylistItemData ForMepsMedia(PlaylistItemDto playlistItem,
                                                      LocationDto location,
                                                      PlaybackMediaType mediaType,
                                                      TimeSpan duration,
                                                      IDictionary<PlaylistItemMarkerDto,
                                                                  IEnumerable<PlaylistItemMarkerParagraphMapDto>> markerParagraphMap,
                                                      IDictionary<PlaylistItemMarkerDto, PlaylistItemMarkerBibleVerseMapDto> markerVerseMap)
        {
            return new PlaylistItemData(
                playlistItem, location, null, mediaType, duration, markerParagraphMap, markerVerseMap);
        }

        /// <summary>
        /// Leaves Location null and supplies new empty marker maps, so PlaylistItem's
        /// ParagraphMarkers and VerseMarkers come out as empty lists.
        /// </summary>
        internal static PlaylistItemData ForIndependentMedia(PlaylistItemDto playlistItem,
                                                             IndependentMediaDto independentMedia,
                                                             PlaybackMediaType mediaType,
                                                             TimeSpan duration)
        {
            return new PlaylistItemData(
                playlistItem,
                null,
                independentMedia,
                mediaType,
                duration,
                new Dictionary<PlaylistItemMarkerDto, IEnumerable<PlaylistItemMarkerParagraphMapDto>>(),
                new Dictionary<PlaylistItemMarkerDto, PlaylistItemMarkerBibleVerseMapDto>());
        }

        /// <summary>
        /// Stores the references as passed; the dictionaries are not copied, so any later changes
        /// the caller makes to them are visible here.
        /// </summary>
        private PlaylistItemData(PlaylistItemDto playlistItem,
                                 LocationDto location,
                                 IndependentMediaDto independentMedia,
                                 PlaybackMediaType mediaType,
                                 TimeSpan duration,
                                 IDictionary<PlaylistItemMarkerDto,
                                             IEnumerable<PlaylistItemMarkerParagraphMapDto>> markerParagraphMap,
                                 IDictionary<PlaylistItemMarkerDto,
                                             PlaylistItemMarkerBibleVerseMapDto> markerVerseMap)
        {
            PlaylistItem = playlistItem;
            Location = location;
            IndependentMedia = independentMedia;
            MediaType = mediaType;
            Duration = duration;
            MarkerParagraphMap = markerParagraphMap;
            MarkerVerseMap = markerVerseMap;
        }
    }
}
