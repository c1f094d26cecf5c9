/*
 * Contract for the one-off upgrade steps: collection path and column migrations, a setting-to-gate
 * migration, and file cleanups. Only the settings step is synchronous.
 */
using System.Threading.Tasks;

namespace Bradano.RenreRix.Services.Core
{
    public interface IAppUpgradeService
    {
        Task MigrateMediaCollectionFilePathsAsync();
        Task MigratePublicationCollectionFilePathsAsync();
        Task BackfillMepsBuildNumberAsync();
        Task CorrectTrackZeroesWhichShouldBeNegativeOnesAsync();
        void MigrateDownloadOverCellularSetting();
        Task DeleteOutdatedImageCache();
        Task MoveFoldersOutOfDocumentsiOS();
        Task CleanUpiOSDocumentsInboxAsync();
    }
}
