using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// Metadata of any image, audio or video file.
    /// </summary>
    public interface IMediaFileMetadata
    {
        MediaFileType MediaFileType { get; }
        MediaFormat MediaFormat { get; }
        string MimeType { get; }
        long FileSize { get; }
    }
}
