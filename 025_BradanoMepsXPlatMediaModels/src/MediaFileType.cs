namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Provides known file types.
    /// </summary>
    public enum MediaFileType
    {
        /// <summary>
        /// An unknown file type - could not be mapped to either <see cref="Image"/>, <see cref="Video"/>, or <see cref="Audio"/>.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// An image file type: JPEG, PNG, HEIC, HEIF, and HEIFS variants.
        /// </summary>
        Image,

        /// <summary>
        /// An audio file type: FLAC, M4A, MP3, OGG, OGA, WMA, AAC, and WAV variants.
        /// </summary>
        Audio,

        /// <summary>
        /// A video file type: MPEG3, MPEG4, MV4, M4r, Mov, MP4, M4V, 3GP, 3GPP, 3G2, 3GP2, Webm, and WMV variants.
        /// </summary>
        Video,
    }
}
