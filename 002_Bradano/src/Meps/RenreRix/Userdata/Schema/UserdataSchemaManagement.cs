/*
 * Defines the SQL text of a SQLite user-data schema (tables, indexes and triggers) and runs it
 * either to create a database or to step an older one forward. CreateAsync runs the table and
 * index scripts, seeds the single LastModified row and the PlaylistItemAccuracy lookup rows, then
 * installs the triggers, all in one transaction on a thread-pool thread. UpgradeAsync switches
 * foreign-key enforcement off, then applies migration script arrays one version at a time inside a
 * transaction. At the step from version 8 it also calls the thumbnail hash backfill, which is the
 * only use of the injected hash computer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Schema.Migrations;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// "Userdata" dialect of SQLite schema management.
    /// </summary>
    sealed class UserdataSchemaManagement : ISqliteSchemaManagement
    {
        internal const int MarkerBasedPlaylistItemUnmapped = -1;
        
        /// <summary>
        /// SQLite expression for the current UTC time as text in the form
        /// year-month-dayThour:minute:secondZ, to whole seconds; it is the same expression that the
        /// Note column defaults, LastModifiedInsert and the triggers write out literally.
        /// </summary>
        internal const string NowString = @"strftime('%Y-%m-%dT%H:%M:%SZ', 'now')";
        /// <summary>
        /// The CHECK constraints tie the columns to Type, as v10 to v11 left them. Type 0 needs a
        /// document, a track with a KeySymbol or document, or a book (with a chapter, or none) and
        /// a KeySymbol. Type 1 forbids book, chapter, document and track and needs a KeySymbol.
        /// Types 2 and 3 forbid book and chapter.
        /// </summary>
        internal const string LocationTable = @"
            CREATE TABLE IF NOT EXISTS Location (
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
                    OR Type NOT IN (2, 3))
            );";
        /// <summary>
        /// A tag name must be non-empty and unique only within its Type, so one name can exist once
        /// under each of the types 0, 1 and 2.
        /// </summary>
        internal const string TagTable = @"
            CREATE TABLE IF NOT EXISTS Tag(
                TagId          INTEGER NOT NULL PRIMARY KEY,
                Type           INTEGER NOT NULL,
                Name           TEXT NOT NULL,
                UNIQUE(Type, Name),
                CHECK(length(Name) > 0),
                CHECK(Type IN (0, 1, 2))
            );";
        /// <summary>
        /// The final CHECK requires exactly one of PlaylistItemId, NoteId and LocationId to be
        /// non-null, so each row attaches one tag to one target. The UNIQUE constraints let a
        /// target carry a given tag at most once and give each row of a tag its own Position.
        /// SQLite treats NULLs as distinct in UNIQUE, so the pairs whose target column is NULL
        /// never collide.
        /// </summary>
        internal const string TagMapTable = @"
            CREATE TABLE IF NOT EXISTS TagMap(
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
            );";
        /// <summary>
        /// BlockType 0 requires BlockIdentifier to be NULL, and BlockType 1 or 2 requires it to be
        /// set; any other BlockType fails the CHECK. Both timestamps default to the NowString
        /// format when an insert omits them.
        /// </summary>
        internal const string NoteTable = @"
            CREATE TABLE IF NOT EXISTS Note(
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
            );";
        /// <summary>
        /// Each publication location can hold one bookmark per Slot. LocationId and
        /// PublicationLocationId both point into Location and may name different rows. The
        /// BlockType and BlockIdentifier rule matches Note.
        /// </summary>
        internal const string BookmarkTable = @"
            CREATE TABLE IF NOT EXISTS Bookmark(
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
                CHECK((BlockType = 0 AND BlockIdentifier IS NULL) OR((BlockType BETWEEN 1 AND 2) AND BlockIdentifier IS NOT NULL))
            );";
        /// <summary>
        /// A mark belongs to exactly one Location, and its GUID text must be unique across the
        /// table. BlockRange rows refer back to it by UserMarkId.
        /// </summary>
        internal const string UserMarkTable = @"
            CREATE TABLE IF NOT EXISTS UserMark(
                UserMarkId    INTEGER NOT NULL PRIMARY KEY,
                ColorIndex    INTEGER NOT NULL,
                LocationId    INTEGER NOT NULL,
                StyleIndex    INTEGER NOT NULL,
                UserMarkGuid  TEXT NOT NULL UNIQUE,
                Version       INTEGER NOT NULL,
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            );";
        /// <summary>
        /// Holds one row with the database-wide modification time. CreateAsync seeds that row, the
        /// per-table triggers overwrite it, and the guard triggers reject later inserts and
        /// deletes.
        /// </summary>
        internal const string LastModifiedTable = @"CREATE TABLE IF NOT EXISTS LastModified(LastModified TEXT NOT NULL);";
        /// <summary>
        /// Unlike Note and Bookmark, BlockType here must be 1 or 2 and has no 0 case. StartToken
        /// and EndToken may both be NULL.
        /// </summary>
        internal const string BlockRangeTable = @"
            CREATE TABLE IF NOT EXISTS BlockRange(
                BlockRangeId  INTEGER NOT NULL PRIMARY KEY,
                BlockType     INTEGER NOT NULL,
                Identifier    INTEGER NOT NULL,
                StartToken    INTEGER,
                EndToken      INTEGER,
                UserMarkId    INTEGER NOT NULL,
                CHECK (BlockType BETWEEN 1 AND 2),
                FOREIGN KEY(UserMarkId) REFERENCES UserMark(UserMarkId)
            );";
        /// <summary>
        /// The composite primary key allows one Value per TextTag at a given location, so writing
        /// the same pair again violates the key rather than adding a row.
        /// </summary>
        internal const string InputFieldTable = @"
            CREATE TABLE IF NOT EXISTS InputField(
                LocationId  INTEGER NOT NULL,
                TextTag     TEXT NOT NULL,
                Value       TEXT NOT NULL,
                FOREIGN KEY (LocationId) REFERENCES Location (LocationId),
                CONSTRAINT LocationId_TextTag PRIMARY KEY (LocationId, TextTag)
            );";
        /// <summary>
        /// FilePath is UNIQUE, which lets PlaylistItem.ThumbnailFilePath use it as a foreign-key
        /// parent, since SQLite requires a unique parent key. All four text columns must be
        /// non-empty.
        /// </summary>
        internal const string IndependentMediaTable = @"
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
            );";
        /// <summary>
        /// Only the column and constraint list of PlaylistItem, without the CREATE TABLE wrapper,
        /// so it can be placed inside another statement. Its text matches the body of
        /// PlaylistItemTable.
        /// </summary>
        internal const string PlaylistItemTableSchema = @"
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
            CHECK(EndAction IN(0, 1, 2, 3))";
        /// <summary>
        /// Within one playlist item no two markers may share a StartTimeTicks value.
        /// </summary>
        internal const string PlaylistItemMarkerTable = @"
            CREATE TABLE IF NOT EXISTS PlaylistItemMarker(
                PlaylistItemMarkerId        INTEGER NOT NULL PRIMARY KEY,
                PlaylistItemId              INTEGER NOT NULL,
                Label                       TEXT NOT NULL,
                StartTimeTicks              INTEGER NOT NULL,
                DurationTicks               INTEGER NOT NULL,
                EndTransitionDurationTicks  INTEGER NOT NULL,
                UNIQUE(PlaylistItemId, StartTimeTicks),
                FOREIGN KEY(PlaylistItemId) REFERENCES PlaylistItem(PlaylistItemId)
            );";
        /// <summary>
        /// Lookup table for PlaylistItem.Accuracy. CreateAsync fills it with ids 1 and 2 only when
        /// it is empty.
        /// </summary>
        internal const string PlaylistItemAccuracyTable = @"
            CREATE TABLE IF NOT EXISTS PlaylistItemAccuracy(
                PlaylistItemAccuracyId  INTEGER NOT NULL PRIMARY KEY,
                Description             TEXT NOT NULL UNIQUE
            );";
        /// <summary>
        /// WITHOUT ROWID stores rows ordered by the composite key, which starts with
        /// PlaylistItemId. PlaylistItemLocationMapIndex covers lookups that start from LocationId
        /// instead.
        /// </summary>
        internal const string PlaylistItemLocationMapTable = @"
            CREATE TABLE IF NOT EXISTS PlaylistItemLocationMap(
                PlaylistItemId      INTEGER NOT NULL,
                LocationId          INTEGER NOT NULL,
                MajorMultimediaType INTEGER NOT NULL,
                BaseDurationTicks   INTEGER,
                PRIMARY KEY(PlaylistItemId, LocationId),
                FOREIGN KEY(PlaylistItemId) REFERENCES PlaylistItem(PlaylistItemId),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            ) WITHOUT ROWID;";
        /// <summary>
        /// Keyed like PlaylistItemLocationMap, with PlaylistItemIndependentMediaMapIndex covering
        /// lookups by IndependentMediaId. DurationTicks is required here, while BaseDurationTicks
        /// in the location map may be NULL.
        /// </summary>
        internal const string PlaylistItemIndependentMediaMapTable = @"
            CREATE TABLE IF NOT EXISTS PlaylistItemIndependentMediaMap(
                PlaylistItemId      INTEGER NOT NULL,
                IndependentMediaId  INTEGER NOT NULL,
                DurationTicks       INTEGER NOT NULL,
                PRIMARY KEY(PlaylistItemId, IndependentMediaId),
                FOREIGN KEY(PlaylistItemId) REFERENCES PlaylistItem(PlaylistItemId),
                FOREIGN KEY(IndependentMediaId) REFERENCES IndependentMedia(IndependentMediaId)
            ) WITHOUT ROWID;";
        /// <summary>
        /// All four columns form the key, so one marker can map to many paragraphs and to several
        /// positions within one paragraph.
        /// </summary>
        internal const string PlaylistItemMarkerParagraphMapTable = @"
            CREATE TABLE IF NOT EXISTS PlaylistItemMarkerParagraphMap(
                PlaylistItemMarkerId        INTEGER NOT NULL,
                MepsDocumentId              INTEGER NOT NULL,
                ParagraphIndex              INTEGER NOT NULL,
                MarkerIndexWithinParagraph  INTEGER NOT NULL,
                PRIMARY KEY(PlaylistItemMarkerId, MepsDocumentId, ParagraphIndex, MarkerIndexWithinParagraph),
                FOREIGN KEY(PlaylistItemMarkerId) REFERENCES PlaylistItemMarker(PlaylistItemMarkerId)
            ) WITHOUT ROWID;";
        /// <summary>
        /// Pairs each marker with verse ids. A marker may list many verses, but each verse only
        /// once.
        /// </summary>
        internal const string PlaylistItemMarkerBibleVerseMapTable = @"
            CREATE TABLE IF NOT EXISTS PlaylistItemMarkerBibleVerseMap(
                PlaylistItemMarkerId        INTEGER NOT NULL,
                VerseId                     INTEGER NOT NULL,
                PRIMARY KEY(PlaylistItemMarkerId, VerseId),
                FOREIGN KEY(PlaylistItemMarkerId) REFERENCES PlaylistItemMarker(PlaylistItemMarkerId)
            ) WITHOUT ROWID;";
        
        /// <summary>
        /// CreateAsync runs this before the triggers exist, because the BEFORE INSERT guard on
        /// LastModified would raise FAIL on this statement once installed.
        /// </summary>
        internal const string LastModifiedInsert = @"INSERT INTO LastModified VALUES (strftime('%Y-%m-%dT%H:%M:%SZ', 'now'));";
        /// <summary>
        /// Uses fixed ids 1 and 2 so that PlaylistItem.Accuracy values refer to known rows; running
        /// it a second time would break the primary key, which is why CreateAsync first checks the
        /// count.
        /// </summary>
        internal const string PlaylistItemAccuracyInsert = @"INSERT INTO PlaylistItemAccuracy VALUES (1, 'Accurate'), (2, 'NeedsUserVerification');";
        
        /// <summary>
        /// Every item needs a non-empty Label, an EndAction from 0 to 3 and an Accuracy present in
        /// PlaylistItemAccuracy. ThumbnailFilePath, when set, must match an
        /// IndependentMedia.FilePath while foreign keys are enforced.
        /// </summary>
        internal static readonly string PlaylistItemTable = @"CREATE TABLE IF NOT EXISTS PlaylistItem(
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
            CHECK(EndAction IN(0, 1, 2, 3)));";
        
        /// <summary>
        /// The index statements that follow use IF NOT EXISTS like the tables, so they can run
        /// again on a database that already has them. Each needs its table to exist already.
        /// </summary>
        internal const string BlockRangeTableIndex = @"CREATE INDEX IF NOT EXISTS IX_BlockRange_UserMarkId ON BlockRange(UserMarkId);";
        internal const string LocationBibleLocationsIndex = @"CREATE INDEX IF NOT EXISTS IX_Location_KeySymbol_MepsLanguage_BookNumber_ChapterNumber ON 
                Location(KeySymbol, MepsLanguage, BookNumber, ChapterNumber);";
        internal const string LocationPubLocationsIndex = @"CREATE INDEX IF NOT EXISTS IX_Location_MepsLanguage_DocumentId ON Location(MepsLanguage, DocumentId);";
        internal const string NoteLastModifiedLocationIdIndex = @"CREATE INDEX IF NOT EXISTS IX_Note_LastModified_LocationId ON Note(LastModified, LocationId);";
        internal const string NoteLocationIdBlockIdentifierIndex = @"CREATE INDEX IF NOT EXISTS IX_Note_LocationId_BlockIdentifier ON Note(LocationId, BlockIdentifier);";
        internal const string TagMapTagIdIndex = @"CREATE INDEX IF NOT EXISTS IX_TagMap_TagId ON TagMap(TagId);";
        /// <summary>
        /// These three lead with the target column, unlike the TagMap UNIQUE constraints, which
        /// lead with TagId. Lookups of the tags on one playlist item, location or note can
        /// therefore use them, ordered by TagId and then Position.
        /// </summary>
        internal const string TagMapPlaylistItemIdTagIdPositionIndex = @"CREATE INDEX IF NOT EXISTS IX_TagMap_PlaylistItemId_TagId_Position ON TagMap(PlaylistItemId, TagId, Position);";
        internal const string TagMapLocationIdTagIdPositionIndex = @"CREATE INDEX IF NOT EXISTS IX_TagMap_LocationId_TagId_Position ON TagMap(LocationId, TagId, Position);";
        internal const string TagMapNoteIdTagIdPositionIndex = @"CREATE INDEX IF NOT EXISTS IX_TagMap_NoteId_TagId_Position ON TagMap(NoteId, TagId, Position);";
        internal const string TagNameIndex = @"CREATE INDEX IF NOT EXISTS IX_Tag_Name_Type_TagId ON Tag(Name, Type, TagId);";
        internal const string UserMarkTableIndex = @"CREATE INDEX IF NOT EXISTS IX_UserMark_LocationId ON UserMark(LocationId);";
        internal const string PlaylistItemIndex = @"CREATE INDEX IF NOT EXISTS IX_PlaylistItem_ThumbnailFilePath ON PlaylistItem(ThumbnailFilePath);";
        internal const string PlaylistItemIndependentMediaMapIndex = @"CREATE INDEX IF NOT EXISTS IX_PlaylistItemIndependentMediaMap_IndependentMediaId ON PlaylistItemIndependentMediaMap(IndependentMediaId);";
        internal const string PlaylistItemLocationMapIndex = @"CREATE INDEX IF NOT EXISTS IX_PlaylistItemLocationMap_LocationId ON PlaylistItemLocationMap(LocationId);";
        
        /// <summary>
        /// Builds 29 statements: for each of the nine tables, in list order, one AFTER INSERT, one
        /// UPDATE and one DELETE trigger, flattened by SelectMany, followed by two guards on
        /// LastModified. Each trigger's UPDATE has no WHERE, so it rewrites every LastModified row,
        /// which stays one row because the guards block inserts and deletes. Location and the
        /// playlist map and marker tables have no trigger here, so changes to them leave
        /// LastModified as it is.
        /// </summary>
        internal static readonly string[] ScriptsCreatingTriggers =
            new []{
            "Tag",
            "TagMap",
            "Note",
            "Bookmark",
            "UserMark",
            "BlockRange",
            "InputField",
            "IndependentMedia",
            "PlaylistItem"
            }.Select(tableName => new[]{
            $@"CREATE TRIGGER IF NOT EXISTS TR_Update_LastModified_Insert_{tableName}
                        INSERT ON {tableName} 
                        BEGIN 
                            UPDATE LastModified SET LastModified = strftime('%Y-%m-%dT%H:%M:%SZ', 'now'); 
                        END;",
            $@"CREATE TRIGGER IF NOT EXISTS TR_Update_LastModified_Update_{tableName} 
                        UPDATE ON {tableName} 
                        BEGIN 
                            UPDATE LastModified SET LastModified = strftime('%Y-%m-%dT%H:%M:%SZ', 'now'); 
                        END;",
            $@"CREATE TRIGGER IF NOT EXISTS TR_Update_LastModified_Delete_{tableName} 
                        DELETE ON {tableName} 
                        BEGIN 
                            UPDATE LastModified SET LastModified = strftime('%Y-%m-%dT%H:%M:%SZ', 'now'); 
                        END;"
        }).SelectMany(stmt => stmt)
        .Concat(new []
        {
           @"CREATE TRIGGER IF NOT EXISTS TR_Raise_Error_Before_Insert_LastModified 
                        BEFORE INSERT ON LastModified 
                        BEGIN
                            SELECT RAISE (FAIL, 'INSERT INTO LastModified not allowed');
                        END;",
           @"CREATE TRIGGER IF NOT EXISTS TR_Raise_Error_Before_Delete_LastModified 
                        BEFORE DELETE ON LastModified 
                        BEGIN
                            SELECT RAISE (FAIL, 'DELETE FROM LastModified not allowed');
                        END;"
        })
            .ToArray();
        
        /// <summary>
        /// Tables come before indexes because CREATE INDEX fails on a missing table. Foreign-key
        /// targets need no such order, since SQLite resolves them only when rows change, so TagMap
        /// can be created before PlaylistItem and Note.
        /// </summary>
        static readonly string[] ScriptsCreatingTablesAndIndexes = new[]{
            LocationTable,
            TagTable,
            TagMapTable,
            NoteTable,
            BookmarkTable,
            UserMarkTable,
            BlockRangeTable,
            InputFieldTable,
            LastModifiedTable,
            IndependentMediaTable,
            PlaylistItemTable,
            PlaylistItemAccuracyTable,
            PlaylistItemIndependentMediaMapTable,
            PlaylistItemLocationMapTable,
            PlaylistItemMarkerTable,
            PlaylistItemMarkerParagraphMapTable,
            PlaylistItemMarkerBibleVerseMapTable,
            BlockRangeTableIndex,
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
            PlaylistItemIndependentMediaMapIndex,
            PlaylistItemLocationMapIndex,
            PlaylistItemIndex
        };
        
        /// <summary>
        /// Used only by BackfillThumbnailImageHashesAsync during UpgradeAsync; CreateAsync does not
        /// touch it.
        /// </summary>
        private readonly IPlaylistThumbnailHashComputer _thumbnailHashComputer;
        
        /// <exception cref="ArgumentNullException">
        /// thumbnailHashComputer
        /// </exception>
        internal UserdataSchemaManagement(IPlaylistThumbnailHashComputer thumbnailHashComputer)
        {
            // Rejects null at construction, so the upgrade step from version 8 never meets a
            // missing computer.
            _thumbnailHashComputer = thumbnailHashComputer ?? throw new ArgumentNullException(nameof(thumbnailHashComputer));
        }
        
        public int LatestVersion
        {
            // Upgrades stop at this value. The migration switch has a case for each version below
            // it, from Version1 to Version10.
            get { return UserdataSchemaVersion.Version11; }
        }

        /// <summary>
        /// Runs on a thread-pool thread and returns that task. Thanks to IF NOT EXISTS and the
        /// row-count checks, running it against a database that already has the schema adds nothing
        /// and fails on nothing.
        /// </summary>
        public Task CreateAsync(SQLite.SQLiteConnection connection)
        {
            return Task.Run(() => {
            
                // One transaction covers all DDL, seed rows and triggers, so a failure at any
                // statement leaves none of them applied.
                connection.BeginTransaction();
                
                try {
                    foreach (var command in ScriptsCreatingTablesAndIndexes) {
                        connection.Execute(command);
                    }
                    
                    // Seeds the timestamp row only when the table is empty; otherwise a second run
                    // would add a second row that every trigger then keeps rewriting.
                    if (connection.ExecuteScalar<int>("SELECT Count(LastModified) FROM LastModified;") == 0) {
                        connection.Execute(LastModifiedInsert);
                    }
    
                    // Skipping the insert when rows exist avoids a primary-key failure on ids 1
                    // and 2, which would roll back the whole creation.
                    if (connection.ExecuteScalar<int>("SELECT Count(PlaylistItemAccuracyId) FROM PlaylistItemAccuracy;") == 0) {
                        connection.Execute(PlaylistItemAccuracyInsert);
                    }
                    
                    // Triggers are installed last so that neither the seed inserts nor the table
                    // creation fire them, and so the LastModified insert guard is not yet in place
                    // when the seed row is written.
                    foreach (var stmt in ScriptsCreatingTriggers) {
                        connection.Execute(stmt);
                    }
                
                    connection.Commit();
                }
                catch {
                    // Undoes every statement run so far in this call, then rethrows the original
                    // exception to the awaiting caller.
                    connection.Rollback();
                    throw;
                }
            });
        }
        
        /// <summary>
        /// fromVersion must have a migration case; any other value reaches the default and throws
        /// NotSupportedException, which rolls back. The do-while runs at least one step.
        /// </summary>
        public async Task UpgradeAsync(SQLite.SQLiteConnection connection, int fromVersion)
        {
            connection.Execute("PRAGMA foreign_keys = OFF;");
            
            // All version steps share this one transaction, so a failure in a later step also
            // undoes the earlier ones.
            connection.BeginTransaction();
            
            try {
                do {
                    string[] scripts;
                    
                    // Picks the script array that turns the schema at fromVersion into the next
                    // version.
                    switch (fromVersion) {
                        case UserdataSchemaVersion.Version1:
                            scripts = UserdataSchemaMigration_v1_to_v2.Scripts;
                            break;
                        case UserdataSchemaVersion.Version2:
                            scripts = UserdataSchemaMigration_v2_to_v3.Scripts;
                            break;
                        case UserdataSchemaVersion.Version3:
                            scripts = UserdataSchemaMigration_v3_to_v4.Scripts;
                            break;
                        
                        case UserdataSchemaVersion.Version4:
                            scripts = UserdataSchemaMigration_v4_to_v5.Scripts;
                            break;
                        
                        case UserdataSchemaVersion.Version5:
                            scripts = UserdataSchemaMigration_v5_to_v6.Scripts;
                            break;
                            
                        case UserdataSchemaVersion.Version6:
                            scripts = UserdataSchemaMigration_v6_to_v7.Scripts;
                            break;
                            
                        case UserdataSchemaVersion.Version7:
                            scripts = UserdataSchemaMigration_v7_to_v8.Scripts;
                            break;
                            
                        case UserdataSchemaVersion.Version8:
                            scripts = UserdataSchemaMigration_v8_to_v9.Scripts;
                            break;
                            
                        case UserdataSchemaVersion.Version9:
                            scripts = UserdataSchemaMigration_v9_to_v10.Scripts;
                            break;
                            
                        case UserdataSchemaVersion.Version10:
                            scripts = UserdataSchemaMigration_v10_to_v11.Scripts;
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                    
                    // Statements run in array order, so each migration array must be written to be
                    // valid in that order.
                    foreach (var stmt in scripts) {
                        connection.Execute(stmt);
                    }
                    
                    // The backfill runs after that step's scripts and inside the same transaction,
                    // so an exception from hashing or updating rolls back the upgrade as well.
                    if (fromVersion == UserdataSchemaVersion.Version8) {
                        await BackfillThumbnailImageHashesAsync(connection, _thumbnailHashComputer).ConfigureAwait(false);
                    }
                    // Each pass advances exactly one version, so the switch cases must stay
                    // consecutive. For example, from 7 the loop applies v7-to-v8 and then v8-to-v9
                    // (with the backfill), then v9-to-v10 and v10-to-v11, and stops when the value
                    // reaches LatestVersion.
                    ++fromVersion;
                } while (fromVersion < LatestVersion);
            }
            catch {
                // After Rollback no transaction is open, so the finally block below does not
                // commit.
                connection.Rollback();
                throw;
            }
            finally {
                // Reached with an open transaction only on the success path, because the catch has
                // already rolled back. Commit therefore makes every applied step permanent at
                // once.
                if (connection.IsInTransaction) {
                    connection.Commit();
                }
                
                // Runs on both success and failure, after the transaction has ended, so
                // foreign-key enforcement is switched back on for later use of the connection.
                connection.Execute("PRAGMA foreign_keys = ON;");
            }
        }
        
        /// <summary>
        /// Writes a freshly computed hash into IndependentMedia.Hash for each file path the
        /// computer returns. Rows whose FilePath is not in the result keep their current Hash.
        /// </summary>
        internal static async Task BackfillThumbnailImageHashesAsync(
            SQLite.SQLiteConnection connection,
            IPlaylistThumbnailHashComputer thumbnailHashComputer)
        {
            // Collects all pairs first and then runs the updates. An empty result leaves the table
            // unchanged.
            var hashUpdates = await thumbnailHashComputer.ComputeHashesForThumbnailImagesAsync().ConfigureAwait(false);
            
            foreach (var (filepath, hash) in hashUpdates) {
                // Parameters are bound in order: hash to the first ?, filepath to the second. A
                // path matching no row updates nothing without error, and if a path repeats, the
                // last pair's hash remains.
                connection.Execute("UPDATE IndependentMedia SET Hash = ? WHERE FilePath = ?;", hash, filepath);
            }
        }
    }
}
