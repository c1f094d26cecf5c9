/*
 * Holds the SQLite statements that create version 6 of the user data database, kept as string
 * constants and collected in UserDataCreateScripts. The array lists tables parent-first, so each
 * table a foreign key points to comes earlier. Indexes come after their tables, and the two seed
 * INSERTs and the view come last, once the tables they use exist. NowString is spliced into column
 * defaults and into the LastModified seed so that timestamps are stored as UTC text.
 */
namespace Bradano.RenreRix.Services.Schemas
{
    static class UserDataSchemaV6
    {
        /// <summary>
        /// SQLite evaluates this expression, not C#; 'now' is UTC, so the literal Z suffix matches,
        /// giving text shaped as YYYY-MM-DDTHH:MM:SSZ.
        /// </summary>
        const string NowString = "strftime('%Y-%m-%dT%H:%M:%SZ', 'now')";
        
        /// <summary>
        /// Meant to run in this order on an empty database; none of the CREATE statements uses IF
        /// NOT EXISTS, so running them again fails on the first table.
        /// </summary>
        public static readonly string[] UserDataCreateScripts =
        {
            LocationTable,
            UserMarkTable,
            BlockRangeTable,
            TagTable, 
            NoteTable,
            PlaylistMediaTable,
            PlaylistItemTable,
            PlaylistItemChildTable,
            TagMapTable,
            BookmarkTable,
            LastModifiedTable,
            BlockRangeIndex,
            LocationBibleLocationsIndex,
            LocationPubLocationsIndex,
            NoteLastModifiedLocationIdIndex,
            NoteLocationIdBlockIdentifierIndex,
            TagMapTagIdIndex,
            TagMapPlaylistItemIdTagIdPositionIndex,
            TagMapLocationIdTagIdPositionIndex,
            TagMapNoteIdTagIdPositionIndex,
            TagNameIndex,
            UserMarkTableIndex,
            LastModifiedInit,
            FavoriteTagInsert,
            PlaylistView
        };

        /// <summary>
        /// The CHECK allows four row shapes. Type 0 is either a document (non-zero DocumentId, no
        /// book or chapter) or a Bible chapter (non-zero book and chapter, no document or track).
        /// Type 1 has none of those four columns set. Types 2 and 3 have no book or chapter but
        /// need a non-zero DocumentId or a Track. In SQLite, NULLs never collide in UNIQUE keys, so
        /// rows whose key includes NULL columns are not deduplicated.
        /// </summary>
        const string LocationTable =
            @"CREATE TABLE Location(
                LocationId        INTEGER NOT NULL PRIMARY KEY,
                BookNumber        INTEGER,
                ChapterNumber     INTEGER,
                DocumentId        INTEGER,
                Track             INTEGER,
                IssueTagNumber    INTEGER NOT NULL DEFAULT 0,
                KeySymbol         TEXT NOT NULL,
                MepsLanguage      INTEGER NOT NULL,
                Type              INTEGER NOT NULL,
                Title             TEXT,
                UNIQUE(BookNumber, ChapterNumber, KeySymbol, MepsLanguage, Type),
                UNIQUE(KeySymbol, IssueTagNumber, MepsLanguage, DocumentId, Track, Type),
                CHECK(
                    (Type = 0 AND (DocumentId IS NOT NULL AND DocumentId != 0) AND BookNumber IS NULL AND ChapterNumber IS NULL) OR
                    (Type = 0 AND DocumentId IS NULL AND Track IS NULL AND (BookNumber IS NOT NULL AND BookNumber != 0) AND (ChapterNumber IS NOT NULL AND ChapterNumber != 0)) OR
                    (Type = 1 AND BookNumber IS NULL AND ChapterNumber IS NULL AND DocumentId IS NULL AND Track IS NULL) OR
                    (Type IN (2, 3) AND BookNumber IS NULL AND ChapterNumber IS NULL AND ((DocumentId IS NOT NULL AND DocumentId != 0) OR Track IS NOT NULL))
                )
            );";

