/*
 * Sets up the bundled SQLitePCL native provider before any SQLite call is made.
 */
using SQLitePCL;

namespace Bradano.Meps.XPlat.Sqlite
{
    internal class Platform
    {
        public static void Init()
        {
            Batteries.Init();
        }
    }
}
