/*
 * Classifies a media file by type, format, MIME type and size, trying TagLib first and falling
 * back to the file's leading bytes. FromFileAbstraction picks the path. A TagLib parse with
 * properties goes through FromTagLibFile, which maps media-type flags and codecs to the model
 * enums. A failed parse, or an Apple-tagged MP4 whose media types say nothing, goes through
 * FromStream and its signature table. Audio and video metadata reuse both paths for their shared
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TagLib;
using Bradano.Meps.XPlat.Media.Models;
using File = TagLib.File;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// A metadata object that contains information about a generic image/audio/video file.
    /// </summary>
    public class MediaFileMetadata : IMediaFileMetadata
    {
        /// <summary>
        /// Create a new instance of the <see cref="MediaFileMetadata"/> class
        /// </summary>
        protected internal MediaFileMetadata(
            long fileSize,
            MediaFileType mediaFileType,
            MediaFormat mediaFormat,
            string mimeType)
        {
            this.MediaFileType = mediaFileType;
            this.MediaFormat = mediaFormat;
            this.MimeType = mimeType;

            this.FileSize = fileSize;
        }

        /// <inheritdoc />
        public MediaFileType MediaFileType { get; private set; }

        /// <inheritdoc />
        public MediaFormat MediaFormat { get; private set; }

        /// <inheritdoc />
        public string MimeType { get; }

        /// <inheritdoc />
        public long FileSize { get; private set; }

        internal static MediaFileMetadata FromFileAbstraction(File.IFileAbstraction file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            var tagLibFile = file.ToValidatedTagLibFile();
            if (tagLibFile != null
                && tagLibFile.Properties != null)
            {
                var testTagLibMimeType = tagLibFile.MimeType;
                var testTagLibProps = tagLibFile.Properties;

                // We currently don't have a path to determine the image format from the MP4 codec, so we have to use
                // the raw stream provider
                if (testTagLibMimeType == "taglib/mp4"
                    && tagLibFile.TagTypes.HasFlag(TagTypes.Apple)
                    && ParseFileType(testTagLibProps.MediaTypes) == MediaFileType.Unknown)
                {
                    return FromStream(file.ReadStream);
                }

                // The TagLib file is disposed once its values have been read into the new
                // instance.
                using (tagLibFile)
                {
                    return FromTagLibFile(tagLibFile, testTagLibProps);
                }
            }

            // Reached when TagLib returned null or a file without properties.
            return FromStream(file.ReadStream);
        }

        internal static MediaFileMetadata FromTagLibFile(File file, Properties properties)
        {
            file = file ?? throw new ArgumentNullException(nameof(file));
            properties = properties ?? throw new ArgumentNullException(nameof(properties));

            var mediaFileType = ParseFileType(properties.MediaTypes);

            return new MediaFileMetadata(file.Length, mediaFileType, ParseFormat(properties.Codecs), ParseMimeType(file, mediaFileType));
        }

        internal static MediaFileMetadata FromStream(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // Reads the first 12 bytes from position 0, leaving the stream at position 12
            // afterwards.
            var format = stream.ParseMediaFormat();

            if (format == MediaFormat.Unknown)
            {
                return null;
            }

            var fileType = ParseFileType(format);

            // Joins the lowercased type name and the format's subtype, e.g. HeicImage maps to
            // Image and so gives image/heic, while QuickTime gives video/quicktime.
            return new MediaFileMetadata(stream.Length, fileType, format, $"{fileType.ToString().ToLower()}/{format.GetMinorMimeType()}");
        }

        /// <summary>
        /// Flags are tested in a fixed order, so a file with both video and audio is Video, and one
        /// with audio plus a picture is Audio.
        /// </summary>
        private static MediaFileType ParseFileType(MediaTypes mediaTypes)
        {
            if (mediaTypes.HasFlag(MediaTypes.Video))
            {
                return MediaFileType.Video;
            }

            if (mediaTypes.HasFlag(MediaTypes.Audio))
            {
                return MediaFileType.Audio;
            }

            if (mediaTypes.HasFlag(MediaTypes.Photo))
            {
                return MediaFileType.Image;
            }

            return MediaFileType.Unknown;
        }

        /// <summary>
        /// Covers every format the signature table can produce; Mp3 has no signature there, so it
        /// never reaches this switch.
        /// </summary>
        private static MediaFileType ParseFileType(MediaFormat format)
        {
            switch (format)
            {
                case MediaFormat.Jpeg:
                case MediaFormat.Png:
                case MediaFormat.HeicImage:
                case MediaFormat.HeifImage:
                case MediaFormat.HeifSeqImage:
                    return MediaFileType.Image;

                case MediaFormat.Mp4:
                case MediaFormat.QuickTime:
                case MediaFormat.ThreeGpp:
                    return MediaFileType.Video;

                default:
                    return MediaFileType.Unknown;
            }
        }

        /// <summary>
        /// The first codec kind found in this order decides, so a file with both a JPEG codec and
        /// an MPEG audio header is reported as Jpeg.
        /// </summary>
        private static MediaFormat ParseFormat(IEnumerable<ICodec> codecs)
        {
            if (codecs.Any(q => q is TagLib.Jpeg.Codec))
            {
                return MediaFormat.Jpeg;
            }

            if (codecs.Any(q => q is TagLib.Png.Codec))
            {
                return MediaFormat.Png;
            }

            if (codecs.Any(q => q is TagLib.Mpeg.AudioHeader))
            {
                return MediaFormat.Mp3;
            }

            if (codecs.Any(q => q is TagLib.Mpeg4.IsoVisualSampleEntry))
            {
                return MediaFormat.Mp4;
            }

            return MediaFormat.Unknown;
        }

        /// <summary>
        /// Swaps the taglib prefix for the lowercased type and normalises two subtypes. For
        /// example, taglib/jpg on an Image becomes image/jpg and then image/jpeg, and taglib/m4v on
        /// a Video becomes video/x-m4v. An Unknown type gives an empty string.
        /// </summary>
        private static string ParseMimeType(File tagLibFile, MediaFileType fileType)
        {
            if (fileType == MediaFileType.Unknown)
            {
                return string.Empty;
            }

            return tagLibFile.MimeType
                .Replace("taglib", fileType.ToString().ToLower())
                .Replace("m4v", "x-m4v")
                .Replace("jpg", "jpeg");
        }
    }
}
