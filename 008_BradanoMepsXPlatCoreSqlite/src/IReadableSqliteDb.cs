/*
 * A database handle that hands out read-only SQLite connections and can be closed asynchronously.
 */
using SQLite;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    public interface IReadableSqliteDb : IAsyncCloseable
    {
        SQLiteConnection OpenRead();
    }
}
