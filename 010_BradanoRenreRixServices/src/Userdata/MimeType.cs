namespace Bradano.RenreRix.Services.UserData
{
    /// <summary>
    /// MIME type strings used by user data handling.
    /// </summary>
    public sealed class MimeType
    {
        /// <summary>
        ///     An Image of JPEG data.
        /// </summary>
        public const string ImageJpeg = "image/jpeg";
    }
}
