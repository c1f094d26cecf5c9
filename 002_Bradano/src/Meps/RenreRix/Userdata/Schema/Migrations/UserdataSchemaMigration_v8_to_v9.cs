/*
 * Builds the ordered list of SQL statements that upgrades a userdata SQLite database from schema 8
 * to schema 9. SQLite cannot add constraints to an existing table, so old tables are rebuilt: a
 * replacement is created, rows are copied over, the original is dropped and the replacement is
 * renamed. Playlist data is flattened from the old item, child and media tables into one temporary
 * table, then split into new item, location map, marker and marker tag tables. Each batch relies
 * on tables made by earlier ones, so the statements must run in array order, and triggers are
 * recreated last, once every table has its final shape.
 */
using System.Linq;

namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    /// <summary>
    /// Holds no state; its one property supplies the whole statement list for this upgrade step.
    /// </summary>
    internal static class UserdataSchemaMigration_v8_to_v9
    {
        /// <summary>
        /// Each read builds new arrays and formats the strings again. In the playlist batch, marker
        /// tag rows are read through PlaylistItemLocationMap, so that map has to be filled first.
        /// Markers whose item's location has KeySymbol 'nwt' get one verse map row, and all other
        /// markers get one paragraph map row, with every column after the marker ID set to the
        /// constants passed to string.Format. The old PlaylistItem, PlaylistItemChild and
        /// PlaylistMedia tables are dropped only after all of these reads, and the rebuilt item
        /// table is renamed into place after that.
        /// </summary>
        public static string[] Scripts
        {
            // Playlist rows pass through the temporary table. The inner joins keep only items that
            // have a child row and whose media has MediaType 1, and grouping by item and marker
            // start yields one row per marker. For example, item 5 with markers at ticks 0 and 300
            // gives two temporary rows. These become one PlaylistItem row and one location map
            // row, since both group by item, plus two PlaylistItemMarker rows that carry the old
            // base duration. An item whose marker start is NULL keeps its duration on the map row
            // instead. Items without a thumbnail get the default file name.
            get
            {
                // The first batch rebuilds Location so that MepsLanguage may be null, then
                // rewrites stored -1 languages to NULL; SQLite treats NULLs as distinct in UNIQUE
                // constraints, so rows that differ only by a null language no longer collide.
                // Location must be rebuilt before the playlist batch, which joins on it. The batch
                // then creates the accuracy lookup with rows 1 and 2, which the migrated Accuracy
                // value 1 references. It also copies each distinct non-null old thumbnail name
                // into IndependentMedia as both path and original name, so that ThumbnailFilePath
                // has rows to reference.
                var scripts = new[]
                {
                    // Create new Location table that allows a null language ID
                    @"
            CREATE TABLE Location_X (
                LocationId      INTEGER NOT NULL PRIMARY KEY,
                BookNumber      INTEGER,
                ChapterNumber   INTEGER,
                DocumentId      INTEGER,
                Track           INTEGER,
                IssueTagNumber  INTEGER NOT NULL DEFAULT 0,
                KeySymbol       TEXT,
                MepsLanguage    INTEGER,
                Type            INTEGER NOT NULL,
                Title           TEXT,
                UNIQUE(BookNumber, ChapterNumber, KeySymbol, MepsLanguage, Type),
                UNIQUE(KeySymbol, IssueTagNumber, MepsLanguage, DocumentId, Track, Type),
                CHECK((Type = 1 AND (BookNumber IS NULL OR BookNumber = 0) AND (ChapterNumber IS NULL OR ChapterNumber = 0) AND (DocumentId IS NULL OR DocumentId = 0) AND Track IS NULL) OR Type != 1),
                CHECK((Type IN (0, 1) AND KeySymbol IS NOT NULL AND (length(KeySymbol) > 0)) OR Type NOT IN (0, 1)),
                CHECK((Type = 0 AND (DocumentId IS NOT NULL AND DocumentId != 0) OR (Track IS NOT NULL) OR (BookNumber IS NOT NULL AND BookNumber != 0)) OR Type != 0),
                CHECK((Type IN (2, 3) AND (BookNumber IS NULL OR BookNumber = 0) AND (ChapterNumber IS NULL OR ChapterNumber = 0)) OR Type NOT IN (2, 3))
            );",

                    @"
            INSERT INTO Location_X (LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, MepsLanguage, Type, Title)
                SELECT LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, MepsLanguage, Type, Title FROM Location;",

                    // replace -1 language IDs w/ null
                    "UPDATE Location_X SET MepsLanguage = NULL WHERE MepsLanguage = -1;",

                    "DROP TABLE Location;",
                    "ALTER TABLE Location_X RENAME TO Location;",
                    @"
            CREATE INDEX IX_Location_KeySymbol_MepsLanguage_BookNumber_ChapterNumber ON Location(
                KeySymbol, 
                MepsLanguage, 
                BookNumber, 
                ChapterNumber);",
                    @"CREATE INDEX IX_Location_MepsLanguage_DocumentId ON Location(MepsLanguage, DocumentId);",

                    // New table: PlaylistItemAccuracy
                    @"
            CREATE TABLE IF NOT EXISTS PlaylistItemAccuracy(
                PlaylistItemAccuracyId  INTEGER NOT NULL PRIMARY KEY,
                Description             TEXT NOT NULL UNIQUE
            );",

                    "INSERT INTO PlaylistItemAccuracy VALUES (1, 'Accurate'), (2, 'NeedsUserVerification');",

                    // New table: IndependentMedia
                    @"
            CREATE TABLE IF NOT EXISTS IndependentMedia(
                IndependentMediaId  INTEGER NOT NULL PRIMARY KEY,
                OriginalFilename    TEXT NOT NULL,
                FilePath            TEXT NOT NULL UNIQUE,
                MimeType            TEXT NOT NULL,  
                Hash                TEXT NOT NULL,
                CHECK(length(OriginalFilename) > 0),
                CHECK(length(FilePath) > 0),
                CHECK(length(MimeType) > 0),
                CHECK(length(Hash) > 0)
            );",

                    // New table: PlaylistItemIndependentMediaMap
                    @"
            CREATE TABLE IF NOT EXISTS PlaylistItemIndependentMediaMap(
                PlaylistItemId      INTEGER NOT NULL,
                IndependentMediaId  INTEGER NOT NULL,
                DurationTicks       INTEGER NOT NULL,
                PRIMARY KEY(PlaylistItemId, IndependentMediaId),
                FOREIGN KEY(PlaylistItemId) REFERENCES PlaylistItem(PlaylistItemId),
                FOREIGN KEY(IndependentMediaId) REFERENCES IndependentMedia(IndependentMediaId)
            ) WITHOUT ROWID;",

                    // Migrate all independent media from the existing Playlist item table
                    @"
            INSERT INTO IndependentMedia(FilePath, OriginalFilename, MimeType, Hash)
                SELECT DISTINCT ThumbnailFilename, ThumbnailFilename, 'image/jpeg', 'placeholder' FROM PlaylistItem WHERE ThumbnailFilename IS NOT NULL;",
                };

                // Migrate the playlist item, media tables
                var migratePlaylistItems = new[]
                {
                    // Create new playlist item table
                    @"CREATE TABLE PlaylistItem_v9(
            PlaylistItemId           INTEGER NOT NULL PRIMARY KEY,
            Label                    TEXT NOT NULL,
            StartTrimOffsetTicks     INTEGER,
            EndTrimOffsetTicks       INTEGER,
            Accuracy                 INTEGER NOT NULL,
            EndAction                INTEGER NOT NULL,
            ThumbnailFilePath        TEXT,
            FOREIGN KEY(Accuracy) REFERENCES PlaylistItemAccuracy(PlaylistItemAccuracyId),
            FOREIGN KEY(ThumbnailFilePath) REFERENCES IndependentMedia(FilePath),
            CHECK(length(Label) > 0),
            CHECK(EndAction IN(0, 1, 2, 3)));",

                    // Create temp table to join existing item data into one superset
                    @"
            CREATE TEMP TABLE Playlist_items_to_migrate(
                PlaylistItemId,                     INTEGER,
                Label                               TEXT, 
                StartTrimOffsetTicks                INTEGER, 
                EndTrimOffsetTicks                  INTEGER, 
                EndAction                           INTEGER, 
                ThumbnailFilePath                   TEXT, 
                DurationTicks                       INTEGER, 
                MarkerStartTimeTicks                INTEGER, 
                MarkerEndTransitionDurationTicks    INTEGER,
                MarkerLabel                         TEXT,
                LocationId                          INTEGER
            );",

                    // Populate the new temp table w/ existing item data. Combine the old Item child metadata with the old Media.
                    @"
            INSERT INTO Playlist_items_to_migrate(
                PlaylistItemId, 
                Label, 
                StartTrimOffsetTicks, 
                EndTrimOffsetTicks, 
                EndAction, 
                ThumbnailFilePath, 
                DurationTicks, 
                MarkerStartTimeTicks, 
                MarkerEndTransitionDurationTicks,
                MarkerLabel,
                LocationId)
                SELECT 
                    pi.PlaylistItemId,
                    pi.Label,
                    pi.StartTimeOffsetTicks AS StartTrimOffsetTicks,
                    pi.EndTimeOffsetTicks AS EndTrimOffsetTicks,
                    pi.EndAction,
                    coalesce(pi.ThumbnailFilename, 'default_thumbnail.png') AS ThumbnailFilePath,
                    pic.BaseDurationTicks AS DurationTicks,
                    pic.MarkerStartTimeTicks,
                    pic.MarkerEndTransitionDurationTicks,
                    pic.MarkerLabel,
                    l.LocationId
                FROM PlaylistItem pi
                INNER JOIN PlaylistItemChild pic ON pi.PlaylistItemId = pic.PlaylistItemId
                INNER JOIN PlaylistMedia pm ON pm.PlaylistMediaId = pi.PlaylistMediaId 
                INNER JOIN Location l ON l.LocationId = pm.LocationId
                WHERE pm.MediaType = 1
                GROUP BY pi.PlaylistItemId, pic.MarkerStartTimeTicks;",

                    // Populate the new playlistItem table w/ data from the temp tables
                    @"
            INSERT INTO PlaylistItem_v9(PlaylistItemId, Label, StartTrimOffsetTicks, EndTrimOffsetTicks, EndAction, ThumbnailFilePath, Accuracy)
                SELECT 
                    PlaylistItemId,
                    Label,
                    StartTrimOffsetTicks,
                    EndTrimOffsetTicks,
                    EndAction,
                    ThumbnailFilePath,
                    1 AS Accuracy
                FROM Playlist_items_to_migrate 
                GROUP BY PlaylistItemId;",

                    // Playlist item location map
                    @"
            CREATE TABLE IF NOT EXISTS PlaylistItemLocationMap(
                PlaylistItemId      INTEGER NOT NULL,
                LocationId          INTEGER NOT NULL,
                MajorMultimediaType INTEGER NOT NULL,
                BaseDurationTicks   INTEGER,
                PRIMARY KEY(PlaylistItemId, LocationId),
                FOREIGN KEY(PlaylistItemId) REFERENCES PlaylistItem(PlaylistItemId),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            ) WITHOUT ROWID;",

                    // Populate the bridge table for items with no markers
                    @"
            INSERT INTO PlaylistItemLocationMap(PlaylistItemId, LocationId, MajorMultimediaType, BaseDurationTicks) 
                SELECT PlaylistItemId, LocationId, 2 AS MajorMultimediaType, DurationTicks FROM Playlist_items_to_migrate WHERE MarkerStartTimeTicks IS NULL;",

                    // Populate the bridge table for items with markers
                    @"INSERT INTO PlaylistItemLocationMap(PlaylistItemId, LocationId, MajorMultimediaType) SELECT PlaylistItemId, LocationId, 2 FROM Playlist_items_to_migrate WHERE MarkerStartTimeTicks IS NOT NULL GROUP BY PlaylistItemId;",

                    // Playlist item markers
                    @"
            CREATE TABLE IF NOT EXISTS PlaylistItemMarker(
                PlaylistItemMarkerId        INTEGER NOT NULL PRIMARY KEY,
                PlaylistItemId              INTEGER NOT NULL,
                Label                       TEXT NOT NULL,
                StartTimeTicks              INTEGER NOT NULL,
                DurationTicks               INTEGER NOT NULL,
                EndTransitionDurationTicks  INTEGER NOT NULL,
                UNIQUE(PlaylistItemId, StartTimeTicks),
                FOREIGN KEY(PlaylistItemId) REFERENCES PlaylistItem(PlaylistItemId)
            );",

                    // Populate playlist item markers
                    @"
            INSERT INTO PlaylistItemMarker(PlaylistItemId, Label, StartTimeTicks, DurationTicks, EndTransitionDurationTicks) 
                SELECT 
                    temp.PlaylistItemId, 
                    temp.MarkerLabel,
                    temp.MarkerStartTimeTicks,
                    temp.DurationTicks,
                    temp.MarkerEndTransitionDurationTicks
                FROM Playlist_items_to_migrate temp
                WHERE temp.MarkerStartTimeTicks IS NOT NULL;",

                    // Biblical verse tags for playlist markers
                    @"
            CREATE TABLE IF NOT EXISTS PlaylistItemMarkerBibleVerseMap(
                PlaylistItemMarkerId        INTEGER NOT NULL,
                VerseId                     INTEGER NOT NULL,
                PRIMARY KEY(PlaylistItemMarkerId, VerseId),
                FOREIGN KEY(PlaylistItemMarkerId) REFERENCES PlaylistItemMarker(PlaylistItemMarkerId)
            ) WITHOUT ROWID;",

                    // Populate the biblical verse tags for markers of Bible locations
                    string.Format(@"
            INSERT INTO PlaylistItemMarkerBibleVerseMap(PlaylistItemMarkerId, VerseId) 
                SELECT 
                    m.PlaylistItemMarkerId, 
                    {0} AS VerseId 
                FROM PlaylistItemMarker m
                JOIN PlaylistItem pi ON pi.PlaylistItemId = m.PlaylistItemId
                JOIN PlaylistItemLocationMap lm ON lm.PlaylistItemId = pi.PlaylistItemId 
                INNER JOIN Location l ON l.LocationId = lm.LocationId 
                WHERE l.KeySymbol = 'nwt';", -1),

                    // Playlist marker document tags
                    @"
            CREATE TABLE IF NOT EXISTS PlaylistItemMarkerParagraphMap(
                PlaylistItemMarkerId        INTEGER NOT NULL,
                MepsDocumentId              INTEGER NOT NULL,
                ParagraphIndex              INTEGER NOT NULL,
                MarkerIndexWithinParagraph  INTEGER NOT NULL,
                PRIMARY KEY(PlaylistItemMarkerId, MepsDocumentId, ParagraphIndex, MarkerIndexWithinParagraph),
                FOREIGN KEY(PlaylistItemMarkerId) REFERENCES PlaylistItemMarker(PlaylistItemMarkerId)
            ) WITHOUT ROWID;",

                    // Populate the playlist marker document tags
                    string.Format(@"
            INSERT INTO PlaylistItemMarkerParagraphMap(PlaylistItemMarkerId, MepsDocumentId, ParagraphIndex, MarkerIndexWithinParagraph) 
                SELECT 
                    m.PlaylistItemMarkerId, 
                    {0} AS MepsDocumentId,
                    {1} AS ParagraphIndex,
                    {2} AS MarkerIndexWithinParagraph
                FROM PlaylistItemMarker m
                JOIN PlaylistItem pi ON pi.PlaylistItemId = m.PlaylistItemId
                JOIN PlaylistItemLocationMap lm ON lm.PlaylistItemId = pi.PlaylistItemId 
                INNER JOIN Location l ON l.LocationId = lm.LocationId 
                WHERE l.KeySymbol != 'nwt';", -1, -1, -1),

                    "DROP TABLE Playlist_items_to_migrate;",
                    "DROP TABLE PlaylistItem;",
                    "DROP TABLE PlaylistItemChild;",
                    "DROP TABLE PlaylistMedia;",
                    "ALTER TABLE PlaylistItem_v9 RENAME TO PlaylistItem;",
                    "DROP VIEW PlaylistView;",
                };

                // Recreate the tag table with its constraints
                var addSyncIdToTags = new[]
                {
                    @"
            CREATE TEMP TABLE Tag_temp (
                TagId          INTEGER NOT NULL PRIMARY KEY,
                Type           INTEGER NOT NULL,
                Name           TEXT NOT NULL
            );",
                    "INSERT INTO Tag_temp(TagId, Type, Name) SELECT TagId, Type, Name FROM Tag;",
                    "DROP TABLE Tag;",
                    @"
            CREATE TABLE IF NOT EXISTS Tag(
                TagId          INTEGER NOT NULL PRIMARY KEY,
                Type           INTEGER NOT NULL,
                Name           TEXT NOT NULL,
                UNIQUE(Type, Name),
                CHECK(length(Name) > 0),
                CHECK(Type IN (0, 1, 2))
            );",
                    "INSERT INTO Tag(TagId, Type, Name) SELECT TagId, Type, Name FROM Tag_temp;",
                };

                // Notes gain a Created column seeded from LastModified, because older rows have no
                // other creation time; the LastModified table is rebuilt with NOT NULL and keeps
                // only its single max value, or the current time when the old table holds none.
                var scripts2 = new[]
                {
                    // Create new note table with a Created field
                    @"
            CREATE TABLE Note_X(
                NoteId           INTEGER NOT NULL PRIMARY KEY,
                Guid             TEXT NOT NULL UNIQUE,
                UserMarkId       INTEGER,
                LocationId       INTEGER,
                Title            TEXT, 
                Content          TEXT,
                LastModified     TEXT NOT NULL DEFAULT(strftime('%Y-%m-%dT%H:%M:%SZ', 'now')),
                Created          TEXT NOT NULL DEFAULT(strftime('%Y-%m-%dT%H:%M:%SZ', 'now')),
                BlockType        INTEGER NOT NULL DEFAULT 0,
                BlockIdentifier  INTEGER,
                CHECK((BlockType = 0 AND BlockIdentifier IS NULL) OR((BlockType BETWEEN 1 AND 2) AND BlockIdentifier IS NOT NULL)),
                FOREIGN KEY(UserMarkId) REFERENCES UserMark(UserMarkId),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            );",

                    @"
            INSERT INTO Note_X(NoteId, Guid, UserMarkId, LocationId, Title, Content, LastModified, Created, BlockType, BlockIdentifier) 
                SELECT 
                    NoteId,
                    Guid,
                    UserMarkId,
                    LocationId,
                    Title,
                    Content,
                    LastModified,
                    LastModified AS Created,
                    BlockType,
                    BlockIdentifier
                FROM Note;",
                    "DROP TABLE Note;",
                    "ALTER TABLE Note_X RENAME TO Note;",
                    "CREATE INDEX IF NOT EXISTS IX_Note_LastModified_LocationId ON Note(LastModified, LocationId);",
                    "CREATE INDEX IF NOT EXISTS IX_Note_LocationId_BlockIdentifier ON Note(LocationId, BlockIdentifier);",

                    // Fix null LastModified datum
                    "CREATE TABLE LastModified_X(LastModified TEXT NOT NULL);",
                    "INSERT INTO LastModified_X(LastModified) SELECT COALESCE(max(LastModified), strftime('%Y-%m-%dT%H:%M:%SZ', 'now')) FROM LastModified;",
                    "DROP TABLE LastModified;",
                    "ALTER TABLE LastModified_X RENAME TO LastModified;",
                };

                // Indexes the final PlaylistItem on ThumbnailFilePath and the two map tables on
                // their second key column. The composite primary keys already serve lookups that
                // start from PlaylistItemId, so these indexes serve lookups that start from the
                // media or location side. Earlier, the tag batch copies Tag into a temporary table
                // and recreates it with UNIQUE(Type, Name), a non-empty Name and Type limited to 0
                // to 2. If any existing row breaks one of these rules, the copy-back insert fails.
                var scripts3 = new[]
                {
                    // Playlist item details
                    "CREATE INDEX IF NOT EXISTS IX_PlaylistItem_ThumbnailFilePath ON PlaylistItem(ThumbnailFilePath);",
                    "CREATE INDEX IF NOT EXISTS IX_PlaylistItemIndependentMediaMap_IndependentMediaId ON PlaylistItemIndependentMediaMap(IndependentMediaId);",
                    "CREATE INDEX IF NOT EXISTS IX_PlaylistItemLocationMap_LocationId ON PlaylistItemLocationMap(LocationId);",
                };

                // The batches are joined in this fixed order because each one relies on tables
                // left by those before it; for example, the playlist batch joins the rebuilt
                // Location and references IndependentMedia and PlaylistItemAccuracy. The trigger
                // scripts from UserdataSchemaManagement come last because in SQLite dropping a
                // table also drops its triggers, and Location, PlaylistItem, Tag, Note and
                // LastModified are all dropped and replaced above. ToArray turns the lazy Concat
                // chain into the returned array.
                return scripts.Concat(migratePlaylistItems).Concat(addSyncIdToTags).Concat(scripts2).Concat(scripts3).Concat(UserdataSchemaManagement.ScriptsCreatingTriggers).ToArray();
            }
        }
    }
}
