using SQLite;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    public static class SqliteConnectionEx
    {
        public static int GetUserVersion(this SQLiteConnection conn)
        {
            // A fresh database reports 0, which the schema manager treats as "needs create".
            return conn.ExecuteScalar<int>("PRAGMA user_version;");
        }

        public static void Vacuum(this SQLiteConnection rw)
        {
            SqliteDb.Vacuum(rw);
        }

        public static bool GetPassesIntegrityCheck(this SQLiteConnection conn)
        {
            string actualStatus = conn.ExecuteScalar<string>("PRAGMA integrity_check;");
            // Any result other than the single "ok" row, including a list of problems, counts as a
            // failure.
            return actualStatus == "ok";
        }
    }
}
