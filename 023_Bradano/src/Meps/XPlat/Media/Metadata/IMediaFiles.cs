using System.IO;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// The metadata parsing that <see cref="MediaFiles"/> offers, so tests can put another in its place.
    /// </summary>
    public interface IMediaFiles
    {
        Task<IMediaFileMetadata> GetGenericFileMetadataAsync(Stream fileStream, string filename);
        Task<IVideoFileMetadata> GetVideoFileMetadataAsync(Stream fileStream, string filename);
        Task<IAudioFileMetadata> GetAudioFileMetadataAsync(Stream fileStream, string filename);
    }
}
