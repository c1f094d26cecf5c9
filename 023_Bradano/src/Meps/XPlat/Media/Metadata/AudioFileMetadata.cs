/*
 * Builds audio metadata from a TagLib parse. FromFileAbstraction opens and validates the file,
 * lets the base class classify it, and returns an instance only when the classification is Audio.
 * Title and duration are taken at construction, while the cover image is picked from the embedded
 * pictures lazily on first read and then cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TagLib;
using File = TagLib.File;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// A metadata object that contains information about an audio file.
    /// </summary>
    public class AudioFileMetadata : MediaFileMetadata, IAudioFileMetadata
    {
        /// <summary>
        /// Cached cover bytes; the picture list is not enumerated until CoverImage is first read,
        /// and the resulting array, or null, is reused on every later read.
        /// </summary>
        private readonly Lazy<byte[]> _coverImage;

        /// <inheritdoc />
        protected internal AudioFileMetadata(
            string title,
            TimeSpan duration,
            IEnumerable<IPicture> pictures,
            long fileSize,
            Models.MediaFileType mediaFileType,
            Models.MediaFormat mediaFormat,
            string mimeType)
            : base(fileSize, mediaFileType, mediaFormat, mimeType)
        {
            this.Title = title;
            this.Duration = duration;

            this._coverImage = new Lazy<byte[]>(() =>
            {
                // Sorting a boolean key descending puts front-cover pictures first, and the stable
                // sort keeps the original order among the rest, so with no front cover the first
                // picture of any type is used.
                var coverImage = pictures
                    .OrderByDescending(pic => pic.Type == PictureType.FrontCover)
                    .FirstOrDefault();

                if (coverImage == null)
                {
                    return null;
                }

                var embeddedImageBuffer = coverImage.Data;

                if (embeddedImageBuffer == null)
                {
                    return null;
                }

                return embeddedImageBuffer.ToArray();
            });
        }

        /// <inheritdoc />
        public string Title { get; }

        /// <summary>
        /// Gets a thumbnail or album art embedded in the audio file
        /// </summary>
        public byte[] CoverImage => this._coverImage.Value;

        /// <summary>
        /// Gets the duration of the audio file as a <see cref="TimeSpan" />
        /// </summary>
        public TimeSpan Duration { get; }

        internal static AudioFileMetadata FromFileAbstraction(File.IFileAbstraction file)
        {
            file = file ?? throw new ArgumentNullException(nameof(file));

            using (var tagLibFile = file.ToValidatedTagLibFile())
            {
                if (tagLibFile == null || tagLibFile.Properties == null)
                {
                    return null;
                }

                var baseMetadata = FromTagLibFile(tagLibFile, tagLibFile.Properties);

                // The base classification ranks Video above Audio, so a file carrying both a video
                // and an audio stream is typed Video and yields null here.
                return baseMetadata.MediaFileType == Models.MediaFileType.Audio
                    ? new AudioFileMetadata(
                        tagLibFile.Tag.Title,
                        tagLibFile.Properties.Duration,
                        tagLibFile.Tag.Pictures,
                        baseMetadata.FileSize,
                        baseMetadata.MediaFileType,
                        baseMetadata.MediaFormat,
                        baseMetadata.MimeType)
                    : null;
            }
        }
    }
}
