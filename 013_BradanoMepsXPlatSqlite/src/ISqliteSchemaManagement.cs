/*
 * Supplies the target schema version and the create and upgrade steps run on a writable
 * connection.
 */
using System.Threading.Tasks;
using SQLite;

namespace Bradano.Meps.XPlat.Sqlite
{
    public interface ISqliteSchemaManagement
    {
        int LatestVersion { get; }
        Task CreateAsync(SQLiteConnection connection);
        Task UpgradeAsync(SQLiteConnection connection, int fromVersion);
    }
}
