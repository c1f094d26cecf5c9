// Stand-in for FFImageLoading TaskParameter, ImageInformation, LoadingResult and
// DownloadInformation, written from this app's callers.
using System;
using FFImageLoading.Cache;

namespace FFImageLoading.Work
{
    /// <summary>One image to load, with the callbacks to run when it is loaded.</summary>
    public class TaskParameter
    {
        internal TaskParameter(string path, bool isUrl)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            IsUrl = isUrl;
        }

        /// <summary>File path or URL of the image.</summary>
        public string Path { get; }

        public bool IsUrl { get; }

        /// <summary>The caches to use; null uses memory and disk.</summary>
        public CacheType? CacheType { get; private set; }

        internal Action<ImageInformation, LoadingResult> OnSuccess { get; private set; }

        public TaskParameter WithCache(CacheType cacheType)
        {
            CacheType = cacheType;
            return this;
        }

        public TaskParameter Success(Action<ImageInformation, LoadingResult> action)
        {
            OnSuccess = action;
            return this;
        }
    }

    public class ImageInformation
    {
        public ImageInformation(string path, int originalWidth, int originalHeight)
        {
            Path = path;
            OriginalWidth = originalWidth;
            OriginalHeight = originalHeight;
        }

        public string Path { get; }

        public int OriginalWidth { get; }

        public int OriginalHeight { get; }
    }

    public enum LoadingResult
    {
        MemoryCache,
        DiskCache,
        Internet,
        Disk,
    }

    public class DownloadInformation
    {
        public DownloadInformation(string url, TimeSpan cacheValidity)
        {
            Url = url;
            CacheValidity = cacheValidity;
        }

        public string Url { get; }

        public TimeSpan CacheValidity { get; }
    }
}
