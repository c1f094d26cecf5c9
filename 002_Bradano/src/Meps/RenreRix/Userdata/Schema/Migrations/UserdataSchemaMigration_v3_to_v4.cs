/*
 * Lists the statements for schema version 3 to 4. Tag is rebuilt with the same columns and
 * constraints it got in the version 3 step, and its rows are copied back. Note is rebuilt so that
 * Title accepts NULL, with every column copied unchanged.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    internal static class UserdataSchemaMigration_v3_to_v4
    {
        /// <summary>
        /// legacy_alter_table is on across both renames, so foreign keys elsewhere keep naming Tag
        /// and Note rather than OldTag and OldNote. Because Note's new definition only loosens a
        /// constraint, every existing note row satisfies it.
        /// </summary>
        public static string[] Scripts => new[]
        {
            @"PRAGMA legacy_alter_table = ON;",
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
            @"ALTER TABLE Note RENAME TO OldNote;",
            // Make Title in Note nullable
            @"
            CREATE TABLE IF NOT EXISTS Note( 
                NoteId          INTEGER NOT NULL PRIMARY KEY,
                Guid            TEXT NOT NULL UNIQUE,
                UserMarkId      INTEGER,
                LocationId      INTEGER,
                Title           TEXT,
                Content         TEXT,
                LastModified    TEXT NOT NULL DEFAULT(strftime('%Y-%m-%dT%H:%M:%SZ', 'now')),
                BlockType       INTEGER NOT NULL DEFAULT 0,
                BlockIdentifier INTEGER,
                CHECK ((BlockType = 0 AND BlockIdentifier IS NULL) OR (BlockType != 0 AND BlockIdentifier IS NOT NULL)) );",
            @"INSERT INTO Note (NoteId, Guid, UserMarkId, LocationId, Title, Content, LastModified, BlockType, BlockIdentifier)
                SELECT NoteId, Guid, UserMarkId, LocationId, Title, Content, LastModified, BlockType, BlockIdentifier FROM OldNote;",
            @"DROP TABLE OldNote;",
            @"PRAGMA legacy_alter_table = OFF;"
        };
    }
}
