/*
 * Splits a playlist item that carries verse or paragraph markers into one new playlist item per
 * marker and then deletes the original. Remote items reuse a single publication image, copied into
 * a fresh stream for each new item. Installed items get a frame thumbnail taken from the video at
 * each marker's start time. Both paths end in UngroupAsync, which reads the first snapshot of the
 * playlist's items and location map and returns the new items in marker order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Media.Models;
using DynamicData;
using Validation;

namespace Bradano.RenreRix.Services.UserData
{
	public static class PlaylistItemEx
	{
		/// <summary>
		/// An item counts as clipped when it has at least one verse or paragraph marker.
		/// </summary>
		public static bool IsClipped(this IPlaylistItem playlistItem)
		{
			return playlistItem.VerseMarkers.Any() || playlistItem.ParagraphMarkers.Any();
		}

		public static async Task<IReadOnlyList<IPlaylistItem>> UngroupRemoteItemAsync(
			this IPlaylistItem item,
			IPlaylist playlist,
			IImageLocatorService imageLocator)
		{
			Requires.NotNull(playlist, nameof(playlist));
			Requires.NotNull(item, nameof(item));
			Requires.NotNull(imageLocator, nameof(imageLocator));

			// The image stream stays open for the whole ungroup, and each thumbnail request
			// rewinds it and copies it. Each new item therefore gets its own stream, which
			// UngroupAsync disposes after adding that item.
			using (Stream pubImage = await OpenPubImageAsync(playlist, item, imageLocator))
				return await UngroupAsync(playlist, item, _ =>
					{
						pubImage.Seek(0, SeekOrigin.Begin);
						var thumb = new MemoryStream();
						pubImage.CopyTo(thumb);
						return thumb;
					});
		}

		public static async Task<IReadOnlyList<IPlaylistItem>> UngroupInstalledItemAsync(
			this IPlaylistItem item,
			IPlaylist playlist,
			VideoSource videoSource)
		{
			Requires.NotNull(playlist, nameof(playlist));
			Requires.NotNull(item, nameof(item));
			Requires.NotNull(videoSource, nameof(videoSource));

			// Verse and paragraph start times are combined here, but UngroupAsync only reads one
			// marker kind.
			var positions = item.VerseMarkers
				.Select(marker => marker.MarkerStartTime)
				.Concat(item.ParagraphMarkers
					.Select(marker => marker.MarkerStartTime));

			var thumbnails = await videoSource.CreateThumbnailsAsync(
				positions.ToDictionary(timestamp => timestamp, timestamp => timestamp),
				445, 250, 80);

			return await UngroupAsync(playlist, item, timestamp => thumbnails[timestamp]);
		}

		public static async Task<Stream> OpenPubImageAsync(IPlaylist playlist, IPlaylistItem item, IImageLocatorService imageLocator)
		{
			var locationMap = await playlist.LocationMap.FirstAsync();
			var publicationEntry = locationMap.ItemsByPublication.FirstOrDefault(entry => entry.Value.Contains(item));
			var bibleEntry = locationMap.ItemsByBibleChapter.FirstOrDefault(entry => entry.Value.Contains(item));

			Stream pubImage;
			// A null key means no Bible chapter entry holds the item, so the document map is tried
			// next.
			if (bibleEntry.Key != null)
				pubImage = await imageLocator.OpenBestImageAsync(publicationEntry.Key,
					bibleEntry.Key, default(PlaylistItemVerseMarker));
			else
			{
				// First throws when no document entry contains the item, so the null-key check
				// below only handles an entry whose key is null.
				var documentEntry = locationMap.ItemsByDocument.First(entry => entry.Value.Contains(item));
				if (documentEntry.Key != null)
					pubImage = await imageLocator.OpenBestImageAsync(publicationEntry.Key,
						documentEntry.Key, default(PlaylistItemParagraphMarker));
				else throw new InvalidOperationException("Unable to locate playlist item, can't ungroup.");
			}
			return pubImage;
		}

		private static async Task<IReadOnlyList<IPlaylistItem>> UngroupAsync(IPlaylist playlist, IPlaylistItem item,
			Func<TimeSpan, Stream> getThumbnail)
		{
			var items = await playlist.PlaylistItems.FirstAsync();

			var index = items.IndexOf(item);
			// Fails before any change when the item is not in the current items snapshot.
			if (index == -1) throw new InvalidOperationException("Playlist item doesn't exist in playlist.");

			var locationMap = await playlist.LocationMap.FirstAsync();
			var publicationEntry = locationMap.ItemsByPublication.FirstOrDefault(entry => entry.Value.Contains(item));

			var newItems = new List<IPlaylistItem>();

			if (item.VerseMarkers.Any())
			{
				var bibleEntry = locationMap.ItemsByBibleChapter.First(entry => entry.Value.Contains(item));
				var endAction = await item.EndAction.FirstAsync();

				// Markers are visited last to first, and each new item is added at the original
				// item's index.
				foreach (var marker in item.VerseMarkers.Reverse())
				{
					using (var thumbnail = getThumbnail(marker.MarkerStartTime))
						newItems.Add(await playlist.AddBiblePlaylistItemAsync(publicationEntry.Key, bibleEntry.Key, new[] {marker},
							item.MediaType,
							marker.Label,
							default(uint?),
							endAction,
							marker.MarkerDuration,
							new Thumbnail(thumbnail, "image/jpeg"), default(TimeSpan?), default(TimeSpan?), (uint)index));
					// For markers A, B, C, C is added first and keeps the original end action,
					// while B and A get 0.
					endAction = 0;
				}
			}
			else if (item.ParagraphMarkers.Any())
			{
				var documentEntry = locationMap.ItemsByDocument.First(entry => entry.Value.Contains(item));

				var endAction = await item.EndAction.FirstAsync();

				foreach (var marker in item.ParagraphMarkers.Reverse())
				{
					using (var thumbnail = getThumbnail(marker.MarkerStartTime))
						newItems.Add(await playlist.AddDocumentPlaylistItemAsync(publicationEntry.Key, documentEntry.Key,
							new[] {marker},
							item.MediaType,
							marker.Label,
							endAction,
							marker.MarkerDuration,
							new Thumbnail(thumbnail, "image/jpeg"), default(TimeSpan?), default(TimeSpan?), (uint)index));
					endAction = 0;
				}
			}
			else
			{
				throw new InvalidOperationException("No markers for playlist item, cannot ungroup.");
			}

			// The original is deleted only after every replacement has been added.
			await item.DeleteAsync();

			// The list was built last marker first, so reversing it returns the items in marker
			// order.
			newItems.Reverse();
			return newItems;
		}
	}
}
