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
        /// HEIC image format.
        /// </summary>
        Heic,

        /// <summary>
        /// HEIF image format.
        /// </summary>
        Heif,

        /// <summary>
        /// HEIFS image format.
        /// </summary>
        Heifs,

        /// <summary>
        /// MPEG3 video format.
        /// </summary>
        Mpeg3,

        /// <summary>
        /// MPEG4-variant video format: MPEG4, MP4, M4V in addition to lossless M4A.
        /// </summary>
        Mpeg4,

        /// <summary>
        /// MOV and QuicktTime video format.
        /// </summary>
        Mov,

        /// <summary>
        /// 3GP-variant video format: 3GP, 3GPP, 3G2, and 3GP2.
        /// </summary>
        _3gp,
    }
}
