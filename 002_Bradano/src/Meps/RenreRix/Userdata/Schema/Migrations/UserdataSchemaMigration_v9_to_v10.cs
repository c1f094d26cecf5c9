/*
 * Builds the statements that move the userdata schema from version 9 to 10 by rebuilding
 * PlaylistItem with the same columns, foreign keys and checks through a create, copy, drop and
 * rename sequence.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    internal static class UserdataSchemaMigration_v9_to_v10
    {
        public static string[] Scripts
        {
            get
            {
                // INSERT with SELECT * copies by column position, so the new column order has to
                // match the existing PlaylistItem, as it does with the v9 definition. A row that
                // breaks a check or NOT NULL rule makes the insert fail.
                return new[]
                {
                    @"CREATE TABLE PlaylistItem_v10(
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
                    "INSERT INTO PlaylistItem_v10 SELECT * FROM PlaylistItem;",
                    "DROP TABLE PlaylistItem;",
                    "ALTER TABLE PlaylistItem_v10 RENAME TO PlaylistItem;"
                };
            }
        }
    }
}
