/*
 * Stores playlists in a SQLite user-data database and reads them back. A playlist is a Tag row of
 * one type, and its items are linked through TagMap rows whose Position column sets their order.
 * Each method awaits the shared database task, opens a connection for that call and disposes it
 * when the call ends. Writes that touch several tables run in a transaction that is rolled back
 * and rethrown on SQLiteException. Reading a playlist flattens items, locations, independent
 * media, markers and their paragraph or verse mappings into one joined query, then regroups the
 * rows in memory. Creating, moving and deleting items renumber the Position of neighbouring TagMap
 * rows, and deletes prune IndependentMedia rows that nothing references, returning their file
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SQLite;
using Bradano.Meps.RenreRix.Userdata.Schema;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    internal sealed class PlaylistQueryProvider : IPlaylistQueryProvider
	{
		/// <summary>
		/// Tag.Type value that marks a tag as a playlist; every playlist query here filters on it
		/// and every new playlist is stored with it.
		/// </summary>
		private const int PlaylistTagType = 2;

		/// <summary>
		/// The constructor only stores this task; each method awaits it first, so calls made before
		/// the database is ready wait for it.
		/// </summary>
		private readonly Task<IWritableSqliteDb> _dbTask;

		internal PlaylistQueryProvider(Task<IWritableSqliteDb> databaseTask)
		{
			this._dbTask = databaseTask;
		}

		/// <summary>
		/// Returns every playlist tag, or an empty list when there are none; the connection is
		/// read-only and is disposed when the method returns.
		/// </summary>
		public async Task<IReadOnlyList<TagDto>> GetAllPlaylistsAsync()
		{
			using var userdataDb = (await this._dbTask.ConfigureAwait(false)).OpenRead();

			return userdataDb.Query<TagDto>
			(@"
                    SELECT 
                        TagId, 
                        Type,
                        Name
                    FROM Tag
                    WHERE Type = ?;",
				PlaylistTagType);
		}

		/// <summary>
		/// playlistId is a TagId. The joined query yields one row per item, marker and paragraph or
		/// verse mapping; an item with no markers still gives one row, with null marker columns.
		/// The rows are grouped four times: by mapping tuple, then those groups by the marker of
		/// their first row, then the first mapping group of each marker group is expanded back into
		/// rows paired with that marker group, and finally by PlaylistItem. Each grouping key is a
		/// freshly built object, so rows only merge where those DTO types compare equal.
		/// </summary>
		public async Task<IReadOnlyList<PlaylistItemData>> GetAllPlaylistItemsAsync(int playlistId)
		{
			using var userdataDb = (await this._dbTask.ConfigureAwait(false)).OpenRead();

			return userdataDb.Query<MarkerParagraphQueryDto>(@"
                        SELECT 
                            pi.PlaylistItemId,
                            pi.Label,
                            pi.StartTrimOffsetTicks,
                            pi.EndTrimOffsetTicks,
                            pi.Accuracy,
                            pi.EndAction,
                            pi.ThumbnailFilePath,
                            l.BookNumber,
                            l.ChapterNumber,
                            l.DocumentId,
                            l.Track,
                            l.IssueTagNumber,
                            l.KeySymbol,
                            l.MepsLanguage,
                            l.Type,
                            lm.BaseDurationTicks,
                            lm.MajorMultimediaType,
                            m.PlaylistItemMarkerId,
                            m.Label AS MarkerLabel,
                            m.StartTimeTicks,
                            m.EndTransitionDurationTicks,
                            m.DurationTicks AS MarkerDurationTicks, 
                            imm.DurationTicks AS IndependentMediaDurationTicks,
                            im.OriginalFilename,
                            im.FilePath,
                            im.MimeType,  
                            im.Hash,
                            p.ParagraphIndex,
                            p.MepsDocumentId,
                            p.MarkerIndexWithinParagraph,
                            v.VerseId,
                            tm.Position
                        FROM TagMap tm 
                        JOIN PlaylistItem pi ON pi.PlaylistItemId = tm.PlaylistItemId
                        LEFT JOIN PlaylistItemLocationMap lm ON lm.PlaylistItemId = tm.PlaylistItemId
                        LEFT JOIN PlaylistItemIndependentMediaMap imm ON imm.PlaylistItemId = tm.PlaylistItemId
                        LEFT JOIN Location l ON l.LocationId = lm.LocationId
                        LEFT JOIN IndependentMedia im ON im.IndependentMediaId = imm.IndependentMediaId
                        LEFT JOIN PlaylistItemMarker m ON m.PlaylistItemId = pi.PlaylistItemId
                        LEFT JOIN PlaylistItemMarkerParagraphMap p ON p.PlaylistItemMarkerId = m.PlaylistItemMarkerId 
                        LEFT JOIN PlaylistItemMarkerBibleVerseMap v ON v.PlaylistItemMarkerId = m.PlaylistItemMarkerId 
                        WHERE tm.TagId = ?;",
					playlistId)
				.GroupBy(result => result.Block)
				.GroupBy(
					mappingsGroup => mappingsGroup.First().Marker)
				.Select(
					// Explicit function signature required for type inference
					(Func<IGrouping<PlaylistItemMarkerDto, IGrouping<(PlaylistItemMarkerBibleVerseMapDto VerseMapping, PlaylistItemMarkerParagraphMapDto ParagraphMapping), MarkerParagraphQueryDto>>, IEnumerable<(PlaylistItemDto PlaylistItem, MarkerParagraphQueryDto Query, IGrouping<PlaylistItemMarkerDto, IGrouping<(PlaylistItemMarkerBibleVerseMapDto VerseMapping, PlaylistItemMarkerParagraphMapDto ParagraphMapping), MarkerParagraphQueryDto>> MarkerGroup)>>)(
						markerGroup => markerGroup.First().Select(
							dto => (dto.PlaylistItem, dto, markerGroup)))
				)
				.SelectMany(
					x => x)
				.GroupBy(
					x => x.PlaylistItem,
					x => (x.Query, x.MarkerGroup)) 
				.OrderBy(
					group => group.First().Query.Position
				) 
				.Select(
					playlistItemMarkerGroup =>
					{
						// Item-level columns such as location, media type and base duration repeat
						// on every row of an item, so the first row supplies them.
						var playlistItemDto = playlistItemMarkerGroup.Key;
						var firstMarkerData = playlistItemMarkerGroup.First().Query;

						// A location map supplies MajorMultimediaType; without one the MIME type
						// of the independent media is parsed instead. A null result from either
						// path throws.
						var playbackMediaType = (firstMarkerData.MajorMultimediaType == null ? firstMarkerData.MimeType?.ParseMediaType() : firstMarkerData.MajorMultimediaType.Value.ParseMediaType())
						                        ?? throw new Exception("Cannot parse major media type or mime type; must have either a Location or IndependentMedia associated."); 

						// Duration falls back in order: the location map's base duration, then the
						// independent media map's duration, then the summed DurationTicks of the
						// marker key on each element of the item's group.
						var baseTicksDuration = firstMarkerData.BaseDurationTicks ??
						                        firstMarkerData.IndependentMediaDurationTicks ??
						                        playlistItemMarkerGroup
							                        .Select(markerGroup => markerGroup.MarkerGroup.Key)
							                        .Where(marker => marker != null)
							                        .Select(marker => marker?.DurationTicks)
							                        .Sum() ??
						                        throw new Exception("PlaylistItem duration not found");

						var baseDuration = TimeSpan.FromTicks(baseTicksDuration);

						// Location is non-null whenever a Location row joined, so MEPS media takes
						// precedence over independent media.
						if (firstMarkerData.Location != null)
						{
							// The paragraph dictionary keeps only markers with at least one
							// non-null paragraph mapping. The verse dictionary takes the verse
							// mapping of each marker group's first mapping key and drops markers
							// where that is null. ToDictionary throws if two elements carry equal
							// marker keys.
							return PlaylistItemData.ForMepsMedia(playlistItemDto, firstMarkerData.Location, playbackMediaType, baseDuration,
								playlistItemMarkerGroup
									.Select(
										group => (marker: group.MarkerGroup.Key, mappings: group.MarkerGroup.Select(x => x.Key.ParagraphMapping).Where(para => para != null)))
									.Where(markerGroup => markerGroup.marker != null && markerGroup.mappings.Any())
									.ToDictionary(
										markerGroup => markerGroup.marker, 
										markerGroup => markerGroup.mappings
											),
								playlistItemMarkerGroup
									.Select(group => (marker: group.MarkerGroup.Key, mapping: group.MarkerGroup.Select(x => x.Key.VerseMapping)
										.FirstOrDefault()))
									.Where(markerGroup => markerGroup.marker != null && markerGroup.mapping != null)
									.ToDictionary(markerGroup => markerGroup.marker, markerGroup => markerGroup.mapping));
						}
						else if (firstMarkerData.IndependentMedia != null)
						{
							// Independent media items carry no marker dictionaries, so any markers
							// joined for them are not returned.
							return PlaylistItemData.ForIndependentMedia(
								playlistItemDto, 
								firstMarkerData.IndependentMedia, 
								playbackMediaType, 
								baseDuration);
						}

						throw new Exception($"PlaylistItem must represent either MEPS media or independent media; neither found - ID: {firstMarkerData.PlaylistItemId}");
					})
				.ToList();
		}

        /// <summary>
        /// Returns null, inserting nothing, when a playlist with the same name already exists;
        /// otherwise returns the TagDto that was just inserted.
        /// </summary>
        public async Task<TagDto> CreatePlaylistAsync(
            string name)
        {
            using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);
            
            // The count of matching playlists is read as a bool, so any nonzero count means the
            // name is taken.
            if (userDataDb.ExecuteScalar<bool>("SELECT Count(TagId) FROM Tag WHERE Type = ? AND Name = ? LIMIT 1;",
                PlaylistTagType,
                name ))
            {
                return null;
            }

            var tagDto = new TagDto()
            {
                Name = name,
                Type = PlaylistTagType
            };

            userDataDb.Insert(tagDto);

            return tagDto;
        }

		/// <summary>
		/// Returns false when any playlist already has newName, including this one, so renaming to
		/// the current name also returns false. On success the passed tag is changed in place
		/// before Update writes it by primary key.
		/// </summary>
		public async Task<bool> RenamePlaylistAsync(TagDto playlistTag, string newName)
        {
            using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);

            if (userDataDb.ExecuteScalar<bool>("SELECT Count(TagId) FROM Tag WHERE Type = ? AND Name = ? LIMIT 1;",
                PlaylistTagType,
                newName))
            {
                return false;
            }

            playlistTag.Name = newName;

            userDataDb.Update(playlistTag);

            return true;
        }

        /// <summary>
        /// Adds an independent media item to a playlist. The item row, its TagMap row with shifted
        /// neighbours, and the media map are written in one transaction, so either all are stored
        /// or none are.
        /// </summary>
        public async Task<PlaylistItemData> CreatePlaylistItemAsync(
            IndependentMediaDto media,
			string label, 
			string thumbnailFilePath,
			EndAction endAction,
			int playlistTagId,
            TimeSpan baseDuration, 
			TimeSpan? trimStartOffset = null, 
			TimeSpan? trimEndOffset = null, 
			uint? playlistPosition = default)
		{
			using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);
			userDataDb.BeginTransaction();

			try
			{
				var playlistItem = CreateAndInsertPlaylistItem(
					label, 
					endAction, 
					thumbnailFilePath, 
					playlistTagId, 
					trimStartOffset, 
					trimEndOffset, 
					playlistPosition,
					userDataDb);

				// baseDuration is stored on the media map; GetAllPlaylistItemsAsync reads it back
				// as IndependentMediaDurationTicks when an item has no location map.
				userDataDb.Insert(
					new PlaylistItemIndependentMediaDto()
					{
						DurationTicks = baseDuration.Ticks,
						IndependentMediaId = media.IndependentMediaId,
						PlaylistItemId = playlistItem.PlaylistItemId
					});

				userDataDb.Commit();

                return PlaylistItemData.ForIndependentMedia(
                    playlistItem, 
                    media, 
                    media.MimeType.ParseMediaType(), 
                    baseDuration);
			}
			catch (SQLiteException)
			{
				// Undoes the item, TagMap and position shifts already written in this call before
				// the exception propagates.
				userDataDb.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Adds a MEPS item. location.LocationId is stored as the link, so location should already
		/// be a saved row, such as one returned by GetGuaranteedLocationAsync. Markers, their
		/// paragraph maps and their verse maps are written in the same transaction as the item.
		/// </summary>
		public async Task<PlaylistItemData> CreatePlaylistItemAsync(
			string label, 
			EndAction endAction, 
			string thumbnailFilePath,
			LocationDto location, 
			int playlistTagId,
			TimeSpan baseDuration, 
			MepsMajorMultimediaType mediaType,
			IEnumerable<PlaylistItemParagraphMarker> paragraphMarkers, 
			IEnumerable<PlaylistItemVerseMarker> verseMarkers,
			TimeSpan? trimStartOffset = null, 
			TimeSpan? trimEndOffset = null, 
			uint? playlistPosition = default)
		{
			using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);
			userDataDb.BeginTransaction();

			try
			{
				var playlistItem = CreateAndInsertPlaylistItem(
					label,
					endAction,
					thumbnailFilePath, 
					playlistTagId, 
					trimStartOffset, 
					trimEndOffset,
					playlistPosition, 
					userDataDb);

				var map = new PlaylistItemLocationMapDto()
				{
					LocationId = location.LocationId,
					PlaylistItemId = playlistItem.PlaylistItemId,
					BaseDurationTicks = baseDuration.Ticks,
					MajorMultimediaType = mediaType
				};

				userDataDb.Insert(map);

				// Paragraph markers and verse markers are inserted as separate PlaylistItemMarker
				// rows, so a marker passed in both lists becomes two rows.
				var paragraphMarkerDtoMappings = AttachParagraphs(paragraphMarkers, playlistItem, userDataDb);
				var verseMarkerDtoMappings = AttachVerses(verseMarkers, playlistItem, userDataDb);

				userDataDb.Commit();

				return PlaylistItemData.ForMepsMedia(
					playlistItem, 
					location, 
					mediaType.ParseMediaType(), 
					baseDuration,
					paragraphMarkerDtoMappings, 
					verseMarkerDtoMappings);
			}
			catch (SQLiteException)
			{
                userDataDb.Rollback();
                throw;
			}
		}

		/// <summary>
		/// Finds the Location row matching every given field, or inserts one and returns it. A null
		/// IssueTagNumber is treated as 0 both in the lookup and in the new row, so null and 0 find
		/// the same location. The lookup and the insert are not in a transaction.
		/// </summary>
		public async Task<LocationDto> GetGuaranteedLocationAsync(
			uint? bookNumber, 
			uint? chapterNumber, 
			uint? documentId, 
			uint? track,
			uint? issueTagNumber, 
			string keySymbol, 
			uint? mepsLanguage, 
			LocationType type)
		{
			var select = new StringBuilder(@"
                    SELECT 
                        LocationId, 
                        BookNumber,
                        ChapterNumber,
                        DocumentId,
                        Track,
                        IssueTagNumber,
                        KeySymbol,
                        MepsLanguage,
                        Type,
                        Title
                    FROM Location 
                    WHERE IssueTagNumber = ? AND Type = ?");

			// These two values fill the two placeholders already in the base WHERE clause; every
			// later parameter is added in the same order as its Append so placeholders and values
			// stay aligned.
			var parameters = new List<object>
			{
				issueTagNumber ?? 0,
				(int)type
			};

			// SQL "= NULL" never matches, so each null field adds an IS NULL test and no
			// parameter. For example bookNumber 1 with a null chapterNumber adds "BookNumber = ?"
			// with 1 and "ChapterNumber IS NULL".
			if (mepsLanguage == null)
			{
				select.Append(" AND MepsLanguage IS NULL");
			}
			else
			{
				select.Append(" AND MepsLanguage = ?");
				parameters.Add(mepsLanguage);
			}

			if (keySymbol == null)
			{
				select.Append(" AND KeySymbol IS NULL");
			}
			else
			{
				select.Append(" AND KeySymbol = ?");
				parameters.Add(keySymbol);
			}

			if (documentId == null)
			{
				select.Append(" AND DocumentId IS NULL");
			}
			else
			{
				select.Append(" AND DocumentId = ?");
				parameters.Add(documentId);
			}

			if (bookNumber == null)
			{
				select.Append(" AND BookNumber IS NULL");
			}
			else
			{
				select.Append(" AND BookNumber = ?");
				parameters.Add(bookNumber);
			}

			if (chapterNumber == null)
			{
				select.Append(" AND ChapterNumber IS NULL");
			}
			else
			{
				select.Append(" AND ChapterNumber = ?");
				parameters.Add(chapterNumber);
			}

			if (track == null)
			{
				select.Append(" AND Track IS NULL");
			}
			else
			{
				select.Append(" AND Track = ?");
				parameters.Add(track);
			}

			using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);
			// FindWithQuery returns the first matching row or null.
			var locationDto = userDataDb.FindWithQuery<LocationDto>(select.ToString(), parameters.ToArray());

			if (locationDto != null)
			{
				return locationDto;
			}

			// The inserted row leaves Title unset, and IssueTagNumber gets the same 0 default the
			// lookup used.
			locationDto = new LocationDto()
			{
				BookNumber = bookNumber,
				ChapterNumber = chapterNumber,
				DocumentId = documentId,
				Track = track,
				IssueTagNumber = issueTagNumber ?? 0,
				KeySymbol = keySymbol,
				MepsLanguage = mepsLanguage,
				Type = type
			};

			userDataDb.Insert(locationDto);

			return locationDto;
		}

		/// <summary>
		/// Deletes a playlist with all its items, markers and mappings, then prunes independent
		/// media left unreferenced. Returns the file paths of the pruned media.
		/// </summary>
		public async Task<IEnumerable<string>> DeletePlaylistAsync(TagDto tag)
		{
			using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);
			userDataDb.Execute("PRAGMA foreign_keys = OFF;"); // Temporarily disable foreign key checks on this connection while deleting related data

			userDataDb.BeginTransaction();

			try
			{
				// Child rows go first: paragraph and verse maps, then markers, then item maps,
				// then items. TagMap rows are removed last because every earlier subquery reaches
				// the playlist's items through them.
				userDataDb.Execute(@"DELETE FROM PlaylistItemMarkerParagraphMap 
                    WHERE PlaylistItemMarkerId IN 
                    ( 
                        SELECT m.PlaylistItemMarkerId 
                        FROM PlaylistItemMarker m
                        JOIN TagMap tm ON tm.PlaylistItemId = m.PlaylistItemId 
                        WHERE tm.TagId = ? 
                    );;", tag.TagId);

				userDataDb.Execute(@"DELETE FROM PlaylistItemMarkerBibleVerseMap 
                    WHERE PlaylistItemMarkerId IN 
                    ( 
                        SELECT m.PlaylistItemMarkerId 
                        FROM PlaylistItemMarker m
                        JOIN TagMap tm ON tm.PlaylistItemId = m.PlaylistItemId 
                        WHERE tm.TagId = ? 
                    );;", tag.TagId);

				userDataDb.Execute(
					"DELETE FROM PlaylistItemMarker WHERE PlaylistItemId IN (SELECT PlaylistItemId FROM TagMap WHERE TagId = ? AND PlaylistItemId IS NOT NULL);;",
					tag.TagId);
				userDataDb.Execute(
					"DELETE FROM PlaylistItemLocationMap WHERE PlaylistItemId IN (SELECT PlaylistItemId FROM TagMap WHERE TagId = ? AND PlaylistItemId IS NOT NULL);;",
					tag.TagId);
				userDataDb.Execute(
					"DELETE FROM PlaylistItemIndependentMediaMap WHERE PlaylistItemId IN (SELECT PlaylistItemId FROM TagMap WHERE TagId = ? AND PlaylistItemId IS NOT NULL);;",
					tag.TagId);
				userDataDb.Execute(
					"DELETE FROM PlaylistItem WHERE PlaylistItemId IN (SELECT PlaylistItemId FROM TagMap WHERE TagId = ? AND PlaylistItemId IS NOT NULL);;",
					tag.TagId);

				// Removes every TagMap row that points at one of this playlist's items, including
				// such rows under other tags; TagMap rows of this tag with a null PlaylistItemId
				// are not matched.
				userDataDb.Execute(
					"DELETE FROM TagMap WHERE PlaylistItemId IN (SELECT PlaylistItemId FROM TagMap WHERE TagId = ? AND PlaylistItemId IS NOT NULL);;",
					tag.TagId);

				var deletedIndependentMedia = PruneUnreferencedIndependentMedia(userDataDb); // This query does not use a foreign key constraint but rather prunes unreferenced media based on main PlaylistItem.ThumbnailFilePath entries

				userDataDb.Delete(tag);
				userDataDb.Commit();

				// Runs only after a successful commit.
				userDataDb.Execute("PRAGMA foreign_keys = ON;"); // Re-enable foreign key checks for this connection

				return deletedIndependentMedia;
			}
			catch (SQLiteException)
			{
				userDataDb.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Deletes one item, closes the gap it leaves in its playlist's positions and prunes
		/// unreferenced independent media, returning their paths. If the item has no TagMap row it
		/// returns an empty sequence and deletes nothing.
		/// </summary>
		public async Task<IEnumerable<string>> DeletePlaylistItemAsync(
			int playlistItemId)
		{
			using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);

			userDataDb.BeginTransaction();

			try
			{
				// Loads all TagMap rows of the tag that holds the item, ordered by Position; if
				// the item is in several tags, the subquery picks one TagId.
				var tagMaps = userDataDb.Query<PlaylistTagMapDto>(@"
                        SELECT 
                            tm.PlaylistItemId, 
                            tm.TagMapId, 
                            tm.TagId,
                            tm.Position 
                        FROM TagMap tm
                        WHERE tm.TagId = (SELECT TagId FROM TagMap WHERE PlaylistItemId = ?)
                        ORDER BY tm.Position;", playlistItemId);

				var targetTagMapDto = tagMaps.FirstOrDefault(
					q => q.PlaylistItemId == playlistItemId);

				if (targetTagMapDto == null)
				{
					return Enumerable.Empty<string>();
				}

				userDataDb.Execute(@"DELETE FROM PlaylistItemMarkerParagraphMap 
                    WHERE PlaylistItemMarkerId IN 
                    (
                        SELECT PlaylistItemMarkerId
                        FROM PlaylistItemMarker
                        WHERE PlaylistItemId = ?
                    );;", playlistItemId);

				userDataDb.Execute(@"DELETE FROM PlaylistItemMarkerBibleVerseMap 
                    WHERE PlaylistItemMarkerId IN 
                    (
                        SELECT PlaylistItemMarkerId
                        FROM PlaylistItemMarker
                        WHERE PlaylistItemId = ?
                    );;", playlistItemId);

				userDataDb.Execute("DELETE FROM PlaylistItemMarker WHERE PlaylistItemId = ?;", playlistItemId);
				userDataDb.Execute("DELETE FROM PlaylistItemLocationMap WHERE PlaylistItemId = ?;", playlistItemId);
				userDataDb.Execute("DELETE FROM PlaylistItemIndependentMediaMap WHERE PlaylistItemId = ?;", playlistItemId);
				userDataDb.Execute("DELETE FROM TagMap WHERE PlaylistItemId = ?;", playlistItemId);
				userDataDb.Execute("DELETE FROM PlaylistItem WHERE PlaylistItemId = ?;", playlistItemId);

				var deletedIndependentMedia = PruneUnreferencedIndependentMedia(userDataDb);

				tagMaps.Remove(targetTagMapDto);

				// Rows after the removed one move down by one. For example, with positions
				// 0,1,2,3, deleting the item at 1 turns rows 2 and 3 into 1 and 2.
				var toReinsert = tagMaps.SkipWhile(
						tagMapItem => tagMapItem.Position < targetTagMapDto.Position)
					.ToArray();

				// Every shifted row is deleted before any is reinserted, so no two rows of the tag
				// hold the same Position at any moment.
				foreach (var rowToUpdate in toReinsert)
				{
					userDataDb.Delete(rowToUpdate);
					--rowToUpdate.Position;
				}

				foreach (var rowToUpdate in toReinsert)
				{
					userDataDb.Insert(rowToUpdate);
				}

				userDataDb.Commit();

				return deletedIndependentMedia;
			}
			catch (SQLiteException)
			{
				userDataDb.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Writes the item's own columns by primary key outside any transaction; markers, maps and
		/// position are untouched.
		/// </summary>
		public async Task UpdatePlaylistItemAsync(
			PlaylistItemDto playlistItem)
		{
			using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);

			userDataDb.Update(playlistItem);
		}

		/// <summary>
		/// Moves an item to newPosition and returns the playlist's item ids in their new order. If
		/// the item is missing or already there, nothing changes and the current order is returned.
		/// Rows are indexed by Position, so positions must run 0 to Count-1 without gaps, and
		/// newPosition must be in that range or indexing throws ArgumentOutOfRangeException.
		/// </summary>
		public async Task<IReadOnlyList<int>> MovePlaylistItemAsync(int playlistId, int playlistItemId, int newPosition)
		{
			using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);

			userDataDb.BeginTransaction();

			try
			{
				var tagMaps = userDataDb.Query<PlaylistTagMapDto>(@"
                        SELECT 
                            PlaylistItemId, 
                            TagMapId, 
                            TagId,
                            Position 
                        FROM TagMap
                        WHERE TagId = ?
                        ORDER BY Position;", playlistId);

				var targetTagMapDto = tagMaps.FirstOrDefault(q => q.PlaylistItemId == playlistItemId);

				if (targetTagMapDto == null || targetTagMapDto.Position == newPosition)
				{
					return tagMaps
						.Select(item => item.PlaylistItemId)
						.ToList();
				}

				var oldPosition = targetTagMapDto.Position;

				var positionDirection = Math.Sign(newPosition - oldPosition); // Normalizes into +1 or -1; in this case, represents whether we're inserting + deleting from the low end (+1) or the high end (-1)
				var targetRangeEnd = newPosition + positionDirection; // Move the last index to the next point forward/backward to account for range boundary exclusion

				var toReinsert = new List<PlaylistTagMapDto>();

				// Walks from the old position to the new one inclusive, shifting each row one step
				// back toward the old position. For example, moving from 1 to 3 in 0..4 gives
				// direction +1 and range end 4; rows 1, 2 and 3 become 0, 1 and 2.
				for (var currentPosition = oldPosition; currentPosition != targetRangeEnd; currentPosition += positionDirection)
				{
					var rowToUpdate = tagMaps[currentPosition];
					userDataDb.Delete(rowToUpdate);
					rowToUpdate.Position -= positionDirection;
					toReinsert.Add(rowToUpdate);
				}

				// The moved row is the first one the loop shifted, so this overwrites that shift
				// and it is reinserted at newPosition.
				targetTagMapDto.Position = newPosition;

				foreach (var rowToInsert in toReinsert)
				{
					userDataDb.Insert(rowToInsert);
				}

				userDataDb.Commit();

				return tagMaps
					.OrderBy(item => item.Position)
					.Select(item => item.PlaylistItemId)
					.ToList();
			}
			catch (SQLiteException)
			{
				userDataDb.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Prunes unreferenced independent media on its own connection, with no transaction, and
		/// returns the pruned file paths.
		/// </summary>
		public async Task<IEnumerable<string>> PruneUnreferencedIndependentMediaAsync()
		{
			using var userDataDb = await (await this._dbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);

			return PruneUnreferencedIndependentMedia(userDataDb);
		}

		/// <summary>
		/// Inserts the item row, then a TagMap row linking it to the playlist at the chosen
		/// position, shifting later rows up by one. It relies on Insert filling PlaylistItemId
		/// before the TagMap row uses it, and it runs on the caller's connection inside the
		/// caller's transaction.
		/// </summary>
		private PlaylistItemDto CreateAndInsertPlaylistItem(
			string label, 
			EndAction endAction, 
			string thumbnailFilePath,
			int playlistTagId,
			TimeSpan? trimStartOffset, 
			TimeSpan? trimEndOffset, 
			uint? playlistPosition, 
			SQLiteConnection conn)
		{
			var playlistItem = new PlaylistItemDto
			{
				Accuracy = Accuracy.Accurate,
				EndAction = endAction,
				EndTrimOffsetTicks = trimEndOffset?.Ticks,
				StartTrimOffsetTicks = trimStartOffset?.Ticks,
				Label = label,
				ThumbnailFilePath = thumbnailFilePath
			};

			conn.Insert(playlistItem);

			var tagMaps = conn.Query<PlaylistTagMapDto>(@"
                        SELECT 
                            PlaylistItemId, 
                            TagMapId, 
                            TagId,
                            Position 
                        FROM TagMap
                        WHERE TagId = ?
                        ORDER BY Position;", playlistTagId);

			// An explicit position wins; otherwise the item goes after the last row, or at 0 in an
			// empty playlist. For example, positions 0,1,2 with no position give 3, while position
			// 1 shifts rows 1 and 2 to 2 and 3.
			var position = (int?)playlistPosition ?? tagMaps.LastOrDefault()?.Position + 1 ?? 0;

			var toReinsert = tagMaps.SkipWhile(
				tagMapItem => tagMapItem.Position < position).ToArray();

			// Shifted rows are removed before the new row takes their old position, and they are
			// only reinserted after it, so no Position is held twice.
			foreach (var rowToUpdate in toReinsert)
			{
				conn.Delete(rowToUpdate);
				rowToUpdate.Position += 1;
			}

			conn.Insert(new PlaylistTagMapDto
			{
				TagId = playlistTagId,
				PlaylistItemId = playlistItem.PlaylistItemId,
				Position = position
			});

			foreach (var rowToUpdate in toReinsert)
			{
				conn.Insert(rowToUpdate);
			}

			return playlistItem;
		}

		/// <summary>
		/// Deletes IndependentMedia rows that no media map uses and no item uses as a thumbnail
		/// path. The returned paths come from the rows deleted here and are empty when nothing was
		/// pruned.
		/// </summary>
		private static IEnumerable<string> PruneUnreferencedIndependentMedia(SQLiteConnection conn)
		{
			var deadThumbnails = conn.Query<IndependentMediaDto>(@"
                SELECT IndependentMediaId, FilePath FROM IndependentMedia
                WHERE NOT EXISTS 
                    (SELECT 1 FROM PlaylistItemIndependentMediaMap map WHERE map.IndependentMediaId = IndependentMedia.IndependentMediaId)
                AND NOT EXISTS
                    (SELECT 1 FROM PlaylistItem pi WHERE pi.ThumbnailFilePath = IndependentMedia.FilePath);");

			foreach (var deadThumb in deadThumbnails)
			{
				conn.Delete(deadThumb);
			}

			return deadThumbnails.Select(thumb => thumb.FilePath);
		}

		/// <summary>
		/// Inserts one marker row per paragraph marker, then one paragraph map row per paragraph in
		/// each range. For example, a range starting at 5 with count 3 gives paragraphs 5, 6 and 7,
		/// all with the same document and marker index. With no markers it inserts nothing and
		/// returns an empty dictionary.
		/// </summary>
		private static IDictionary<PlaylistItemMarkerDto, IEnumerable<PlaylistItemMarkerParagraphMapDto>> AttachParagraphs(
			IEnumerable<PlaylistItemParagraphMarker> paragraphMarkers,
			PlaylistItemDto playlistItem,
			SQLiteConnection conn)
		{
			var markerMaps = 
				paragraphMarkers.Select(
					(Func<PlaylistItemParagraphMarker, (PlaylistItemMarkerDto marker, IEnumerable<PlaylistItemMarkerParagraphRange> ranges)>)(
						marker =>
						(new PlaylistItemMarkerDto
						{
							PlaylistItemId = playlistItem.PlaylistItemId,
							Label = marker.Label,
							DurationTicks = marker.MarkerDuration.Ticks,
							StartTimeTicks = marker.MarkerStartTime.Ticks,
							EndTransitionDurationTicks = marker.MarkerEndTransitionDuration.Ticks
						}, marker.Ranges)))
					.ToList();

			if (!markerMaps.Any())
			{
				return new Dictionary<PlaylistItemMarkerDto, IEnumerable<PlaylistItemMarkerParagraphMapDto>>();
			}

			conn.InsertAll(markerMaps.Select(map => map.marker), true);
			// The dictionary values are deferred queries that read PlaylistItemMarkerId from the
			// marker set by the insert above. Each enumeration, including the insert below and any
			// by the caller, builds new map objects.
			var paragraphRangeInserts = markerMaps.ToDictionary(
				entry => entry.marker,
				entry => entry.ranges.SelectMany(
					range => 
						Enumerable.Range(
								(int)range.StartParagraphIndex,
								(int)range.ParagraphCount)
							.Select(
								index =>
									new PlaylistItemMarkerParagraphMapDto
									{
										PlaylistItemMarkerId = entry.marker.PlaylistItemMarkerId,
										MepsDocumentId = (int)range.MepsDocumentId,
										ParagraphIndex = index,
										MarkerIndexWithinParagraph = (int)range.MarkerRelativeIndex
									})));
			conn.InsertAll(paragraphRangeInserts.Values.SelectMany(rangeDtos => rangeDtos), true);

			return paragraphRangeInserts;
		}

		/// <summary>
		/// Inserts one marker row per verse marker and one verse map row per marker; with no
		/// markers it inserts nothing and returns an empty dictionary.
		/// </summary>
		private static IDictionary<PlaylistItemMarkerDto, PlaylistItemMarkerBibleVerseMapDto> AttachVerses(
			IEnumerable<PlaylistItemVerseMarker> verseMarkers,
			PlaylistItemDto playlistItem,
			SQLiteConnection conn)
		{
			var verseMarkerMaps = 
				verseMarkers.Select(
					(Func<PlaylistItemVerseMarker, (PlaylistItemMarkerDto marker, uint bibleVerseId)>)(
						marker => (new PlaylistItemMarkerDto
						{
							PlaylistItemId = playlistItem.PlaylistItemId,
							Label = marker.Label,
							DurationTicks = marker.MarkerDuration.Ticks,
							StartTimeTicks = marker.MarkerStartTime.Ticks,
							EndTransitionDurationTicks = marker.MarkerEndTransitionDuration.Ticks
						}, marker.VerseId)))
					.ToList();

			if (!verseMarkerMaps.Any())
			{
				return new Dictionary<PlaylistItemMarkerDto, PlaylistItemMarkerBibleVerseMapDto>();
			}

			conn.InsertAll(verseMarkerMaps.Select(map => map.marker), true);

			// Built after the marker insert so each map can read the PlaylistItemMarkerId that
			// insert set.
			var verseMapDtos = verseMarkerMaps.ToDictionary(
				entry => entry.marker,
				(Func<(PlaylistItemMarkerDto marker, uint bibleVerseId), PlaylistItemMarkerBibleVerseMapDto>)(
					entry => new PlaylistItemMarkerBibleVerseMapDto
					{
						PlaylistItemMarkerId = entry.marker.PlaylistItemMarkerId,
						VerseId = (int)entry.bibleVerseId
					}));

			conn.InsertAll(verseMapDtos.Values, true);

			return verseMapDtos;
		}

		/// <summary>
		/// One row of the joined playlist query; the computed properties below rebuild typed DTOs
		/// from its nullable columns, returning null where a LEFT JOIN found nothing.
		/// </summary>
		private class MarkerParagraphQueryDto
        {
	        /// <summary>
	        /// TagMap.Position, used to order items in GetAllPlaylistItemsAsync.
	        /// </summary>
	        public int Position { get; set; }
			// Tag Map
			public int PlaylistItemId { get; set; }
			
			// Playlist item data
			public string Label { get; set; }
			
			public long? StartTrimOffsetTicks { get; set; }
			public long? EndTrimOffsetTicks { get; set; }
			public Accuracy Accuracy { get; set; }
			public EndAction EndAction { get; set; }
			public string ThumbnailFilePath { get; set; }

			// MEPS Media data
			public uint? BookNumber { get; set; }
			public uint? ChapterNumber { get; set; }
			public uint? DocumentId { get; set; }
			public uint? Track { get; set; }
			public uint? IssueTagNumber { get; set; }
			public string KeySymbol { get; set; }
			public uint? MepsLanguage { get; set; }
			public LocationType? Type { get; set; }

			public long? BaseDurationTicks { get; set; }
			public MepsMajorMultimediaType? MajorMultimediaType { get; set; }

			// Marker/paragraph mapping data
			public int? PlaylistItemMarkerId { get; set; }
			public string MarkerLabel { get; set; }
			public long? StartTimeTicks { get; set; }
			public long? MarkerDurationTicks { get; set; }
			public long? EndTransitionDurationTicks { get; set; }
			public int? ParagraphIndex { get; set; }
			public int? MepsDocumentId { get; set; }
			public int? MarkerIndexWithinParagraph { get; set; }
			public int? VerseId { get; set; }
			
			// Independent media
			public int? IndependentMediaId { get; set; }
			public string OriginalFilename { get; set; }
			public string FilePath { get; set; }
			public string MimeType { get; set; }
			public string Hash { get; set; }
			public long? IndependentMediaDurationTicks { get; set; }

			/// <summary>
			/// Two rows are equal when item, marker, paragraph mapping columns and verse id all
			/// match; the other columns are ignored.
			/// </summary>
			public override bool Equals(object obj)
			{
				return obj is MarkerParagraphQueryDto other
				       && this.PlaylistItemId == other.PlaylistItemId
				       && this.PlaylistItemMarkerId == other.PlaylistItemMarkerId
				       && this.ParagraphIndex == other.ParagraphIndex
				       && this.MepsDocumentId == other.MepsDocumentId
				       && this.MarkerIndexWithinParagraph == other.MarkerIndexWithinParagraph
				       && this.VerseId == other.VerseId;
			}

			/// <summary>
			/// Combines the same six fields as Equals, so rows that are equal hash alike.
			/// </summary>
			public override int GetHashCode()
			{
				return
					(((((unchecked(887612876 * -1521134295) + PlaylistItemId.GetHashCode()) * -1521134295 + PlaylistItemMarkerId.GetHashCode()) * -1521134295 + ParagraphIndex.GetHashCode()) * -1521134295 + MepsDocumentId.GetHashCode()) * -1521134295 +
					 MarkerIndexWithinParagraph.GetHashCode()) * -1521134295 + VerseId.GetHashCode();
			}

			/// <summary>
			/// Null when no Location row joined, since Type comes only from that table. A null
			/// IssueTagNumber becomes 0, matching GetGuaranteedLocationAsync; LocationId is not
			/// set.
			/// </summary>
			internal LocationDto Location =>
				this.Type == null
					? null
					: new LocationDto
					{
						BookNumber = this.BookNumber,
						ChapterNumber = this.ChapterNumber,
						DocumentId = this.DocumentId,
						Track = this.Track,
						IssueTagNumber = this.IssueTagNumber ?? 0,
						KeySymbol = this.KeySymbol,
						MepsLanguage = this.MepsLanguage,
						Type = this.Type.Value
					};

			/// <summary>
			/// Null unless all four media columns are present; IndependentMediaId is not set on the
			/// result.
			/// </summary>
			internal IndependentMediaDto IndependentMedia =>
				this.FilePath == null || this.OriginalFilename == null || this.MimeType == null || this.Hash == null
					? null
					: new IndependentMediaDto
					{
						OriginalFilename = this.OriginalFilename,
						FilePath = this.FilePath,
						MimeType = this.MimeType,
						Hash = this.Hash
					};

			/// <summary>
			/// Null unless every marker column is present, which is the case for items without
			/// markers.
			/// </summary>
			internal PlaylistItemMarkerDto Marker =>
				this.PlaylistItemMarkerId == null || this.MarkerLabel == null || this.MarkerDurationTicks == null
					|| this.StartTimeTicks == null || this.EndTransitionDurationTicks == null
					? null
					: new PlaylistItemMarkerDto
					{
						PlaylistItemMarkerId = this.PlaylistItemMarkerId.Value,
						PlaylistItemId = this.PlaylistItemId,
						Label = this.MarkerLabel,
						DurationTicks = this.MarkerDurationTicks.Value,
						StartTimeTicks = this.StartTimeTicks.Value,
						EndTransitionDurationTicks = this.EndTransitionDurationTicks.Value
					};

			/// <summary>
			/// Always returns a new instance built from the item columns.
			/// </summary>
			internal PlaylistItemDto PlaylistItem =>
				new PlaylistItemDto
				{
					PlaylistItemId = this.PlaylistItemId,
					Accuracy = this.Accuracy,
					EndAction = this.EndAction,
					EndTrimOffsetTicks = this.EndTrimOffsetTicks,
					Label = this.Label,
					StartTrimOffsetTicks = this.StartTrimOffsetTicks,
					ThumbnailFilePath = this.ThumbnailFilePath
				};

			/// <summary>
			/// (null, null) for rows without a marker. A paragraph mapping is used when all three
			/// paragraph columns are set and takes precedence over a verse id; otherwise a verse
			/// mapping, or (null, null) if neither is present.
			/// </summary>
			internal (PlaylistItemMarkerBibleVerseMapDto VerseMapping, PlaylistItemMarkerParagraphMapDto ParagraphMapping) Block =>
				this.PlaylistItemMarkerId == null
				? default
				: (this.ParagraphIndex != null && this.MarkerIndexWithinParagraph != null 
				   && this.MepsDocumentId != null 
					? ((PlaylistItemMarkerBibleVerseMapDto)null, new PlaylistItemMarkerParagraphMapDto
					{
						PlaylistItemMarkerId = this.PlaylistItemMarkerId.Value,
						MarkerIndexWithinParagraph = this.MarkerIndexWithinParagraph.Value,
						MepsDocumentId = this.MepsDocumentId.Value,
						ParagraphIndex = this.ParagraphIndex.Value
					})
					: this.VerseId != null
						? (new PlaylistItemMarkerBibleVerseMapDto
						{
							PlaylistItemMarkerId = this.PlaylistItemMarkerId.Value,
							VerseId = this.VerseId.Value
						}, null)
						: default);
		}
	}
}
