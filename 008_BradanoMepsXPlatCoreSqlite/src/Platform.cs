/*
 * Sets up the SQLitePCL native SQLite provider through its bundled initializer.
 */
using SQLitePCL;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    internal class Platform
    {
        public static void Init()
        {
            Batteries_V2.Init();
        }
    }
}
