/*
 * Contract for a per-path database registry: writable or readonly handles, optional schema setup
 * on writable open, closing, and file deletion.
 */
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Sqlite
{
    public interface ISqliteDbManager
    {
        Task<IWritableSqliteDb> GetReadWriteAsync(
            string path,
            ISqliteSchemaManagement? schemaManagement = null);

        Task<IReadableSqliteDb> GetReadonlyAsync(string path);
        Task CloseAsync(string path);
        Task RemoveAsync(string path);
    }
}
