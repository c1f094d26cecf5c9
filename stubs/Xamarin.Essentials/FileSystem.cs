// Stand-in for Xamarin.Essentials FileSystem, FileBase and FileResult, written from this app's
// callers. App package files are read from AppPackageFolder, which the device stand-in sets.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        /// <summary>Folder that holds the files shipped in the app package.</summary>
        public static string AppPackageFolder { get; set; } = AppContext.BaseDirectory;

        public static Task<Stream> OpenAppPackageFileAsync(string filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }
            var path = Path.Combine(AppPackageFolder, filename.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"The app package has no file {filename}", path);
            }
            return Task.FromResult<Stream>(File.OpenRead(path));
        }
    }

    public class FileBase
    {
        public FileBase(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                throw new ArgumentNullException(nameof(fullPath));
            }
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }

        /// <summary>Name shown to the user; a picker may set it to the name the file had at its source.</summary>
        public string FileName { get; set; }

        public string ContentType { get; set; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath)
        {
        }
    }
}
