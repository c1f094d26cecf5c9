/*
 * Connection helpers that read user_version and run integrity checks; Vacuum defers to SqliteDb,
 * which accepts only its shared writer.
 */
using SQLite;

namespace Bradano.Meps.XPlat.Sqlite
{
    #nullable enable
    public static class SqliteConnectionEx
    {
        public static int GetUserVersion(this SQLiteConnection conn)
        {
            return conn.ExecuteScalar<int>("PRAGMA user_version;");
        }

        public static void Vacuum(this SQLiteConnection rw)
        {
            SqliteDb.Vacuum(rw);
        }

        public static bool GetPassesIntegrityCheck(this SQLiteConnection conn)
        {
            var check = conn.ExecuteScalar<string>("PRAGMA integrity_check;");
            // ExecuteScalar returns only the first row, which is exactly "ok" when the check finds
            // no problems.
            return check == "ok";
        }
    }
}
