/*
 * Holds the ordered SQL statements that take the user-data database from schema version 1 to 2.
 * Location is rebuilt with a Type and a Track so it can describe media as well as document and
 * book-and-chapter locations, and every existing row is copied as Type 0. A Tag table seeded with
 * a 'Favorite' tag and a LocationTagMap join table are added. Each statement relies on the ones
 * before it; for example, the copy reads OldLocation, which exists only after the rename.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    internal static class UserdataSchemaMigration_v1_to_v2
    {
        /// <summary>
        /// A new array is built on every read. legacy_alter_table stays on during the rename, so
        /// other tables' foreign keys that name Location are not rewritten to OldLocation and keep
        /// pointing at the rebuilt table. Copied rows get Track NULL and Type 0, so each must meet
        /// a Type 0 branch of the CHECK or the insert fails: either a non-zero DocumentId with no
        /// book or chapter, or a non-zero BookNumber and ChapterNumber with no DocumentId.
        /// </summary>
        public static string[] Scripts => new[]
        {
            @"PRAGMA legacy_alter_table = ON;",
            @"ALTER TABLE Location RENAME TO OldLocation",
            // Recreate Location with a new Type field and a Track column so that it can also store media locations
            @"
            CREATE TABLE IF NOT EXISTS Location (
                LocationId             INTEGER NOT NULL PRIMARY KEY,
                BookNumber             INTEGER,   
                ChapterNumber          INTEGER,   
                DocumentId             INTEGER,   
                Track                  INTEGER,  
                IssueTagNumber         INTEGER,  
                KeySymbol              TEXT NOT NULL,
                MepsLanguage           INTEGER NOT NULL,
                Type                   INTEGER NOT NULL,
                CONSTRAINT Location_UserKey UNIQUE (
                    BookNumber,
                    ChapterNumber,
                    DocumentId,
                    IssueTagNumber,
                    KeySymbol,
                    MepsLanguage,
                    Track,
                    Type
                ),
                CHECK (
                    (Type = 0 AND (DocumentId IS NOT NULL AND DocumentId != 0) AND BookNumber IS NULL AND ChapterNumber IS NULL AND Track IS NULL) OR
                    (Type = 0 AND DocumentId IS NULL AND (BookNumber IS NOT NULL AND BookNumber != 0) AND (ChapterNumber IS NOT NULL AND ChapterNumber != 0) AND Track IS NULL) OR 
                    (Type = 1 AND BookNumber IS NULL AND ChapterNumber IS NULL AND DocumentId IS NULL AND Track IS NULL) OR 
                    (Type IN (2, 3) AND BookNumber IS NULL AND ChapterNumber IS NULL)
                )
            );",
            @"
            INSERT INTO Location (LocationId, BookNumber, ChapterNumber, DocumentId, IssueTagNumber, KeySymbol, MepsLanguage, Type)
                SELECT LocationId, BookNumber, ChapterNumber, DocumentId, IssueTagNumber, KeySymbol, MepsLanguage, 0 FROM OldLocation;",
            @"DROP TABLE OldLocation;",
            @"
            CREATE TABLE IF NOT EXISTS Tag(
                TagId  INTEGER NOT NULL PRIMARY KEY, 
                Type   INTEGER NOT NULL,
                Name   TEXT NOT NULL,
                UNIQUE (Type, Name));",
            // This table allows the user to tag a location (for example with the 'Favorite' tag)
            @"
            CREATE TABLE IF NOT EXISTS LocationTagMap (
                LocationTagMapId    INTEGER NOT NULL PRIMARY KEY,
                LocationId          INTEGER NOT NULL,
                TagId               INTEGER NOT NULL,
                Position            INTEGER NOT NULL,
                FOREIGN KEY(LocationId) REFERENCES Location(LocationId)
                FOREIGN KEY(TagId) REFERENCES Tag(TagId)
                CONSTRAINT LocationId_TagId UNIQUE (LocationId, TagId)
            );",
            @"INSERT INTO Tag (Type, Name) VALUES (0, 'Favorite');",
            @"PRAGMA legacy_alter_table = OFF;"
        };
    }
}
