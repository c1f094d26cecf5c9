/*
 * Builds video metadata by trying TagLib first. When that parse fails, lacks properties or is not
 * classed as Video, it falls back to byte-signature detection plus MediaProperties read from the
 * raw stream. Both paths feed frame size, title, duration and the base fields to the private
 * constructor. Only the TagLib path passes embedded pictures, so fallback results have no cover
 * image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradano.Meps.XPlat.Media.Parser;
using TagLib;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// A metadata object that contains information about a video file.
    /// </summary>
    public sealed class VideoFileMetadata : AudioFileMetadata, IVideoFileMetadata
    {
        private VideoFileMetadata(
            int frameWidth,
            int frameHeight,
            string title,
            TimeSpan duration,
            IEnumerable<IPicture> pictures,
            long fileSize,
            Models.MediaFileType mediaFileType,
            Models.MediaFormat mediaFormat,
            string mimeType)
            : base(title, duration, pictures, fileSize, mediaFileType, mediaFormat, mimeType)
        {
            this.FrameWidth = frameWidth;
            this.FrameHeight = frameHeight;
        }

        /// <summary>
        /// Gets the pixel width of each video frame
        /// </summary>
        public int FrameWidth { get; }

        /// <summary>
        /// Gets the pixel height of each video frame
        /// </summary>
        public int FrameHeight { get; }

        internal static VideoFileMetadata FromFileAbstraction(File.IFileAbstraction file)
        {
            file = file ?? throw new ArgumentNullException(nameof(file));

            using (var tagLibFile = file.ToValidatedTagLibFile())
            {
                // The TagLib file is disposed when this block ends, whether or not a result is
                // returned, before the raw stream is reused below.
                if (tagLibFile is {})
                {
                    var tagLibProps = tagLibFile.Properties;
                    if (tagLibProps is {})
                    {
                        var val = FromTagLibFile(tagLibFile, tagLibProps);
                        if (val is {})
                        {
                            return val;
                        }
                    }
                }
            }

            var stream = file.ReadStream;

            var baseMetadata = MediaFileMetadata.FromStream(stream);

            // FromStream leaves the stream at position 12 after reading the signature, so it is
            // rewound before MediaProperties reads it from the start.
            stream.Seek(0, System.IO.SeekOrigin.Begin);

            var mediaProps = MediaProperties.FromStream(stream);

            // Both the signature read and the property read must succeed; if either gives null, so
            // does this method.
            if (mediaProps == null || baseMetadata == null)
            {
                return null;
            }

            // Width and Height are cast to int, the size is the stream length, and type, format
            // and MIME type come from signature detection.
            return new VideoFileMetadata(
                (int)mediaProps.Width,
                (int)mediaProps.Height,
                mediaProps.Title,
                mediaProps.Duration,
                Enumerable.Empty<IPicture>(),
                stream.Length,
                baseMetadata.MediaFileType,
                baseMetadata.MediaFormat,
                baseMetadata.MimeType);
        }

        private static VideoFileMetadata FromTagLibFile(TagLib.File tagLibFile, TagLib.Properties properties)
        {
            tagLibFile.Mode = TagLib.File.AccessMode.Read;

            var fileMetadata = MediaFileMetadata.FromTagLibFile(tagLibFile, properties);

            // An audio-only or image file returns null here, which sends FromFileAbstraction on to
            // the stream fallback.
            if (fileMetadata.MediaFileType != Models.MediaFileType.Video)
            {
                return null;
            }

            return new VideoFileMetadata(
                tagLibFile.Properties.VideoWidth,
                tagLibFile.Properties.VideoHeight,
                tagLibFile.Tag.Title,
                tagLibFile.Properties.Duration,
                tagLibFile.Tag.Pictures,
                fileMetadata.FileSize,
                fileMetadata.MediaFileType,
                fileMetadata.MediaFormat,
                fileMetadata.MimeType);
        }
    }
}
