// Stand-in for FFImageLoading's download cache, written from this app's callers: downloads images
// with the configured HttpClient and keeps them in the configured disk cache folder.
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Config;
using FFImageLoading.Work;

namespace FFImageLoading.Cache
{
    public enum CacheType
    {
        Memory,
        Disk,
        All,
        None,
    }

    public interface IDownloadCache
    {
        Task<CacheStream> DownloadAndCacheIfNeededAsync(string url, TaskParameter parameters, Configuration configuration, CancellationToken token);
    }

    public class CacheStream
    {
        public CacheStream(Stream imageStream, bool retrievedFromDiskCache, string filePath)
        {
            ImageStream = imageStream;
            RetrievedFromDiskCache = retrievedFromDiskCache;
            FilePath = filePath;
        }

        public Stream ImageStream { get; }

        public bool RetrievedFromDiskCache { get; }

        /// <summary>The file in the disk cache, or null when the image was not kept on disk.</summary>
        public string FilePath { get; }
    }

    public class DownloadCache : IDownloadCache
    {
        public DownloadCache(Configuration configuration)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        protected Configuration Configuration { get; }

        public virtual async Task<CacheStream> DownloadAndCacheIfNeededAsync(string url, TaskParameter parameters, Configuration configuration, CancellationToken token)
        {
            configuration = configuration ?? Configuration;
            var cacheType = parameters?.CacheType ?? CacheType.All;
            var useDisk = cacheType == CacheType.All || cacheType == CacheType.Disk;
            // Only the configured DiskCacheDuration applies; FFImageLoading lets a task's
            // CacheDuration override it.
            var validity = configuration.DiskCacheDuration;
            // The name is the SHA-256 of the URL alone, written straight into DiskCachePath;
            // FFImageLoading honours a task's CustomCacheKey and stores through the configured
            // DiskCache.
            var filePath = Path.Combine(configuration.DiskCachePath, KeyOf(url));

            if (useDisk && File.Exists(filePath) && File.GetLastWriteTimeUtc(filePath) + validity > DateTime.UtcNow)
            {
                return new CacheStream(File.OpenRead(filePath), true, filePath);
            }

            var info = new DownloadInformation(url, validity);
            // Downloads once, without the retries FFImageLoading makes for a task's RetryCount.
            var data = await DownloadAsync(url, token, configuration.HttpClient ?? new HttpClient(), parameters, info).ConfigureAwait(false);
            if (data == null || data.Length == 0)
            {
                throw new InvalidDataException($"No image data was downloaded from {url}");
            }
            if (!useDisk)
            {
                return new CacheStream(new MemoryStream(data, false), false, null);
            }

            Directory.CreateDirectory(configuration.DiskCachePath);
            var temp = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temp, data, token).ConfigureAwait(false);
            File.Move(temp, filePath, true);
            return new CacheStream(new MemoryStream(data, false), false, filePath);
        }

        protected virtual async Task<byte[]> DownloadAsync(string url, CancellationToken token, HttpClient client, TaskParameter parameters, DownloadInformation downloadInformation)
        {
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            }
        }

        private static string KeyOf(string url) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
    }
}
