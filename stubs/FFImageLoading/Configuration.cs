// Stand-in for FFImageLoading Configuration, written from this app's callers.
using System;
using System.IO;
using System.Net.Http;
using FFImageLoading.Cache;

namespace FFImageLoading.Config
{
    public class Configuration
    {
        public Configuration()
        {
            HttpClient = new HttpClient();
            DownloadCache = new DownloadCache(this);
        }

        /// <summary>Bytes of image data kept in memory; 0 or less keeps none.</summary>
        public int MaxMemoryCacheSize { get; set; } = 16 * 1024 * 1024;

        /// <summary>Client that downloads the images.</summary>
        public HttpClient HttpClient { get; set; }

        public IDownloadCache DownloadCache { get; set; }

        /// <summary>How long a downloaded image stays valid on disk.</summary>
        public TimeSpan DiskCacheDuration { get; set; } = TimeSpan.FromDays(30);

        /// <summary>Folder of the disk cache.</summary>
        public string DiskCachePath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FFImageLoadingCache");
    }
}
