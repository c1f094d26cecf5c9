/*
 * Contract for a database that hands out read connections and can be closed.
 */
using System.Threading.Tasks;
using SQLite;

namespace Bradano.Meps.XPlat.Sqlite
{
    public interface IReadableSqliteDb
    {
        SQLiteConnection OpenRead();
        Task CloseAsync();
    }
}
