/*
 * Installs a jwpub file, returning a JwpubInstallationResult, and uninstalls a publication by
 * card.
 */
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Meps.JWPub
{
    public interface IJwpubInstallerService
    {
        Task<JwpubInstallationResult> InstallAsync(IFile jwPubFile);

        Task UninstallAsync(IPublicationCard publicationCard);
    }
}
