/*
 * Rebuilds UserMark with the same columns, constraints and data it already had, then indexes
 * UserMark by LocationId.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    internal static class UserdataSchemaMigration_v6_to_v7
    {
        /// <summary>
        /// Dropping the old UserMark also drops any index on it, so the LocationId index is created
        /// last, against the renamed table.
        /// </summary>
        public static string[] Scripts => new[]
        {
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
            @"CREATE INDEX IF NOT EXISTS IX_UserMark_LocationId ON UserMark(LocationId);"
        };
    }
}
