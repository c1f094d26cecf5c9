using System;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// Metadata of a file with a running time: title, duration and embedded cover art.
    /// </summary>
    public interface IAudioFileMetadata : IMediaFileMetadata
    {
        string Title { get; }
        byte[] CoverImage { get; }
        TimeSpan Duration { get; }
    }
}
