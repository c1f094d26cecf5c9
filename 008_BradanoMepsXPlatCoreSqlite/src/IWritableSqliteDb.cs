/*
 * A database handle that can also hand out a connection allowed to write.
 */
using System.Threading.Tasks;
using SQLite;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    public interface IWritableSqliteDb : IReadableSqliteDb
    {
        Task<SQLiteConnection> OpenReadWriteAsync();
    }
}
