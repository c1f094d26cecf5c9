namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Provides known file formats.
    /// </summary>
    public enum MediaFormat
    {
        /// <summary>
        /// An unknown file type.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// JPEG image format.
        /// </summary>
        Jpeg,

        /// <summary>
        /// PNG image format.
        /// </summary>
        Png,

        /// <summary>
        /// GIF image format.
        /// </summary>
        Gif,

        /// <summary>
        /// BMP image format.
        /// </summary>
        Bmp,

        /// <summary>
        /// The upper-case spellings other callers use for the same formats.
        /// </summary>
        JPEG = Jpeg,
        PNG = Png,
        GIF = Gif,

        /// <summary>
        /// HEIC image format.
        /// </summary>
        HeicImage,

        /// <summary>
        /// HEIF image format.
        /// </summary>
        HeifImage,

        /// <summary>
        /// HEIFS image format.
        /// </summary>
        HeifSeqImage,

        /// <summary>
        /// MPEG3 video format.
        /// </summary>
        Mp3,

        /// <summary>
        /// MPEG4-variant video format: MPEG4, MP4, M4V in addition to lossless M4A.
        /// </summary>
        Mp4,

        /// <summary>
        /// MOV and QuicktTime video format.
        /// </summary>
        QuickTime,

        /// <summary>
        /// 3GP-variant video format: 3GP, 3GPP, 3G2, and 3GP2.
        /// </summary>
        ThreeGpp,
    }
}
