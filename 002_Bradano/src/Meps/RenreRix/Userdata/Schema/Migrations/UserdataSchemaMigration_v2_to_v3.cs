/*
 * Lists the statements that move the user-data schema from version 2 to 3. Tables whose shape
 * changes are renamed aside, recreated and refilled with converted values before the old copy is
 * dropped. LocationTagMap and TextBlockRange are replaced by the more general TagMap and
 * BlockRange. It also creates the Note, Bookmark and single-row LastModified tables, bracketing
 * the work with legacy_alter_table so that renames do not retarget other tables' foreign keys.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    /// <summary>
    /// Copying shifts two value ranges. A UserMark ColorIndex of 0 is stored as 1, and a
    /// TextBlockType of 0 or 1 becomes BlockType 1 or 2; any other old TextBlockType fails the new
    /// BETWEEN 1 AND 2 check. Copies also fail on a UserMark whose LocationId is 0 or below, or on
    /// a Tag with an empty Name. Each LocationTagMap row keeps its id and becomes a TagMap row with
    /// Type 0 and TypeId set to its LocationId.
    /// </summary>
    internal static class UserdataSchemaMigration_v2_to_v3
    {
        /// <summary>
        /// Note and Bookmark are only created, not filled, and IF NOT EXISTS leaves any existing
        /// table of that name as it is. A Note with BlockType 0 must have no BlockIdentifier, and
        /// any other BlockType needs one. Bookmark allows one row per (PublicationLocationId,
        /// Slot). LastModified gets its one row at migration time, as UTC text shaped like
        /// YYYY-MM-DDTHH:MM:SSZ.
        /// </summary>
        public static string[] Scripts => new[]
        {
            @"PRAGMA legacy_alter_table = ON;",
            // Add a Title field to Location
            @"ALTER TABLE Location ADD Title TEXT;",
            @"ALTER TABLE UserMark RENAME TO OldUserMark;",
            // From this version, ColorIndex is incremented by one
            @"
            CREATE TABLE IF NOT EXISTS UserMark (
                UserMarkId          INTEGER NOT NULL PRIMARY KEY,
                ColorIndex          INTEGER NOT NULL,
                LocationId          INTEGER NOT NULL,
                StyleIndex          INTEGER NOT NULL,
                UserMarkGuid        TEXT NOT NULL UNIQUE,
                Version             INTEGER NOT NULL,
                CHECK (LocationId > 0),
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
            );",
            @"
            INSERT INTO UserMark (UserMarkId, ColorIndex, LocationId, StyleIndex, UserMarkGuid, Version)
                SELECT UserMarkId, ColorIndex + 1, LocationId, StyleIndex, UserMarkGuid, Version FROM OldUserMark;",
            @"DROP TABLE OldUserMark;",
            // Name must have length > 0
            @"ALTER TABLE Tag RENAME TO OldTag;",
            @"
            CREATE TABLE IF NOT EXISTS Tag(
                TagId  INTEGER NOT NULL PRIMARY KEY,
                Type   INTEGER NOT NULL,
                Name   TEXT NOT NULL,
                UNIQUE (Type, Name), 
                CHECK (length(Name) > 0))",
            @"INSERT INTO Tag(TagId, Type, Name) SELECT TagId, Type, Name FROM OldTag;",
            @"DROP TABLE OldTag;",
            // Add a Tag Map table that maps tags by type
            // Type: 0=Location, 1=Note, 2=PlaylistItem
            @"
            CREATE TABLE IF NOT EXISTS TagMap (
                TagMapId  INTEGER NOT NULL PRIMARY KEY,
                Type      INTEGER NOT NULL,
                TypeId    INTEGER NOT NULL,
                TagId     INTEGER NOT NULL,
                Position  INTEGER NOT NULL,
                FOREIGN KEY(TagId) REFERENCES Tag(TagId)
                CONSTRAINT Type_TypeId_TagId_Position UNIQUE (Type, TypeId, TagId, Position));",
            @"
            INSERT INTO TagMap (TagMapId, Type, TypeId, TagId, Position)
                SELECT LocationTagMapId, 0, LocationId, TagId, Position FROM LocationTagMap;",
            @"DROP TABLE LocationTagMap;",
            // Add BlockRange, which links a UserMark to a token range within a block
            @"
            CREATE TABLE IF NOT EXISTS BlockRange (
                BlockRangeId    INTEGER NOT NULL PRIMARY KEY,
                BlockType       INTEGER NOT NULL,
                Identifier      INTEGER NOT NULL,
                StartToken      INTEGER,
                EndToken        INTEGER,
                UserMarkId      INTEGER NOT NULL,
                CHECK (BlockType BETWEEN 1 AND 2),
                FOREIGN KEY(UserMarkId) REFERENCES UserMark(UserMarkId)
            );",
            // Previous TextBlockType values are shifted up by one
            @"
            INSERT INTO BlockRange (BlockRangeId, BlockType, Identifier, StartToken, EndToken, UserMarkId)
                SELECT TextBlockRangeId, TextBlockType + 1, Identifier, StartToken, EndToken, UserMarkId FROM TextBlockRange;",
            @"DROP TABLE TextBlockRange;",
            // A 'LastModified' field stores a UTC datetime in 'YYYY-MM-DDTHH:MM:SSZ' format
            @"
            CREATE TABLE IF NOT EXISTS Note( 
                NoteId          INTEGER NOT NULL PRIMARY KEY,
                Guid            TEXT NOT NULL UNIQUE,
                UserMarkId      INTEGER,
                LocationId      INTEGER,
                Title           TEXT NOT NULL,
                Content         TEXT,
                LastModified    TEXT NOT NULL DEFAULT(strftime('%Y-%m-%dT%H:%M:%SZ', 'now')),
                BlockType       INTEGER NOT NULL DEFAULT 0,
                BlockIdentifier INTEGER,
                CHECK ((BlockType = 0 AND BlockIdentifier IS NULL) OR (BlockType != 0 AND BlockIdentifier IS NOT NULL)));",
            // Add the Bookmark table
            @"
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
                CONSTRAINT PublicationLocationId_Slot UNIQUE (PublicationLocationId, Slot));",
            // Add a LastModified table holding the modification time of the database
            @"CREATE TABLE IF NOT EXISTS LastModified(LastModified TEXT NOT NULL DEFAULT(strftime('%Y-%m-%dT%H:%M:%SZ', 'now')));",
            @"INSERT INTO LastModified(LastModified) VALUES (strftime('%Y-%m-%dT%H:%M:%SZ', 'now'));",
            @"PRAGMA legacy_alter_table = OFF;"
        };
    }
}
