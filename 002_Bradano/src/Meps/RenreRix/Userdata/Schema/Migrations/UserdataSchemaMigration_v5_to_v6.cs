/*
 * Lists the statements for schema version 5 to 6, which add playlists. Each changed table is
 * rebuilt by creating a _X copy, filling it, dropping the original and renaming the copy into its
 * place; the original is never renamed, so references to it elsewhere are not redirected. Location
 * gains two unique keys and UserMark loses its LocationId check. Bookmark, Tag and Note gain range
 * checks, and TagMap moves to one nullable id column per target. Playlist tables, PlaylistView and
 * several indexes are added.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    /// <summary>
    /// TagMap rows are converted by Type: 2 puts TypeId into PlaylistItemId, 0 into LocationId and
    /// 1 into NoteId. A CASE with no ELSE leaves the other two columns NULL, so (Type 0, TypeId 42)
    /// becomes LocationId 42. Any other Type yields three NULLs and fails the exactly-one-id CHECK.
    /// The new keys let a tag hold each Position once and each note or location once. Tag rows with
    /// a Type outside 0 to 2 fail the copy. So do Bookmark or Note rows that pair BlockType and
    /// BlockIdentifier other than 0 with NULL or 1 to 2 with a value.
    /// </summary>
    internal static class UserdataSchemaMigration_v5_to_v6
    {
        /// <summary>
        /// PlaylistMedia allows a labelled file with no location, a location with neither file nor
        /// label, or a location with a file. A PlaylistItemChild has either no marker fields or
        /// MarkerId, MarkerLabel and MarkerStartTimeTicks all set. PlaylistView LEFT JOINs TagMap
        /// to each Type 2 tag, and Count(tm.TagId) skips the NULL of an unmatched tag, so a
        /// playlist with no items shows 0. TagMap_X can name PlaylistItem before that table exists
        /// because SQLite does not check foreign-key targets at creation.
        /// </summary>
        public static string[] Scripts => new[]
        {
            // Update Location unique constraints
            @"
            CREATE TABLE IF NOT EXISTS Location_X (
                LocationId             INTEGER NOT NULL PRIMARY KEY,
                BookNumber             INTEGER,
                ChapterNumber          INTEGER,
                DocumentId             INTEGER,
                Track                  INTEGER,
                IssueTagNumber         INTEGER NOT NULL DEFAULT 0,
                KeySymbol              TEXT NOT NULL,
                MepsLanguage           INTEGER NOT NULL,
                Type                   INTEGER NOT NULL,
                Title                  TEXT,
                UNIQUE(BookNumber, ChapterNumber, KeySymbol, MepsLanguage, Type),
                UNIQUE(KeySymbol, IssueTagNumber, MepsLanguage, DocumentId, Track, Type),
                CHECK (
                    (Type = 0 AND (DocumentId IS NOT NULL AND DocumentId != 0) AND BookNumber IS NULL AND ChapterNumber IS NULL AND Track IS NULL) OR
                    (Type = 0 AND DocumentId IS NULL AND (BookNumber IS NOT NULL AND BookNumber != 0) AND (ChapterNumber IS NOT NULL AND ChapterNumber != 0) AND Track IS NULL) OR
                    (Type = 1 AND BookNumber IS NULL AND ChapterNumber IS NULL AND DocumentId IS NULL AND Track IS NULL) OR
                    (Type IN (2, 3) AND BookNumber IS NULL AND ChapterNumber IS NULL)
                )
            );",
            @"INSERT INTO Location_X (LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, MepsLanguage, Type, Title)
                SELECT LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, MepsLanguage, Type, Title FROM Location;",
            @"DROP TABLE Location;",
            @"ALTER TABLE Location_X RENAME TO Location;",

            // Rebuild UserMark without the LocationId check
            @"
            CREATE TABLE IF NOT EXISTS UserMark_X (
                UserMarkId      INTEGER NOT NULL PRIMARY KEY,
                ColorIndex      INTEGER NOT NULL,
                LocationId      INTEGER NOT NULL,
                StyleIndex      INTEGER NOT NULL,
                UserMarkGuid    TEXT NOT NULL UNIQUE,
                Version         INTEGER NOT NULL,
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            );",
            @"
            INSERT INTO UserMark_X (UserMarkId, ColorIndex, LocationId, StyleIndex, UserMarkGuid, Version)
                SELECT UserMarkId, ColorIndex, LocationId, StyleIndex, UserMarkGuid, Version FROM UserMark;",
            @"DROP TABLE UserMark;",
            @"ALTER TABLE UserMark_X RENAME TO UserMark;",

            // Restrict Bookmark BlockType to 0 (without BlockIdentifier) or 1 to 2 (with BlockIdentifier)
            @"
            CREATE TABLE IF NOT EXISTS Bookmark_X (
                BookmarkId              INTEGER NOT NULL PRIMARY KEY,
                LocationId              INTEGER NOT NULL,
                PublicationLocationId   INTEGER NOT NULL,
                Slot                    INTEGER NOT NULL,
                Title                   TEXT NOT NULL,
                Snippet                 TEXT,
                BlockType               INTEGER NOT NULL DEFAULT 0,
                BlockIdentifier         INTEGER,
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId),
                FOREIGN KEY(PublicationLocationId) REFERENCES Location(LocationId),
                CONSTRAINT PublicationLocationId_Slot UNIQUE (PublicationLocationId, Slot),
                CHECK((BlockType = 0 AND BlockIdentifier IS NULL) OR ((BlockType BETWEEN 1 AND 2) AND BlockIdentifier IS NOT NULL))
            );",
            @"
            INSERT INTO Bookmark_X (BookmarkId, LocationId, PublicationLocationId, Slot, Title, Snippet, BlockType, BlockIdentifier)
                SELECT BookmarkId, LocationId, PublicationLocationId, Slot, Title, Snippet, BlockType, BlockIdentifier FROM Bookmark;",
            @"DROP TABLE Bookmark;",
            @"ALTER TABLE Bookmark_X RENAME TO Bookmark;",

            // Update Tag definition to restrict Type to range 0 to 2 and add ImageFilename
            @"
            CREATE TABLE IF NOT EXISTS Tag_X (
                TagId           INTEGER NOT NULL PRIMARY KEY,
                Type            INTEGER NOT NULL,
                Name            TEXT NOT NULL,
                ImageFilename   TEXT,
                UNIQUE(Type, Name),
                CHECK(length(Name) > 0),
                CHECK(Type IN (0, 1, 2))
            );",
            @"
            INSERT INTO Tag_X (TagId, Type, Name)
                SELECT TagId, Type, Name FROM Tag;",
            @"DROP TABLE Tag;",
            @"ALTER TABLE Tag_X RENAME TO Tag;",

            // Update TagMap table definition so it uses a separate foreign Id column for each Type
            // In other words, update TagMap to be able to map Notes, Locations, and PlaylistItems
            @"
            CREATE TABLE IF NOT EXISTS TagMap_X (
                TagMapId          INTEGER NOT NULL PRIMARY KEY,
                PlaylistItemId    INTEGER,
                LocationId        INTEGER,
                NoteId            INTEGER,
                TagId             INTEGER NOT NULL,
                Position          INTEGER NOT NULL,
                FOREIGN KEY(TagId) REFERENCES Tag(TagId),
                FOREIGN KEY(PlaylistItemId) REFERENCES PlaylistItem(PlaylistItemId),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId),
                FOREIGN KEY(NoteId) REFERENCES Note(NoteId),
                CONSTRAINT TagId_Position UNIQUE(TagId, Position),
                CONSTRAINT TagId_NoteId UNIQUE(TagId, NoteId),
                CONSTRAINT TagId_LocationId UNIQUE(TagId, LocationId),
                CHECK(
                    (NoteId IS NULL AND LocationId IS NULL AND PlaylistItemId IS NOT NULL) OR 
                    (LocationId IS NULL AND PlaylistItemId IS NULL AND NoteId IS NOT NULL) OR 
                    (PlaylistItemId IS NULL AND NoteId IS NULL AND LocationId IS NOT NULL))
            );",
            @"
            INSERT INTO TagMap_X (TagMapId, PlaylistItemId, LocationId, NoteId, TagId, Position)
            SELECT 
                TagMapId, 
                (CASE WHEN Type=2 THEN TypeId END) AS PlaylistItemId,
                (CASE WHEN Type=0 THEN TypeId END) AS LocationId,
                (CASE WHEN Type=1 THEN TypeId END) AS NoteId,
                TagId, 
                Position 
            FROM TagMap;",
            @"DROP TABLE TagMap;",
            @"ALTER TABLE TagMap_X RENAME TO TagMap;",

            // Update Note table definition with foreign keys and a restricted BlockType
            @"
            CREATE TABLE IF NOT EXISTS Note_X ( 
                NoteId          INTEGER NOT NULL PRIMARY KEY,
                Guid            TEXT NOT NULL UNIQUE,
                UserMarkId      INTEGER,
                LocationId      INTEGER,
                Title           TEXT,
                Content         TEXT,
                LastModified    TEXT NOT NULL DEFAULT(strftime('%Y-%m-%dT%H:%M:%SZ', 'now')),
                BlockType       INTEGER NOT NULL DEFAULT 0,
                BlockIdentifier INTEGER,
                CHECK((BlockType = 0 AND BlockIdentifier IS NULL) OR ((BlockType BETWEEN 1 AND 2) AND BlockIdentifier IS NOT NULL)),
                FOREIGN KEY(UserMarkId) REFERENCES UserMark(UserMarkId),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            );",
            @"
            INSERT INTO Note_X (NoteId, Guid, UserMarkId, LocationId, Title, Content, LastModified, BlockType, BlockIdentifier)
                SELECT NoteId, Guid, UserMarkId, LocationId, Title, Content, LastModified, BlockType, BlockIdentifier FROM Note;",
            @"DROP TABLE Note;",
            @"ALTER TABLE Note_X RENAME TO Note;",

            // Add PlaylistMedia to describe the media added to playlists
            @"CREATE TABLE PlaylistMedia(
                PlaylistMediaId     INTEGER NOT NULL PRIMARY KEY,
                MediaType           INTEGER NOT NULL,
                Label               TEXT,
                Filename            TEXT UNIQUE,
                LocationId          INTEGER,
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId),
                CONSTRAINT MediaType_LocationId UNIQUE(MediaType, LocationId),
                CHECK(
                    (LocationId IS NULL AND Filename IS NOT NULL AND Label IS NOT NULL) OR 
                    (LocationId IS NOT NULL AND Filename IS NULL AND Label IS NULL) OR 
                    (LocationId IS NOT NULL AND Filename IS NOT NULL)),
                CHECK(MediaType IN(1, 2, 3))
            );",

            // Add PlaylistItem to describe a selection of media from a PlaylistMedia
            @"
            CREATE TABLE PlaylistItem(
                PlaylistItemId               INTEGER NOT NULL PRIMARY KEY,
                Label                        TEXT NOT NULL,
                AccuracyStatement            INTEGER NOT NULL,
                StartTimeOffsetTicks         INTEGER, 
                EndTimeOffsetTicks           INTEGER, 
                EndAction                    INTEGER NOT NULL,
                ThumbnailFilename            TEXT,
                PlaylistMediaId              INTEGER NOT NULL,
                FOREIGN KEY(PlaylistMediaId) REFERENCES PlaylistMedia(PlaylistMediaId),
                CHECK(length(Label) > 0),
                CHECK(AccuracyStatement IN(0, 1, 2, 3)),
                CHECK(EndAction IN(0, 1, 2, 3))
            );",

            // Add a PlaylistItemChild to a PlaylistItem, optionally with a marker
            @"
            CREATE TABLE PlaylistItemChild(
                PlaylistItemChildId                 INTEGER NOT NULL PRIMARY KEY,
                BaseDurationTicks                   INTEGER NOT NULL,
                MarkerId                            INTEGER,
                MarkerLabel                         TEXT,
                MarkerStartTimeTicks                INTEGER,
                MarkerEndTransitionDurationTicks    INTEGER,
                PlaylistItemId                      INTEGER NOT NULL,
                FOREIGN KEY(PlaylistItemId)         REFERENCES PlaylistItem(PlaylistItemId),
                CHECK(
                    (MarkerId IS NULL AND MarkerLabel IS NULL AND MarkerStartTimeTicks IS NULL AND MarkerEndTransitionDurationTicks IS NULL) OR
                    (MarkerId IS NOT NULL AND MarkerLabel IS NOT NULL AND MarkerStartTimeTicks IS NOT NULL)
                )
            );",

            // Add a Playlist View which lists all Playlist Tags, how many items each playlist has, and its image filename, and sorts them alphabetically using case-insensitive text
            @"
            CREATE VIEW PlaylistView AS 
                SELECT t.Name, t.ImageFilename, Count(tm.TagId) AS ItemCount 
                FROM Tag t LEFT JOIN TagMap tm ON tm.TagId=t.TagId 
                WHERE t.Type=2 
                GROUP BY t.TagId 
                ORDER BY t.Name COLLATE NOCASE;",

            // Add some new indices
            @"CREATE INDEX IF NOT EXISTS IX_Location_KeySymbol_MepsLanguage_BookNumber_ChapterNumber ON 
                Location(KeySymbol, MepsLanguage, BookNumber, ChapterNumber);",
            @"CREATE INDEX IF NOT EXISTS IX_Location_MepsLanguage_DocumentId ON Location(MepsLanguage, DocumentId);",
            @"CREATE INDEX IF NOT EXISTS IX_Note_LastModified_LocationId ON Note(LastModified, LocationId);",
            @"CREATE INDEX IF NOT EXISTS IX_Note_LocationId_BlockIdentifier ON Note(LocationId, BlockIdentifier);",
            @"CREATE INDEX IF NOT EXISTS IX_TagMap_TagId ON TagMap(TagId);",
            @"CREATE INDEX IF NOT EXISTS IX_TagMap_PlaylistItemId_TagId_Position ON TagMap(PlaylistItemId, TagId, Position);",
            @"CREATE INDEX IF NOT EXISTS IX_TagMap_LocationId_TagId_Position ON TagMap(LocationId, TagId, Position);",
            @"CREATE INDEX IF NOT EXISTS IX_TagMap_NoteId_TagId_Position ON TagMap(NoteId, TagId, Position);",
            @"CREATE INDEX IF NOT EXISTS IX_Tag_Name_Type_TagId ON Tag(Name, Type, TagId);"
        };
    }
}