        /// <summary>
        /// Each mark belongs to one Location and has a unique GUID. StyleIndex allows only 0 and
        /// ColorIndex only 0 to 3.
        /// </summary>
        const string UserMarkTable =
            @"CREATE TABLE UserMark(
                UserMarkId     INTEGER NOT NULL PRIMARY KEY,
                ColorIndex     INTEGER NOT NULL,
                LocationId     INTEGER NOT NULL,
                StyleIndex     INTEGER NOT NULL,
                UserMarkGuid   TEXT NOT NULL UNIQUE,
                Version        INTEGER NOT NULL,
                CHECK(StyleIndex IN(0)),
                CHECK(ColorIndex IN(0, 1, 2, 3)),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            );";

        /// <summary>
        /// A mark can own many ranges, each with BlockType 1 or 2. Start and end tokens may be
        /// NULL.
        /// </summary>
        const string BlockRangeTable =
            @"CREATE TABLE BlockRange(
                BlockRangeId    INTEGER NOT NULL PRIMARY KEY,
                BlockType       INTEGER NOT NULL,
                Identifier      INTEGER NOT NULL,
                StartToken      INTEGER,
                EndToken        INTEGER,
                UserMarkId      INTEGER NOT NULL,
                CHECK(BlockType BETWEEN 1 AND 2),
                FOREIGN KEY(UserMarkId) REFERENCES UserMark(UserMarkId)
            );";

        /// <summary>
        /// A name must be non-empty and unique within its Type, and Type is 0, 1 or 2. The view
        /// below treats Type 2 as playlists, and the Favorite seed is Type 0.
        /// </summary>
        const string TagTable =
            @"CREATE TABLE Tag(
                TagId           INTEGER NOT NULL PRIMARY KEY, 
                Type            INTEGER NOT NULL,
                Name            TEXT NOT NULL,
                ImageFilename   TEXT,
                UNIQUE(Type, Name), 
                CHECK(length(Name) > 0),
                CHECK(Type IN (0, 1, 2)) 
            );";

        /// <summary>
        /// BlockType 0 forbids a BlockIdentifier, and BlockType 1 or 2 requires one. UserMarkId and
        /// LocationId are both optional. LastModified defaults to the insert time through
        /// NowString.
        /// </summary>
        const string NoteTable =
            @"CREATE TABLE Note( 
                NoteId           INTEGER NOT NULL PRIMARY KEY, 
                Guid             TEXT NOT NULL UNIQUE, 
                UserMarkId       INTEGER, 
                LocationId       INTEGER, 
                Title            TEXT, 
                Content          TEXT, 
                LastModified     TEXT NOT NULL DEFAULT(" + NowString + @"), 
                BlockType        INTEGER NOT NULL DEFAULT 0, 
                BlockIdentifier  INTEGER, 
                CHECK((BlockType = 0 AND BlockIdentifier IS NULL) OR ((BlockType BETWEEN 1 AND 2) AND BlockIdentifier IS NOT NULL)),
                FOREIGN KEY(UserMarkId) REFERENCES UserMark(UserMarkId),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            );";

        /// <summary>
        /// A row is a file with a label and no location, or a location with no file or label, or a
        /// location plus a file. Filename is unique, and MediaType (1 to 3) with LocationId is
        /// unique, though rows with a NULL LocationId never collide.
        /// </summary>
        const string PlaylistMediaTable =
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
            );";

        /// <summary>
        /// The label must be non-empty, and AccuracyStatement and EndAction are limited to 0 to 3.
        /// The start and end offsets are optional.
        /// </summary>
        const string PlaylistItemTable =
            @"CREATE TABLE PlaylistItem(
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
            );";

        /// <summary>
        /// The marker columns are either all NULL, or MarkerId, MarkerLabel and
        /// MarkerStartTimeTicks are all set, with the transition duration optional.
        /// </summary>
        const string PlaylistItemChildTable =
            @"CREATE TABLE PlaylistItemChild(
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
            );";

        /// <summary>
        /// Exactly one of PlaylistItemId, NoteId or LocationId is set. TagId_Position makes each
        /// position unique within a tag across all three target kinds. A note or a location can
        /// appear once per tag, but playlist items have no such pair constraint.
        /// </summary>
        const string TagMapTable =
            @"CREATE TABLE TagMap(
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
            );";

        /// <summary>
        /// Both LocationId and PublicationLocationId point into Location. Each slot of a
        /// publication location holds at most one bookmark, and the block rule matches Note.
        /// </summary>
        const string BookmarkTable =
            @"CREATE TABLE Bookmark(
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
                CONSTRAINT PublicationLocationId_Slot UNIQUE(PublicationLocationId, Slot),
                CHECK((BlockType = 0 AND BlockIdentifier IS NULL) OR ((BlockType BETWEEN 1 AND 2) AND BlockIdentifier IS NOT NULL))
           );";

        /// <summary>
        /// A one-column table that LastModifiedInit seeds with a single row.
        /// </summary>
        const string LastModifiedTable =
            @"CREATE TABLE LastModified(LastModified TEXT NOT NULL DEFAULT(" + NowString + @"));";

        const string BlockRangeIndex = @"CREATE INDEX IX_BlockRange_UserMarkId ON BlockRange(UserMarkId);";

        /// <summary>
        /// Column order follows the Bible-chapter lookup: symbol, language, book, chapter.
        /// </summary>
        const string LocationBibleLocationsIndex =
            @"CREATE INDEX IX_Location_KeySymbol_MepsLanguage_BookNumber_ChapterNumber ON Location(
                KeySymbol, 
                MepsLanguage, 
                BookNumber, 
                ChapterNumber);";

        /// <summary>
        /// Serves document lookups by language and DocumentId.
        /// </summary>
        const string LocationPubLocationsIndex =
            @"CREATE INDEX IX_Location_MepsLanguage_DocumentId ON Location(MepsLanguage, DocumentId);";

        const string NoteLastModifiedLocationIdIndex =
            @"CREATE INDEX IX_Note_LastModified_LocationId ON Note(LastModified, LocationId);";

        const string NoteLocationIdBlockIdentifierIndex =
            @"CREATE INDEX IX_Note_LocationId_BlockIdentifier ON Note(LocationId, BlockIdentifier);";

        const string TagMapTagIdIndex = @"CREATE INDEX IX_TagMap_TagId ON TagMap(TagId)";

        const string TagMapPlaylistItemIdTagIdPositionIndex =
            @"CREATE INDEX IX_TagMap_PlaylistItemId_TagId_Position ON TagMap(PlaylistItemId, TagId, Position);";

        const string TagMapLocationIdTagIdPositionIndex =
            @"CREATE INDEX IX_TagMap_LocationId_TagId_Position ON TagMap(LocationId, TagId, Position);";

        const string TagMapNoteIdTagIdPositionIndex =
            @"CREATE INDEX IX_TagMap_NoteId_TagId_Position ON TagMap(NoteId, TagId, Position);";

        /// <summary>
        /// Name leads, so searches by tag name can use this index before Type narrows them.
        /// </summary>
        const string TagNameIndex = @"CREATE INDEX IX_Tag_Name_Type_TagId ON Tag(Name, Type, TagId);";

        const string UserMarkTableIndex = @"CREATE INDEX IX_UserMark_LocationId ON UserMark(LocationId);";

        /// <summary>
        /// Seeds the single LastModified row with the creation time.
        /// </summary>
        const string LastModifiedInit =
            @"INSERT INTO LastModified(LastModified) VALUES(" + NowString + @");";

        /// <summary>
        /// Inserted after Tag exists; on the fresh table SQLite assigns this row TagId 1.
        /// </summary>
        const string FavoriteTagInsert = @"INSERT INTO Tag(Type, Name) VALUES(0, 'Favorite');";

        /// <summary>
        /// Yields one row per Type 2 tag with the count of its TagMap rows. LEFT JOIN with
        /// Count(tm.TagId) gives 0 for a tag with no maps instead of dropping it. Rows are sorted
        /// by name, ignoring case.
        /// </summary>
        const string PlaylistView =
            @"CREATE VIEW PlaylistView AS 
              SELECT t.Name, t.ImageFilename, Count(tm.TagId) AS ItemCount 
              FROM Tag t LEFT JOIN TagMap tm ON tm.TagId=t.TagId 
              WHERE t.Type=2 
              GROUP BY t.TagId 
              ORDER BY t.Name COLLATE NOCASE;";
    }
}
