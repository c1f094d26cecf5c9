/*
 * Gets shared database handles by file path: writable ones with or without schema setup, or
 * read-only ones.
 */
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    public interface ISqliteDbManager
    {
        Task<IWritableSqliteDb> GetLocallyOwnedReadWriteAsync(string path, ISqliteSchemaManagement schemaManagement);
        Task<IWritableSqliteDb> GetRemotelyOwnedReadWriteAsync(string path);
        Task<IReadableSqliteDb> GetReadonlyAsync(string path);
    }
}
