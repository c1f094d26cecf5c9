/*
 * Lists the statements for schema version 7 to 8. It adds InputField, which stores one text Value
 * per (LocationId, TextTag) pair, and rebuilds Location so that KeySymbol may be NULL. It then
 * recreates Location's two indexes and replaces the KeySymbols 'ijwm' and the empty string with
 * NULL.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    internal static class UserdataSchemaMigration_v7_to_v8
    {
        /// <summary>
        /// Dropping the old Location also drops its indexes, which is why both are created again
        /// after the rename, without IF NOT EXISTS. The KeySymbol UPDATE comes last because the old
        /// table's KeySymbol was NOT NULL. Setting KeySymbols to NULL cannot cause UNIQUE
        /// collisions, because SQLite treats NULLs as distinct. The new CHECK is a chain of ORs, so
        /// its first branch passes any Type 0 or 1 row that has a KeySymbol, whatever its other
        /// columns hold.
        /// </summary>
        public static string[] Scripts => new[]
        {
            // Update Location schema so that NULL is now a valid KeySymbol, and add the InputField table
            @"
            CREATE TABLE IF NOT EXISTS InputField (
                LocationId  INTEGER NOT NULL,
                TextTag     TEXT NOT NULL,
                Value       TEXT NOT NULL,
                FOREIGN KEY (LocationId) REFERENCES Location (LocationId),
                CONSTRAINT LocationId_TextTag PRIMARY KEY (LocationId, TextTag)
            );",
            @"
            CREATE TABLE IF NOT EXISTS Location_X (
                LocationId             INTEGER NOT NULL PRIMARY KEY,
                BookNumber             INTEGER,
                ChapterNumber          INTEGER,
                DocumentId             INTEGER,
                Track                  INTEGER,
                IssueTagNumber         INTEGER NOT NULL DEFAULT 0,
                KeySymbol              TEXT,
                MepsLanguage           INTEGER NOT NULL,
                Type                   INTEGER NOT NULL,
                Title                  TEXT,
                UNIQUE(BookNumber, ChapterNumber, KeySymbol, MepsLanguage, Type),
                UNIQUE(KeySymbol, IssueTagNumber, MepsLanguage, DocumentId, Track, Type),
                CHECK (
                    (Type IN (0, 1) AND KeySymbol IS NOT NULL) OR
                    (Type = 0 AND (DocumentId IS NOT NULL AND DocumentId != 0) AND BookNumber IS NULL AND ChapterNumber IS NULL AND Track IS NULL) OR
                    (Type = 0 AND DocumentId IS NULL AND (BookNumber IS NOT NULL AND BookNumber != 0) AND (ChapterNumber IS NOT NULL AND ChapterNumber != 0) AND Track IS NULL) OR
                    (Type = 1 AND BookNumber IS NULL AND ChapterNumber IS NULL AND DocumentId IS NULL AND Track IS NULL) OR
                    (Type IN (2, 3) AND BookNumber IS NULL AND ChapterNumber IS NULL)
                )
            );",
            @"
            INSERT INTO Location_X (LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, MepsLanguage, Type, Title)
                SELECT LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, MepsLanguage, Type, Title FROM Location;",
            @"DROP TABLE Location;",
            @"ALTER TABLE Location_X RENAME TO Location;",
            @"
            CREATE INDEX IX_Location_KeySymbol_MepsLanguage_BookNumber_ChapterNumber ON Location(
                KeySymbol, 
                MepsLanguage, 
                BookNumber, 
                ChapterNumber);",
            @"CREATE INDEX IX_Location_MepsLanguage_DocumentId ON Location(MepsLanguage, DocumentId);",

            // Replace the 'ijwm' and empty KeySymbols with NULL
            @"UPDATE Location SET KeySymbol = NULL WHERE KeySymbol = 'ijwm' OR KeySymbol = '';"
        };
    }
}
