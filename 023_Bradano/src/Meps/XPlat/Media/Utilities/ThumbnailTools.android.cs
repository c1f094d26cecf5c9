/*
 * Creates JPEG thumbnails from a video at given time offsets on Android; a per-async-flow test
 * double can take over both calls. The single-offset call wraps its offset in a one-entry
 * dictionary and goes through the public batch call, so a test double sees that call too. The
 * batch call opens one retriever for all offsets, grabs the sync frame at or after each offset,
 * optionally fits it into a width×height box, and encodes it. When the call returns, every key has
 * an entry, and a frame that could not be read maps to null.
 */
using Android.Graphics;
using Android.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Media.Extensions;

namespace Bradano.Meps.XPlat.Media.Utilities
{
    public static class ThumbnailTools
    {
        private static readonly AsyncLocal<IThumbnailTools> LocalTestInstance =
            new AsyncLocal<IThumbnailTools>();

        public static IThumbnailTools TestInstance
        {
            get => LocalTestInstance.Value;
            set => LocalTestInstance.Value = value;
        }

        /// <summary>
        /// Arguments are checked only when no test double answers, and the checks throw when the
        /// method is called. Width and height take effect only when both are given.
        /// </summary>
        public static Task<Stream> CreateAsync(
            Models.VideoSource source,
            TimeSpan offset,
            int? width = default,
            int? height = default,
            int? compression = default) =>
            TestInstance?.CreateAsync(source, offset, width, height, compression) ??
            (source == null
                ? throw new ArgumentNullException(nameof(source))
                : offset < TimeSpan.Zero
                    ? throw new ArgumentException(
                        "Thumbnail offsets must not be negative.")
                    : PlatformCreateAsync(source, offset, width, height, compression));

        /// <summary>
        /// A negative offset anywhere rejects the whole batch before any frame is read.
        /// </summary>
        public static Task<IDictionary<T, Stream>> CreateAsync<T>(
            Models.VideoSource source,
            IDictionary<T, TimeSpan> offsets,
            int? width = default,
            int? height = default,
            int? compression = default) =>
            TestInstance?.CreateAsync(source, offsets, width, height, compression) ??
            (source == null
                ? throw new ArgumentNullException(nameof(source))
                : offsets.Values.Any(offset => offset < TimeSpan.Zero)
                    ? throw new ArgumentException(
                        "Thumbnail offsets must not be negative.")
                    : PlatformCreateAsync(source, offsets, width, height, compression));

        private static async Task<Stream> PlatformCreateAsync(
            Models.VideoSource source,
            TimeSpan offset,
            int? width = default,
            int? height = default,
            int? compression = default)
        {
            // Key 1 is arbitrary; the result is read back under the same key, and null is returned
            // when that entry is null or absent.
            var offsets = new Dictionary<int, TimeSpan> { { 1, offset } };
            var thumbnailsArr = await CreateAsync(source, offsets, width, height, compression)
                .ConfigureAwait(false);
            return thumbnailsArr.TryGetValue(1, out var thumbnail) ? thumbnail : null;
        }

        private static async Task<IDictionary<T, Stream>> PlatformCreateAsync<T>(
            Models.VideoSource source,
            IDictionary<T, TimeSpan> offsets,
            int? width = default,
            int? height = default,
            int? compression = default)
        {
            MediaMetadataRetriever retriever = null;
            var thumbnails = new Dictionary<T, Stream>();

            try
            {
                retriever = source.CreateMediaMetadataRetriever();

                foreach (var offset in offsets)
                {
                    Bitmap image = null;

                    try
                    {
                        // GetFrameAtTime blocks, so it runs on the thread pool. Its time is in
                        // microseconds: an offset of 1.5 s plus an adjustment of 0.5 s gives 2000
                        // ms, which is 2,000,000. NextSync takes the key frame at or after that
                        // time, so the frame can come later than requested.
                        image = await Task
                            .Run(() => retriever
                                .GetFrameAtTime(
                                    (long)(offset.Value +
                                           GlobalConfiguration
                                           .FrameSeekAdjustment)
                                    .TotalMilliseconds * 1000,
                                    Option.NextSync))
                            .ConfigureAwait(false);
                    }
                    catch (Java.Lang.RuntimeException)
                    {
                        // A frame that throws is recorded as null, and the remaining offsets are
                        // still tried.
                        thumbnails.Add(offset.Key, default);
                        continue;
                    }

                    if (image is null)
                    {
                        // GetFrameAtTime returns null when it finds no frame for that time, and
                        // that offset also maps to null.
                        thumbnails.Add(offset.Key, default);
                        continue;
                    }

                    // Without both bounds the frame keeps its own size, but it is still copied
                    // through CreateScaledBitmap below.
                    var targetSize = width.HasValue && height.HasValue
                        ? Scaling.DetermineScaledSize(
                            image.Width,
                            image.Height,
                            width.Value,
                            height.Value)
                        : (image.Width, image.Height);

                    // A false filter flag gives nearest-neighbour scaling. Both the reassigned image
                    // and the frame it was scaled from are disposed here.
                    using (var frame = image)
                    using (image = Bitmap.CreateScaledBitmap(
                        image!,
                        targetSize.Item1,
                        targetSize.Item2,
                        false)) {
                        thumbnails.Add(
                            offset.Key,
                            await SaveBitmapAsync<T>(image, compression)
                                .ConfigureAwait(false));
                    }
                }
            }
            catch (Java.Lang.RuntimeException)
            {
                // Keys not reached are stored as null, like a frame that could not be read.
                foreach (var key in offsets.Keys.Where(key => !thumbnails.ContainsKey(key)).ToList())
                {
                    thumbnails.Add(key, default);
                }
            }
            finally
            {
                // Release is called even when setup or a frame throws; a RuntimeException outside
                // a single frame ends the loop, and the keys not reached are stored as null.
                retriever?.Release();
            }

            return thumbnails;
        }

        /// <summary>
        /// Always encodes JPEG, and a null quality means 100. The returned stream is rewound and
        /// owned by the caller.
        /// </summary>
        internal static async Task<Stream> SaveBitmapAsync<T>(
            Bitmap image,
            int? quality = default)
        {
            var stream = new MemoryStream();
            await image
                .CompressAsync(Bitmap.CompressFormat.Jpeg, quality ?? 100, stream)
                .ConfigureAwait(false);
            stream.Position = 0;
            return stream;
        }
    }
}
