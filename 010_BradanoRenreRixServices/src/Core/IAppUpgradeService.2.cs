/*
 * Upgrade steps that move existing app data forward: migrating stored file paths and a setting,
 * backfilling build numbers, correcting stored track values, and cleaning up caches and folders.
 */
using System.Threading.Tasks;

namespace Bradano.RenreRix.Services.Core {
	public interface IAppUpgradeService {
		Task MigrateMediaCollectionFilePathsAsync();
		Task MigratePublicationCollectionFilePathsAsync();
		void MigrateDownloadOverCellularSetting();
		Task BackfillMepsBuildNumberAsync();
		Task CorrectTrackZeroesWhichShouldBeNegativeOnesAsync();
		Task CleanUpiOSDocumentsInboxAsync();
		Task DeleteOutdatedImageCache();
		Task MoveFoldersOutOfDocumentsiOS();
	}
}
