/*
 * Lists the statements for schema version 4 to 5. Location is rebuilt with IssueTagNumber NOT NULL
 * DEFAULT 0 and without its former Location_UserKey unique constraint. Bookmark rows that use -1
 * for no block get NULL instead, and an old Note index is dropped if present.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    internal static class UserdataSchemaMigration_v4_to_v5
    {
        /// <summary>
        /// The first UPDATE must run before the copy. SQLite applies a column DEFAULT only when the
        /// column is omitted, so copying an explicit NULL into the new NOT NULL column would abort
        /// the insert. For example, a row with IssueTagNumber NULL is first set to 0 and then
        /// copied as 0.
        /// </summary>
        public static string[] Scripts => new[]
        {
            @"PRAGMA legacy_alter_table = ON;",
            // IssueTagNumber becomes NOT NULL with a default value of 0
            @"UPDATE Location SET IssueTagNumber = 0 WHERE IssueTagNumber IS NULL;",
            @"ALTER TABLE Location RENAME TO OldLocation;",
            @"
            CREATE TABLE IF NOT EXISTS Location (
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
                CHECK (
                    (Type = 0 AND (DocumentId IS NOT NULL AND DocumentId != 0) AND BookNumber IS NULL AND ChapterNumber IS NULL AND Track IS NULL) OR
                    (Type = 0 AND DocumentId IS NULL AND (BookNumber IS NOT NULL AND BookNumber != 0) AND (ChapterNumber IS NOT NULL AND ChapterNumber != 0) AND Track IS NULL) OR
                    (Type = 1 AND BookNumber IS NULL AND ChapterNumber IS NULL AND DocumentId IS NULL AND Track IS NULL) OR
                    (Type IN (2, 3) AND BookNumber IS NULL AND ChapterNumber IS NULL)
                )
            );",
            @"
            INSERT INTO Location (LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, MepsLanguage, Type, Title)
                SELECT LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, MepsLanguage, Type, Title FROM OldLocation;",
            @"DROP TABLE OldLocation;",
            // Bookmark BlockIdentifier uses NULL instead of -1
            @"UPDATE Bookmark SET BlockIdentifier = NULL WHERE BlockIdentifier = -1;",
            @"DROP INDEX IF EXISTS IX_Note_UserMarkId_LocationId_LastModified;",
            @"PRAGMA legacy_alter_table = OFF;"
        };
    }
}
