// Stand-in for Android.Media (Mono.Android): MediaMetadataRetriever over TagLib, which reads a video's
// length and frame size from the file (or from the answer of the host the device maps its URL to).
// No video is decoded here: a frame it retrieves is a black picture of the video's frame size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.Media
{
    public enum MetadataKey
    {
        Duration = 9,
        Mimetype = 12,
        VideoWidth = 18,
        VideoHeight = 19
    }

    public enum Option
    {
        PreviousSync = 0,
        NextSync = 1,
        ClosestSync = 2,
        Closest = 3
    }

    public class MediaMetadataRetriever : Java.Lang.Object
    {
        private Dictionary<MetadataKey, string> _metadata;

        public void SetDataSource(Context context, Android.Net.Uri uri)
        {
            using (var stream = context.ContentResolver.OpenInputStream(uri))
            {
                Read(stream, uri.LastPathSegment);
            }
        }

        public void SetDataSource(string path, IDictionary<string, string> headers)
        {
            if (!path.StartsWith("http://") && !path.StartsWith("https://"))
            {
                using (var stream = File.OpenRead(path))
                {
                    Read(stream, path);
                }

                return;
            }

            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Get, AndroidDevice.MapHost(new Uri(path))))
            {
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using (var response = client.Send(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Java.Lang.RuntimeException("setDataSource failed: status " + (int)response.StatusCode);
                    }

                    var data = new MemoryStream();
                    response.Content.ReadAsStream().CopyTo(data);
                    data.Position = 0;
                    Read(data, new Uri(path).AbsolutePath);
                }
            }
        }

        /// <summary>The value for the key, or null when the media has none.</summary>
        public string ExtractMetadata(MetadataKey keyCode) =>
            Metadata.TryGetValue(keyCode, out var value) ? value : null;

        /// <summary>A frame of the video's size for a time within it; null past its end or when it has no video.</summary>
        public Bitmap GetFrameAtTime(long timeUs, Option option)
        {
            var width = int.Parse(ExtractMetadata(MetadataKey.VideoWidth) ?? "0");
            var height = int.Parse(ExtractMetadata(MetadataKey.VideoHeight) ?? "0");
            if (width <= 0 || height <= 0 || timeUs > long.Parse(ExtractMetadata(MetadataKey.Duration)) * 1000)
            {
                return null;
            }

            // The option argument is never read here, so every time within the video gives the
            // same frame; Android uses it to pick the previous sync, next sync, closest sync or
            // closest frame near timeUs.
            var frame = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            Array.Fill(frame.Pixels, Color.Black.ToArgb());
            return frame;
        }

        public void Release() => _metadata = null;

        protected override void Dispose(bool disposing) => Release();

        private Dictionary<MetadataKey, string> Metadata =>
            _metadata ?? throw new Java.Lang.IllegalStateException("No data source set");

        private void Read(Stream stream, string name)
        {
            try
            {
                using (var file = TagLib.File.Create(new StreamAbstraction(name, stream)))
                {
                    if ((file.Properties.MediaTypes & (TagLib.MediaTypes.Audio | TagLib.MediaTypes.Video)) == 0)
                    {
                        throw new TagLib.UnsupportedFormatException("no audio or video in " + name);
                    }

                    _metadata = new Dictionary<MetadataKey, string>
                    {
                        [MetadataKey.Duration] = ((long)file.Properties.Duration.TotalMilliseconds).ToString(),
                        [MetadataKey.Mimetype] = file.MimeType
                    };
                    if (file.Properties.VideoWidth > 0)
                    {
                        _metadata[MetadataKey.VideoWidth] = file.Properties.VideoWidth.ToString();
                        _metadata[MetadataKey.VideoHeight] = file.Properties.VideoHeight.ToString();
                    }
                }
            }
            catch (Exception ex) when (ex is TagLib.UnsupportedFormatException || ex is TagLib.CorruptFileException)
            {
                throw new Java.Lang.RuntimeException("setDataSource failed: " + ex.Message, ex);
            }
        }
    }

    /// <summary>A stream TagLib reads, named so that it knows the file type.</summary>
    internal sealed class StreamAbstraction : TagLib.File.IFileAbstraction
    {
        public StreamAbstraction(string name, Stream stream)
        {
            Name = name;
            ReadStream = stream;
        }

        public string Name { get; }

        public Stream ReadStream { get; }

        public Stream WriteStream => throw new NotSupportedException();

        public void CloseStream(Stream stream)
        {
        }
    }
}
