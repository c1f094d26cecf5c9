// Stand-in for FFImageLoading ImageService, written from this app's callers: loads image files and
// URLs (through the configured download cache), keeps recent images in memory up to
// MaxMemoryCacheSize, and reports each image's size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using FFImageLoading.Work;

namespace FFImageLoading
{
    public class ImageService
    {
        private static readonly Lazy<ImageService> Default = new Lazy<ImageService>(() => new ImageService());

        private readonly object _gate = new object();
        private readonly LinkedList<KeyValuePair<string, byte[]>> _recent = new LinkedList<KeyValuePair<string, byte[]>>();
        private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, byte[]>>> _memory =
            new Dictionary<string, LinkedListNode<KeyValuePair<string, byte[]>>>();
        private long _memorySize;
        private Configuration _config;

        public static ImageService Instance => Default.Value;

        public Configuration Config
        {
            get
            {
                lock (_gate)
                {
                    return _config ??= new Configuration();
                }
            }
        }

        public void Initialize(Configuration configuration)
        {
            lock (_gate)
            {
                _config = configuration ?? throw new ArgumentNullException(nameof(configuration));
            }
        }

        public TaskParameter LoadFile(string filepath) => new TaskParameter(filepath, false);

        public TaskParameter LoadUrl(string url) => new TaskParameter(url, true);

        internal async Task<(byte[] data, LoadingResult result)> LoadAsync(TaskParameter parameters, CancellationToken token)
        {
            var cacheType = parameters.CacheType ?? CacheType.All;
            var useMemory = cacheType == CacheType.All || cacheType == CacheType.Memory;
            // Keyed by path alone; FFImageLoading's key also carries the task's downsampling and
            // transformations.
            if (useMemory && TryGetFromMemory(parameters.Path, out var cached))
            {
                return (cached, LoadingResult.MemoryCache);
            }

            byte[] data;
            LoadingResult result;
            if (parameters.IsUrl)
            {
                var config = Config;
                var cacheStream = await config.DownloadCache.DownloadAndCacheIfNeededAsync(parameters.Path, parameters, config, token).ConfigureAwait(false);
                using (var stream = cacheStream.ImageStream)
                using (var buffer = new MemoryStream())
                {
                    await stream.CopyToAsync(buffer, token).ConfigureAwait(false);
                    data = buffer.ToArray();
                }
                result = cacheStream.RetrievedFromDiskCache ? LoadingResult.DiskCache : LoadingResult.Internet;
            }
            else
            {
                data = await File.ReadAllBytesAsync(parameters.Path, token).ConfigureAwait(false);
                result = LoadingResult.Disk;
            }

            if (useMemory)
            {
                // Keeps the file's bytes, not a decoded image, so MaxMemoryCacheSize is measured
                // against encoded sizes, while FFImageLoading holds decoded bitmaps.
                AddToMemory(parameters.Path, data);
            }
            return (data, result);
        }

        private bool TryGetFromMemory(string key, out byte[] data)
        {
            lock (_gate)
            {
                if (_memory.TryGetValue(key, out var node))
                {
                    _recent.Remove(node);
                    _recent.AddFirst(node);
                    data = node.Value.Value;
                    return true;
                }
            }
            data = null;
            return false;
        }

        private void AddToMemory(string key, byte[] data)
        {
            var max = Config.MaxMemoryCacheSize;
            lock (_gate)
            {
                if (_memory.TryGetValue(key, out var old))
                {
                    _recent.Remove(old);
                    _memory.Remove(key);
                    _memorySize -= old.Value.Value.Length;
                }
                if (data.Length > max)
                {
                    return;
                }
                _memory[key] = _recent.AddFirst(new KeyValuePair<string, byte[]>(key, data));
                _memorySize += data.Length;
                // The least recently used images leave first.
                while (_memorySize > max)
                {
                    var last = _recent.Last;
                    _recent.RemoveLast();
                    _memory.Remove(last.Value.Key);
                    _memorySize -= last.Value.Value.Length;
                }
            }
        }
    }

    public static class TaskParameterExtensions
    {
        /// <summary>
        /// Loads the image into the caches and runs the Success callback with its size. The returned
        /// task never faults: an image that cannot be loaded or read is skipped.
        /// </summary>
        public static async Task Preload(this TaskParameter parameters)
        {
            // Failures only reach the debug log, unlike FFImageLoading, which passes them to the
            // task's Error callback.
            try
            {
                var (data, result) = await ImageService.Instance.LoadAsync(parameters, CancellationToken.None).ConfigureAwait(false);
                // Only PNG, GIF and JPEG sizes are read, so other formats get no Success call
                // here, while FFImageLoading reports any format the platform decodes.
                if (ImageSize.TryRead(data, out var width, out var height))
                {
                    parameters.OnSuccess?.Invoke(new ImageInformation(parameters.Path, width, height), result);
                }
            }
            catch (Exception e)
            {
                // As in a view that shows nothing for a broken image, the failure stays here.
                System.Diagnostics.Debug.WriteLine($"Image {parameters.Path} was not loaded: {e.Message}");
            }
        }
    }
}
