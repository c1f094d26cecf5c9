using System.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Meps.Images
{
    public partial class ImageLocatorService
    {
        /// <summary>
        /// The installed document's illustration, or for no document the publication's square
        /// image; null when the publication is not installed or has no such image.
        /// </summary>
        private async Task<IFile> LocateInstalledDocumentTileImage(PublicationLocation publicationLocation, DocumentLocation documentLocation)
        {
            var publication = await _publicationCollection.OpenPublicationAsync(publicationLocation.ToPublicationKey()).ConfigureAwait(false);
            if (publication == null)
            {
                return null;
            }

            var relativePath = documentLocation == null
                ? GetImages(publication, ImageType.Sqr).FirstOrDefault()?.FileName
                : FindDocumentTileImage(publication, (int)documentLocation.MepsDocumentId)?.FilePath;
            return relativePath == null
                ? null
                : await _fileStorage.GetFile(GetPubAbsolutePath(publication, relativePath)).ConfigureAwait(false);
        }
    }
}
