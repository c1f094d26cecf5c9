// Stand-in for Xamarin.Essentials FilePicker, MediaPicker, PickOptions and FilePickerFileType,
// written from this app's callers. The pick itself is handed to the device stand-in through the
// settable Handler; without one the user is taken to have cancelled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FilePicker
    {
        /// <summary>
        /// Shows the picker: gets the options and whether several files may be picked, and returns
        /// the picked files, or null when the user cancelled.
        /// </summary>
        public static Func<PickOptions, bool, Task<IEnumerable<FileResult>>> Handler { get; set; }

        public static async Task<FileResult> PickAsync(PickOptions options = null)
        {
            var picked = await PickCoreAsync(options, false).ConfigureAwait(false);
            return picked?.FirstOrDefault();
        }

        public static async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
        {
            return await PickCoreAsync(options, true).ConfigureAwait(false) ?? Enumerable.Empty<FileResult>();
        }

        private static Task<IEnumerable<FileResult>> PickCoreAsync(PickOptions options, bool multiple)
        {
            var handler = Handler;
            return handler == null
                ? Task.FromResult<IEnumerable<FileResult>>(null)
                : handler(options ?? new PickOptions(), multiple);
        }
    }

    public static class MediaPicker
    {
        /// <summary>Shows the photo picker; returns the picked photo, or null when the user cancelled.</summary>
        public static Func<Task<FileResult>> PhotoHandler { get; set; }

        public static Task<FileResult> PickPhotoAsync()
        {
            var handler = PhotoHandler;
            return handler == null ? Task.FromResult<FileResult>(null) : handler();
        }
    }

    public class PickOptions
    {
        /// <summary>Types that may be picked; null allows any file.</summary>
        public FilePickerFileType FileTypes { get; set; }
    }

    public class FilePickerFileType
    {
        private readonly IDictionary<DevicePlatform, IEnumerable<string>> _fileTypes;

        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes)
        {
            _fileTypes = fileTypes ?? throw new ArgumentNullException(nameof(fileTypes));
        }

        public static FilePickerFileType Videos { get; } = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.Android, new[] { "video/*" } },
            { DevicePlatform.iOS, new[] { "public.movie" } },
            { DevicePlatform.UWP, new[] { ".mp4", ".mov", ".avi", ".wmv", ".m4v", ".mpg", ".mpeg", ".mkv" } },
        });

        /// <summary>The types for the platform the app runs on (MIME types on Android).</summary>
        public IEnumerable<string> Value =>
            _fileTypes.TryGetValue(DeviceInfo.Platform, out var types) && types != null ? types : Enumerable.Empty<string>();
    }
}
