namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// Metadata of a video file, with the pixel size of its frames.
    /// </summary>
    public interface IVideoFileMetadata : IAudioFileMetadata
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
    }
}
