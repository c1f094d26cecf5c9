/*
 * Gives the target schema version and the steps to create a fresh schema or upgrade an older one.
 */
using System.Threading.Tasks;
using SQLite;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    public interface ISqliteSchemaManagement
    {
        int LatestVersion { get; }
        Task CreateAsync(SQLiteConnection connection);
        Task UpgradeAsync(SQLiteConnection connection, int fromVersion);
    }
}
