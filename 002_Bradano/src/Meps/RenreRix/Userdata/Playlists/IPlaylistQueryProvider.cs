/*
 * Internal storage contract behind playlists, where a TagDto stands for a playlist and
 * PlaylistItemData for its items. Item creation has two overloads: one takes an
 * IndependentMediaDto, the type the media importer returns, and the other takes a LocationDto, the
 * type GetGuaranteedLocationAsync returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Schema;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    internal interface IPlaylistQueryProvider
    {
        Task<IReadOnlyList<TagDto>> GetAllPlaylistsAsync();
        Task<IReadOnlyList<PlaylistItemData>> GetAllPlaylistItemsAsync(int playlistId);

        /// <summary>
        /// The result is nullable, so creation may yield no tag.
        /// </summary>
        Task<TagDto?> CreatePlaylistAsync(string name);
        /// <summary>
        /// Reports the outcome of the rename as a boolean rather than a RenameResult.
        /// </summary>
        Task<bool> RenamePlaylistAsync(TagDto playlistTag, string newName);

        Task<PlaylistItemData> CreatePlaylistItemAsync(IndependentMediaDto media, string label, string? thumbnailFilePath, EndAction endAction, int playlistTagId, TimeSpan baseDuration, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null);
        Task<PlaylistItemData> CreatePlaylistItemAsync(string label, EndAction endAction, string? thumbnailFilePath, LocationDto location, int playlistTagId, TimeSpan baseDuration, MepsMajorMultimediaType mediaType, IEnumerable<PlaylistItemParagraphMarker> paragraphMarkers, IEnumerable<PlaylistItemVerseMarker> verseMarkers, TimeSpan? trimStartOffset = null, TimeSpan? trimEndOffset = null, uint? playlistPosition = null);
        Task<IEnumerable<string>> DeletePlaylistAsync(TagDto tagDto);
        Task<IEnumerable<string>> DeletePlaylistItemAsync(int playlistItemId);

        Task UpdatePlaylistItemAsync(PlaylistItemDto playlistItem);
        Task<IReadOnlyList<int>> MovePlaylistItemAsync(int playlistId, int playlistItemId, int newPosition);
        /// <summary>
        /// Accepts every location field at once, each nullable, together with a LocationType that
        /// names the kind of location.
        /// </summary>
        Task<LocationDto> GetGuaranteedLocationAsync(uint? bookNumber, uint? chapterNumber, uint? documentId, uint? track, uint? issueTagNumber, string keySymbol, uint? mepsLanguage, LocationType type);
        Task<IEnumerable<string>> PruneUnreferencedIndependentMediaAsync();
    }
}
