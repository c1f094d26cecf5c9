/*
 * Supplies the ordered SQL statements that move a user-data database from schema 10 to 11, and the
 * steps rely on the array order being the run order. Location is rebuilt first and renamed back to
 * its own name before TagMap_v11 is created, so TagMap's foreign key names the final Location
 * table. TagMap is then rebuilt the same way, indexes are created with IF NOT EXISTS so ones
 * already present are skipped, and thumbnail paths with no matching media row are cleared. The
 * trigger scripts come last, after every drop, because in SQLite dropping a table also drops its
 * triggers.
 */
using System.Linq;

namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    /// <summary>
    /// Rebuilds Location under stricter CHECK rules; SQLite cannot add CHECK constraints to an
    /// existing table, so it creates a new table, copies the rows, drops the old one and renames.
    /// TagMap, the triggers and indexes earlier steps lost are brought to what a new database has.
    /// </summary>
    internal static class UserdataSchemaMigration_v10_to_v11
    {
        /// <summary>
        /// Each read builds a new array. The Location copy uses SELECT *, so it depends on the old
        /// table having these same ten columns in this order, while the TagMap copy names its six
        /// columns. Any existing row that breaks a new CHECK or UNIQUE rule makes its INSERT fail:
        /// a Type 0 row with DocumentId 0, Track 5 and KeySymbol 'abc' passes through the track
        /// branch, but a Type 1 row with Track 3, or a TagMap row with both NoteId and LocationId
        /// set, is rejected.
        /// </summary>
        public static string[] Scripts => new string[]
        {
            #region Update Location table

            @"CREATE TABLE Location_v11(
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
                CHECK ((
                    Type = 0 AND ( -- Document or Bible chapter
                        (DocumentId IS NOT NULL AND DocumentId != 0) 
                            OR ( -- Track based. Requires DocumentId or KeySymbol.
                                Track IS NOT NULL AND (
                                    (KeySymbol IS NOT NULL AND (length(KeySymbol) > 0)) 
                                    OR (DocumentId IS NOT NULL AND DocumentId != 0))) 
                            OR ( -- Bible book. Requires KeySymbol.
                                BookNumber IS NOT NULL AND BookNumber != 0 
                                AND KeySymbol IS NOT NULL AND (length(KeySymbol) > 0) 
                                AND (ChapterNumber IS NULL OR ChapterNumber = 0))
                            OR ( -- Bible chapter. Requires KeySymbol and BookNumber.
                                ChapterNumber IS NOT NULL AND ChapterNumber != 0 
                                AND BookNumber IS NOT NULL AND BookNumber != 0 
                                AND KeySymbol IS NOT NULL AND (length(KeySymbol) > 0)))) 
                    OR Type != 0),
                CHECK((
                    Type = 1 -- Bible
                        AND (BookNumber IS NULL OR BookNumber = 0) 
                        AND (ChapterNumber IS NULL OR ChapterNumber = 0) 
                        AND (DocumentId IS NULL OR DocumentId = 0) 
                        AND KeySymbol IS NOT NULL AND (length(KeySymbol) > 0)
                        AND Track IS NULL) 
                    OR Type != 1),
                CHECK(( 
                    Type IN (2, 3) -- Mediator audio/video
                        AND (BookNumber IS NULL OR BookNumber = 0) 
                        AND (ChapterNumber IS NULL OR ChapterNumber = 0)) 
                    OR Type NOT IN (2, 3)));",

            "INSERT INTO Location_v11 SELECT * FROM Location;",

            "DROP TABLE Location;",

            "ALTER TABLE Location_v11 RENAME TO Location;",

            #endregion
            #region Create indexes

            @"CREATE INDEX IF NOT EXISTS IX_Location_KeySymbol_MepsLanguage_BookNumber_ChapterNumber ON 
                Location(KeySymbol, MepsLanguage, BookNumber, ChapterNumber);",

            "CREATE INDEX IF NOT EXISTS IX_Location_MepsLanguage_DocumentId ON Location(MepsLanguage, DocumentId);",

            "CREATE INDEX IF NOT EXISTS IX_PlaylistItem_ThumbnailFilePath ON PlaylistItem(ThumbnailFilePath);",

            // Dropped with Tag in v8 to v9, and never made again.
            "CREATE INDEX IF NOT EXISTS IX_Tag_Name_Type_TagId ON Tag(Name, Type, TagId);",

            #endregion
            #region Update TagMap table: an item is in a playlist once, as in a new database

            @"CREATE TABLE TagMap_v11(
                TagMapId        INTEGER NOT NULL PRIMARY KEY,
                PlaylistItemId  INTEGER,
                LocationId      INTEGER,
                NoteId          INTEGER,
                TagId           INTEGER NOT NULL,
                Position        INTEGER NOT NULL,
                FOREIGN KEY(TagId) REFERENCES Tag(TagId),
                FOREIGN KEY(PlaylistItemId) REFERENCES PlaylistItem(PlaylistItemId),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId),
                FOREIGN KEY(NoteId) REFERENCES Note(NoteId),
                CONSTRAINT TagId_Position UNIQUE(TagId, Position),
                CONSTRAINT TagId_NoteId UNIQUE(TagId, NoteId),
                CONSTRAINT TagId_LocationId UNIQUE(TagId, LocationId),
                CONSTRAINT TagId_PlaylistItemId UNIQUE(TagId, PlaylistItemId),
                CHECK(
                    (NoteId IS NULL AND LocationId IS NULL AND PlaylistItemId IS NOT NULL) OR
                    (LocationId IS NULL AND PlaylistItemId IS NULL AND NoteId IS NOT NULL) OR
                    (PlaylistItemId IS NULL AND NoteId IS NULL AND LocationId IS NOT NULL))
            );",

            "INSERT INTO TagMap_v11 SELECT TagMapId, PlaylistItemId, LocationId, NoteId, TagId, Position FROM TagMap;",

            "DROP TABLE TagMap;",

            "ALTER TABLE TagMap_v11 RENAME TO TagMap;",

            "CREATE INDEX IF NOT EXISTS IX_TagMap_TagId ON TagMap(TagId);",

            "CREATE INDEX IF NOT EXISTS IX_TagMap_PlaylistItemId_TagId_Position ON TagMap(PlaylistItemId, TagId, Position);",

            "CREATE INDEX IF NOT EXISTS IX_TagMap_LocationId_TagId_Position ON TagMap(LocationId, TagId, Position);",

            "CREATE INDEX IF NOT EXISTS IX_TagMap_NoteId_TagId_Position ON TagMap(NoteId, TagId, Position);",

            #endregion

            // v8 to v9 gave items without a thumbnail 'default_thumbnail.png', which no
            // IndependentMedia row holds, so with foreign keys on every update of them failed.
            "UPDATE PlaylistItem SET ThumbnailFilePath = NULL WHERE ThumbnailFilePath NOT IN (SELECT FilePath FROM IndependentMedia);",
        }
        // The triggers of PlaylistItem (dropped in v9 to v10) and of TagMap are made again.
        .Concat(UserdataSchemaManagement.ScriptsCreatingTriggers)
        .ToArray();
    }
}
