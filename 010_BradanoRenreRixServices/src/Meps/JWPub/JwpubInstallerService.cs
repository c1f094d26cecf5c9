/*
 * Installs and removes .jwpub publication packages. InstallAsync reads the package manifest and
 * rejects packages that need a newer platform or have an older schema. It then asks the
 * publication collection whether the publication is already present and removes a previous
 * version's folder and registration when needed. Finally it extracts the package under the
 * publications folder, registers it and records a navigation. Both uninstall paths go through the
 * private UninstallAsync, which deletes the folder via TryDeleteAsync and only then unregisters
 * the key.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommonServiceLocator;
using Validation;
using Bradano.Meps.Jwpub;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;

namespace Bradano.RenreRix.Services.Meps.JWPub
{
    public class JwpubInstallerService : IJwpubInstallerService
    {
        /// <summary>
        /// Manifests with a SchemaVersion below this value, such as 4, are refused.
        /// </summary>
        private const int MinSupportedSchemaVersion = 5;

        /// <summary>
        /// A manifest whose MinPlatformVersion is above this value, such as 2, cannot be installed.
        /// </summary>
        private const int AppPlatformVersion = 1;
        private readonly IFileStorage _fileStorage;
        private readonly IPopularityContest _popularityContest;
        private readonly IPublicationCollection _publicationCollection;
        private readonly ISqliteDbManager _dbManager;

        public JwpubInstallerService(
            IPopularityContest popularityContest = null,
            IPublicationCollection publicationCollection = null,
            ISqliteDbManager dbManager = null,
            IFileStorage fileStorage = null)
        {
            _popularityContest = popularityContest ?? ServiceLocator.Current.GetInstance<IPopularityContest>();
            _publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
            _dbManager = dbManager ?? SqliteDbManager.Current;
            _fileStorage = fileStorage ?? ServiceLocator.Current.GetInstance<IFileStorage>();
        }

        public async Task<JwpubInstallationResult> InstallAsync(IFile jwpubFile)
        {
            var extractionPackage = await Bradano.Meps.Jwpub.Jwpub.GetExtractor()
                .CreateExtractionPackageAsync(jwpubFile.OpenRead)
                .ConfigureAwait(false);
            var manifest = extractionPackage.Manifest;

            if (manifest.Publication.MinPlatformVersion > AppPlatformVersion)
                return new JwpubInstallationResult(JwpubInstallationStatus.IncompatiblePlatformVersion, null);

            if (manifest.Publication.SchemaVersion < MinSupportedSchemaVersion)
                return new JwpubInstallationResult(JwpubInstallationStatus.SchemaVersionNotSupported, null);

            var allPubsRootFolder = await _fileStorage.GetFolder(RenviniaFileStorage.PublicationsFolderPath).ConfigureAwait(false);
            // The folder name is the manifest name cut at its last ".jwpub", matched ignoring
            // case, so "abc.JWPUB" gives "abc". A name without that suffix makes LastIndexOf
            // return -1 and Substring throw.
            var pubInstallationFolderName = manifest.Name.Substring(0, manifest.Name.LastIndexOf(".jwpub", StringComparison.OrdinalIgnoreCase));

            var existingPublicationCheck = await _publicationCollection.CheckJwpubInstallationStatusAsync(manifest).ConfigureAwait(false);
            // A previous version counts as needing removal only when its folder is also present.
            // With no folder, no uninstall is attempted and the install still reports Upgrade.
            if (existingPublicationCheck == JwpubInstallationStatus.PreviousVersionRegistered && await allPubsRootFolder.GetFolder(pubInstallationFolderName) != null)
            {
                existingPublicationCheck = JwpubInstallationStatus.PreviousVersionRegisteredAndFolderExists;
            }

            var pubKey = new PublicationKey(
                manifest.Publication.Language,
                manifest.DeriveKeySymbol(),
                manifest.Publication.IssueId
            );

            // An identical installation returns the existing card and extracts nothing.
            if (existingPublicationCheck == JwpubInstallationStatus.AlreadyInstalled)
            {
                var pubCardAlreadyInstalled = await _publicationCollection.GetPublicationCardAsync(pubKey).ConfigureAwait(false);
                return new JwpubInstallationResult(existingPublicationCheck, pubCardAlreadyInstalled);
            }

            if (existingPublicationCheck == JwpubInstallationStatus.PreviousVersionRegisteredAndFolderExists)
            {
                var uninstallationResult = await UninstallAsync(pubKey, pubInstallationFolderName).ConfigureAwait(false);
                // NotRegistered and Success both fall through, since the folder is already gone in
                // both cases, and installation continues.
                switch (uninstallationResult)
                {
                    case UninstallResult.FolderNotFound:
                        throw new Exception($"Pub collection has previous version of {pubKey} registered but root folder cannot be found");
                    case UninstallResult.IoDeleteFailed:
                        throw new IOException($"Unable to delete {manifest.Publication.Filename} while attempting to update.");
                }
            }

            // Any folder still at the target name is removed before extraction. This also covers a
            // folder that exists without the collection reporting a previous version.
            var existingPubRootFolder = await allPubsRootFolder.GetFolder(pubInstallationFolderName).ConfigureAwait(false);
            if (existingPubRootFolder != null) await existingPubRootFolder.Delete().ConfigureAwait(false);

            // The folder that extraction returns is handed to the collection for registration
            // before the navigation is recorded.
            var pubRoot = await extractionPackage.ExtractToAsync(new DirectoryInfo(allPubsRootFolder.Path)).ConfigureAwait(false);
            var pubCard = await _publicationCollection.RegisterPublicationAsync(pubRoot).ConfigureAwait(false);
            await _popularityContest.RecordNavigationAsync(pubKey).ConfigureAwait(false);

            // An install over a previous version reports Upgrade; a new one Install.
            return new JwpubInstallationResult(existingPublicationCheck is JwpubInstallationStatus.PreviousVersionRegistered or JwpubInstallationStatus.PreviousVersionRegisteredAndFolderExists
                ? JwpubInstallationStatus.Upgrade : existingPublicationCheck, pubCard);
        }

        private async Task<UninstallResult> UninstallAsync(IPublicationKey pubKey, string jwpubName)
        {
            // The folder is deleted before unregistering, so a failed delete leaves the
            // registration in place. A successful delete followed by a null unregister result
            // reports NotRegistered.
            var uninstallWork = await TryDeleteAsync(jwpubName).ConfigureAwait(false);

            if (uninstallWork != UninstallResult.Success)
                return uninstallWork;

            var uninstallRegistrationWorkNotRegistered = await _publicationCollection.TryUnregisterPublicationAsync(pubKey).ConfigureAwait(false) == null;
            return uninstallRegistrationWorkNotRegistered ? UninstallResult.NotRegistered : UninstallResult.Success;
        }

        /// <summary>
        /// Only a missing folder or a failed delete throws. NotRegistered ends without error, after
        /// the folder has already been deleted.
        /// </summary>
        public async Task UninstallAsync(IPublicationCard publicationCard)
        {
            Requires.NotNull(publicationCard, nameof(publicationCard));

            var pubFolderName = publicationCard.JwpubName;

            // The same suffix rule applies as in InstallAsync: the card's JwpubName must contain
            // ".jwpub" or Substring throws.
            pubFolderName = pubFolderName.Substring(0, pubFolderName.LastIndexOf(".jwpub", StringComparison.OrdinalIgnoreCase));
            var pubKey = publicationCard.PublicationKey;
            var uninstallResult = await UninstallAsync(pubKey, pubFolderName).ConfigureAwait(false);

            switch (uninstallResult)
            {
                case UninstallResult.FolderNotFound:
                    throw new Exception($"Pub collection has previous version of {pubKey} registered but root folder cannot be found");
                case UninstallResult.IoDeleteFailed:
                    throw new IOException($"Unable to delete {pubFolderName} database while attempting to uninstall.");
            }
        }

        private async Task<UninstallResult> TryDeleteAsync(string jwpubName)
        {
            var existingPubRootFolder = await (await _fileStorage.GetFolder(RenviniaFileStorage.PublicationsFolderPath).ConfigureAwait(false))
                .GetFolder(jwpubName)
                .ConfigureAwait(false);

            if (existingPubRootFolder is null) return UninstallResult.FolderNotFound;

            // The manager is asked to close the database at <folder>/<name>.db before the folder
            // containing it is deleted.
            await _dbManager.CloseAsync(Path.Combine(existingPubRootFolder.Path, jwpubName + ".db")).ConfigureAwait(false);

            try
            {
                await existingPubRootFolder.Delete().ConfigureAwait(false);
                return UninstallResult.Success;
            }
            catch
            {
                return UninstallResult.IoDeleteFailed;
            }
        }

        private enum UninstallResult
        {
            Success,
            FolderNotFound,
            IoDeleteFailed,
            NotRegistered
        }
    }
}
