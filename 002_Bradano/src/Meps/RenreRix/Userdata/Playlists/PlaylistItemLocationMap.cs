/*
 * Indexes playlist items by where they point, so callers can find the items attached to a Bible
 * chapter, document, publication, mediator location or independent media file. The constructor
 * walks the items once, and each located item is filed under every location kind that can be
 * parsed from it, so one item may appear in several maps. Items without a location are keyed by a
 * file URI for their independent media instead. The maps are filled only in the constructor and
 * then exposed through read-only properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Schema;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    internal sealed class PlaylistItemLocationMap : IPlaylistItemLocationMap
    {
        /// <summary>
        /// If any item has neither a location nor independent media, the constructor throws partway
        /// through the loop and no map is exposed.
        /// </summary>
        internal PlaylistItemLocationMap(IEnumerable<PlaylistItem> playlistItems, DirectoryInfo independentMediaDirectory)
        {
            // These collect mutable lists while scanning. The lists are converted once the loop
            // ends.
            var bibleMap = new Dictionary<BibleChapterLocation, List<IPlaylistItem>>();
            var documentMap = new Dictionary<DocumentLocation, List<IPlaylistItem>>();
            var publicationMap = new Dictionary<PublicationLocation, List<IPlaylistItem>>();
            var mediatorMap = new Dictionary<MediatorLocation, List<IPlaylistItem>>();
            var independentMap = new Dictionary<Uri, List<IPlaylistItem>>();

            foreach (var item in playlistItems)
            {
                LocationDto location = item.Dto.Location;

                // The four parses below run independently. For example, a location that yields
                // both a document and a publication adds the item to both maps.
                if (location != null)
                {
                    // Locations can contain any combination of the following ids - publication, issue tag, document, mediator, bible location
                    // try to parse out everything possible
                    PublicationLocation publicationLocation = DtoConversions.ParsePublicationLocation(location);
                    if (publicationLocation != null)
                        MapItem(publicationMap, publicationLocation, item);

                    DocumentLocation documentLocation = DtoConversions.ParseDocumentLocation(location);
                    if (documentLocation != null)
                        MapItem(documentMap, documentLocation, item);

                    BibleChapterLocation bibleLocation = DtoConversions.ParseBibleLocation(location);
                    if (bibleLocation != null)
                        MapItem(bibleMap, bibleLocation, item);

                    MediatorLocation mediatorLocation = DtoConversions.ParseMediatorLocation(location);
                    if (mediatorLocation != null)
                        MapItem(mediatorMap, mediatorLocation, item);
                }
                else
                {
                    IndependentMediaDto independentMedia = item.Dto.IndependentMedia;

                    // Independent media is only considered when the location is null. A located
                    // item that also has independent media is never put in the URI map.
                    if (independentMedia != null)
                    {
                        // For independent media, match the file path to the actual file in the media directory for the uri
                        // if the file does not exist, use the file path as it is
                        FileInfo imageFilePath = independentMediaDirectory.EnumerateFiles()
                            .FirstOrDefault(file => file.Name == independentMedia.FilePath);

                        // A bare file name that is not in the directory is kept as a file URI in the media directory.
                        Uri imageUri = imageFilePath != null
                            ? new Uri(imageFilePath.FullName)
                            : new Uri(Path.Combine(independentMediaDirectory.FullName, independentMedia.FilePath));

                        MapItem(independentMap, imageUri, item);
                    }
                    else
                    {
                        // The message carries the playlist item id so the offending row can be
                        // identified.
                        throw new InvalidOperationException(
                            $"PlaylistItem must be mapped to either a Location or IndependentMedia - ID {item.Dto.PlaylistItem.PlaylistItemId}");
                    }
                }
            }

            // Each key is taken from a dictionary that already holds it once, so ToDictionary
            // cannot hit a duplicate key here.
            ItemsByBibleChapter = bibleMap.ToDictionary(entry => entry.Key, entry => entry.Value.AsEnumerable());
            ItemsByDocument = documentMap.ToDictionary(entry => entry.Key, entry => entry.Value.AsEnumerable());
            ItemsByPublication = publicationMap.ToDictionary(entry => entry.Key, entry => entry.Value.AsEnumerable());
            ItemsByMediatorLocation = mediatorMap.ToDictionary(entry => entry.Key, entry => entry.Value.AsEnumerable());
            ItemsByIndependentUri = independentMap.ToDictionary(entry => entry.Key, entry => entry.Value.AsEnumerable());
        }

        public IReadOnlyDictionary<BibleChapterLocation, IEnumerable<IPlaylistItem>> ItemsByBibleChapter { get; }
        public IReadOnlyDictionary<DocumentLocation, IEnumerable<IPlaylistItem>> ItemsByDocument { get; }
        public IReadOnlyDictionary<PublicationLocation, IEnumerable<IPlaylistItem>> ItemsByPublication { get; }
        public IReadOnlyDictionary<MediatorLocation, IEnumerable<IPlaylistItem>> ItemsByMediatorLocation { get; }
        public IReadOnlyDictionary<Uri, IEnumerable<IPlaylistItem>> ItemsByIndependentUri { get; }

        /// <summary>
        /// Adds the item to the list for its key, creating that list on first use. Every list
        /// therefore holds at least one item, in input order. For example, two items with equal
        /// document locations share one key whose list holds both.
        /// </summary>
        private static void MapItem<TKey>(IDictionary<TKey, List<IPlaylistItem>> map, TKey key, IPlaylistItem item)
        {
            if (!map.TryGetValue(key, out List<IPlaylistItem> list))
            {
                list = new List<IPlaylistItem>();
                map.Add(key, list);
            }

            list.Add(item);
        }
    }
}
