/*
 * Resizes images on Android and reports which codecs the platform supports; a per-async-flow test
 * double can take over either call. A resize reads the stream once for bounds and MIME type, then
 * decodes it again downsampled by a power of two. It fits the result into the requested box with
 * Scaling, rotates it by its EXIF orientation, and re-encodes it into a new MemoryStream. An
 * ImageSource is first copied into memory, because that pipeline rewinds the stream three times.
 */
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using AndroidX.ExifInterface.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Stream = System.IO.Stream;

namespace Bradano.Meps.XPlat.Media.Utilities
{
    public static class ImageTools
    {
        /// <summary>
        /// Only used in reverse: it maps the MIME type that BitmapFactory reports for the source
        /// back to a codec when no output codec is requested.
        /// </summary>
        private static readonly IReadOnlyDictionary<ImageCodec, string> CodecMimeTypes = new Dictionary<ImageCodec, string>
        {
            [ImageCodec.Jpeg] = "image/jpeg",
            [ImageCodec.Png] = "image/png",
            [ImageCodec.Heic] = "image/heic"
        };

        /// <summary>
        /// AsyncLocal makes a test double visible only to the async flow that set it and the flows
        /// it starts, so parallel tests do not see each other's instance.
        /// </summary>
        private static readonly AsyncLocal<IImageTools> LocalTestInstance =
            new AsyncLocal<IImageTools>();

        public static IImageTools TestInstance
        {
            get => LocalTestInstance.Value;
            set => LocalTestInstance.Value = value;
        }

        /// <summary>
        /// A test double answers first; if none is set, or it returns null, the platform check
        /// runs.
        /// </summary>
        public static Task<CodecSupported> IsCodecSupportedAsync(ImageCodec codec)
            => TestInstance?.IsCodecSupportedAsync(codec) ??
               PlatformIsCodecSupportedAsync(codec);

        private static Task<CodecSupported> PlatformIsCodecSupportedAsync(ImageCodec format)
        {
            // JPEG and PNG are reported supported on every version, HEIC only from API 29
            // (BuildVersionCodes.Q), and any other codec is No.
            return format switch
            {
                ImageCodec.Jpeg or ImageCodec.Png => Task.FromResult(CodecSupported.Yes),
                ImageCodec.Heic =>
                    Task.FromResult(Build.VERSION.SdkInt >= BuildVersionCodes.Q
                        ? CodecSupported.Yes
                        : CodecSupported.No),
                _ => Task.FromResult(CodecSupported.No)
            };
        }

        /// <summary>
        /// Arguments are checked only when no test double answers, and the throw expressions fire
        /// when the method is called rather than through the returned task. A null compression
        /// passes the 1–100 check and later means quality 100.
        /// </summary>
        public static Task<Stream> ResizeAsync(
            Models.ImageSource source,
            int width,
            int height,
            int? compression = default,
            ImageCodec? outputCodec = default) =>
            TestInstance?.ResizeAsync(source, width, height, compression, outputCodec) ??
            (source == null
                ? throw new ArgumentNullException(nameof(source))
                : width <= 0
                    ? throw new ArgumentException(
                        "The width must be greater than zero.", nameof(width))
                    : height <= 0
                        ? throw new ArgumentException(
                            "The height must be greater than zero.", nameof(height))
                        : compression is <= 0 or > 100
                            ? throw new ArgumentException(
                                "Compression ratio must be between 1-100%.", nameof(compression))
                            : PlatformResizeAsync(source, width, height, compression, outputCodec));

        /// <summary>
        /// This overload runs the same checks; the stream must also be seekable, because it is
        /// rewound between passes.
        /// </summary>
        public static Task<Stream> ResizeAsync(
            Stream stream,
            int width,
            int height,
            int? compression = default,
            ImageCodec? outputCodec = default) =>
            TestInstance?.ResizeAsync(stream, width, height, compression, outputCodec) ??
            (stream == null
                ? throw new ArgumentNullException(nameof(stream))
                : width <= 0
                    ? throw new ArgumentException(
                        "The width must be greater than zero.", nameof(width))
                    : height <= 0
                        ? throw new ArgumentException(
                            "The height must be greater than zero.", nameof(height))
                        : compression is <= 0 or > 100
                            ? throw new ArgumentException(
                                "Compression ratio must be between 1-100%.", nameof(compression))
                            : PlatformResizeAsync(stream, width, height, compression, outputCodec));

        private static async Task<Stream> PlatformResizeAsync(
            Models.ImageSource source,
            int width,
            int height,
            int? compression = default,
            ImageCodec? outputFormat = default)
        {
            // A complete local copy of the image is taken first, so that its EXIF orientation
            // information can be read.
            using var stream = new MemoryStream();

            // source.Path is parsed as a URI and opened through the ContentResolver.
            using (var inputStream = Application.Context
                .ContentResolver!
                .OpenInputStream(Android.Net.Uri.Parse(source.Path)))
            {
                inputStream.CopyTo(stream);
            }

            // Rewinds after the copy, because the stream overload reads from the current position.
            stream.Position = 0;

            return await PlatformResizeAsync(
                stream,
                width,
                height,
                compression,
                outputFormat);
        }

