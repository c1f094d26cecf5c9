/*
 * Extends the readable database with an awaited, exclusive read-write connection.
 */
using System.Threading.Tasks;
using SQLite;

namespace Bradano.Meps.XPlat.Sqlite
{
    public interface IWritableSqliteDb: IReadableSqliteDb
    {
        Task<SQLiteConnection> OpenReadWriteAsync();
    }
}
