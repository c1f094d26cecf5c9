/*
 * Declares media install and uninstall, where InstallAsync turns a pending file plus metadata into
 * a media card, and checks or removes media tied to a publication key.
 */
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Meps.JWMedia
{
    public interface IMediaInstallerService
    {
        Task<IMediaCard> InstallAsync(MediaKey mediaKey, IMediaMetadata mediaMetadata, IFile pendingFile);

        Task UninstallAsync(IMediaCard mediaCard);

        Task<bool> CheckLocalMediaExistsAsync(IPublicationKey pubKey);

        Task UninstallAssociatedMediaAsync(IPublicationKey pubKey);
    }
}