        private static async Task<Stream> PlatformResizeAsync(
            Stream stream,
            int width,
            int height,
            int? compression = default,
            ImageCodec? outputFormat = default)
        {
            // With InJustDecodeBounds set, the first decode only fills OutWidth, OutHeight and
            // OutMimeType, and no pixels are allocated.
            var options = new BitmapFactory.Options { InJustDecodeBounds = true };
            await BitmapFactory.DecodeStreamAsync(stream, null, options)
                .ConfigureAwait(false);
            // For example, a 4000×3000 image for a 1000×1000 box gets an InSampleSize of 4, so the
            // second decode yields 1000×750 pixels directly.
            options.InSampleSize = CalculateInSampleSize(options, width, height);
            var mimeType = options.OutMimeType;
            options.InJustDecodeBounds = false;
            // The bounds pass consumed the stream, so it is rewound before the full decode.
            stream.Position = 0;

            // The bitmap is rotated (if needed) prior to re-encoding, allowing the re-encoded bitmap
            // to render correctly across platforms.
            using var decoded = await BitmapFactory.DecodeStreamAsync(stream, null, options)
                .ConfigureAwait(false);
            // Sampling only shrinks by powers of two, so the decoded size is fitted again; in the
            // example above, 1000×750 already fits and is kept.
            var (targetWidth, targetHeight) = Scaling.DetermineScaledSize(
                decoded.Width,
                decoded.Height,
                width,
                height);
            // Scaling with filtering happens only when the decoded bitmap is larger than the
            // fitted size, so images are never enlarged.
            using var image = decoded.Width > targetWidth || decoded.Height > targetHeight
                ? Bitmap.CreateScaledBitmap(decoded, targetWidth, targetHeight, true)
                : decoded;

            // Rotate the bitmap (if needed)
            try
            {
                stream.Position = 0;
                // ExifInterface reads from the rewound stream, and RotationDegrees is 0, 90, 180
                // or 270 from the orientation tag.
                var orientation = new ExifInterface(stream)
                    .RotationDegrees;
                if (orientation != 0)
                {
                    var matrix = new Matrix();
                    // The bitmap is rotated about the origin, and CreateBitmap moves the result
                    // back into view, swapping width and height for 90 and 270.
                    matrix.PostRotate(orientation);
                    using var rotatedImage = Bitmap.CreateBitmap(
                        image,
                        0,
                        0,
                        image.Width,
                        image.Height,
                        matrix,
                        false);
                    return await SaveBitmapAsync(rotatedImage);
                }
            }
            catch
            {
                // Continue if the image doesn't contain Exif data or can't be parsed.
            }

            return await SaveBitmapAsync(image);

            async Task<Stream> SaveBitmapAsync(Bitmap bitmap)
            {
                // The caller owns this stream; it is returned open and rewound to the start.
                var destStream = new MemoryStream();
                // An explicit outputFormat overrides the source's codec, and a null compression
                // encodes at quality 100, which PNG ignores.
                await bitmap
                    .CompressAsync(
                        ToCompressFormat(outputFormat ?? GetCodecFromMimeType()),
                        compression ?? 100,
                        destStream)
                    .ConfigureAwait(false);
                destStream.Position = 0;
                return destStream;
            }

            // A null or unlisted MIME type falls back to JPEG.
            ImageCodec GetCodecFromMimeType() =>
                CodecMimeTypes.Values.Contains(mimeType)
                    ? CodecMimeTypes.FirstOrDefault(entry => entry.Value == mimeType).Key
                    : ImageCodec.Jpeg;
        }

        /// <summary>
        /// Finds the largest power of two that still keeps both sampled sides at least as large as
        /// the fitted target, so the later scale step only ever shrinks. An image already within
        /// the target keeps a sample size of 1.
        /// </summary>
        private static int CalculateInSampleSize(BitmapFactory.Options options, int width, int height)
        {
            var originalWidth = options.OutWidth;
            var originalHeight = options.OutHeight;
            var inSampleSize = 1;

            var (targetWidth, targetHeight) = Scaling.DetermineScaledSize(
                originalWidth,
                originalHeight,
                width,
                height);

            if (originalWidth > targetWidth || originalHeight > targetHeight)
            {
                var halfWidth = originalWidth / 2;
                var halfHeight = originalHeight / 2;

                while (halfWidth / inSampleSize >= targetWidth && halfHeight / inSampleSize >= targetHeight)
                {
                    inSampleSize *= 2;
                }
            }

            return inSampleSize;
        }

        /// <summary>
        /// Only JPEG and PNG can be encoded; any other codec throws NotSupportedException.
        /// </summary>
        internal static Bitmap.CompressFormat ToCompressFormat(ImageCodec codec) => codec switch
        {
            ImageCodec.Jpeg => Bitmap.CompressFormat.Jpeg,
            ImageCodec.Png => Bitmap.CompressFormat.Png,
            _ => throw new NotSupportedException("The MIME type is not supported.")
        };
    }
}
