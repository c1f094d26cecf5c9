// Stand-in for the platform services of Xamarin.Forms.Platform.Android: what Xamarin.Forms asks of
// Android (the main thread, timers, text sizes, downloads, the app's store, opening links), done on
// the Android stand-in: its main looper (AndroidDevice.MainThread), its app folders and intents.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using global::Android.App;
using global::Android.Content;
using DeviceDisplay = Xamarin.Essentials.DeviceDisplay;
using DisplayInfo = Xamarin.Essentials.DisplayInfo;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public sealed class AndroidPlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient(new global::Xamarin.Android.Net.AndroidClientHandler());

        /// <summary>Raised when the app asks to quit (Application.Quit); the device ends the app.</summary>
        public static event EventHandler QuitRequested;

        public bool IsInvokeRequired => SynchronizationContext.Current != AndroidDevice.MainThread;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => AndroidDevice.MainThread.Post(_ => action(), null);

        public Ticker CreateTicker() => new MainThreadTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        /// <summary>Android's text appearance sizes (Small 14, Medium 18, Large 22) and the Material type scale, in sp.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 18,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 24,
            NamedSize.Title => 20,
            NamedSize.Subtitle => 16,
            _ => 14
        };

        /// <summary>The stand-in has no named system colours.</summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>Downloads through the device's HTTP stack; a failed request gives no stream.</summary>
        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() =>
            new FolderStore(Path.Combine(global::Android.App.Application.Context.FilesDir.AbsolutePath, ".isolated-storage"));

        public void OpenUriAction(Uri uri) =>
            global::Android.App.Application.Context.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri.OriginalString)));

        /// <summary>Calls back on the main thread after each interval for as long as the callback answers true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    timer.Dispose();
                }
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => QuitRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>Text is measured at half its font size a character and 1.2 font sizes a line, wrapped at the width given.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var (text, fontSize) = view is Label label ? (label.Text ?? label.FormattedText?.ToString(), label.FontSize)
                : view is Button button ? (button.Text, button.FontSize)
                : (null, 0d);
            if (string.IsNullOrEmpty(text))
            {
                return new SizeRequest(Size.Zero);
            }

            var width = text.Length * fontSize / 2;
            var lines = width <= widthConstraint ? 1 : Math.Ceiling(width / widthConstraint);
            return new SizeRequest(new Size(Math.Min(width, widthConstraint), lines * fontSize * 1.2));
        }

        /// <summary>Animation frames, about 60 a second, on the main thread while animations run.</summary>
        private sealed class MainThreadTicker : Ticker
        {
            private Timer _timer;

            protected override void EnableTimer() =>
                _timer = new Timer(_ => AndroidDevice.MainThread.Post(__ => SendSignals(), null), null, 0, 16);

            protected override void DisableTimer()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>The app's isolated store: a folder in its private files.</summary>
        private sealed class FolderStore : IIsolatedStorageFile
        {
            private readonly string _root;

            public FolderStore(string root)
            {
                _root = Directory.CreateDirectory(root).FullName;
            }

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));

            private string Full(string path) => Path.Combine(_root, path);
        }
    }

    /// <summary>The screen of the device, as Xamarin.Essentials' DeviceDisplay describes it.</summary>
    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        public AndroidDeviceInfo()
        {
            CurrentOrientation = Display.Height >= Display.Width ? DeviceOrientation.Portrait : DeviceOrientation.Landscape;
        }

        public override Size PixelScreenSize => new Size(Display.Width, Display.Height);

        public override Size ScaledScreenSize => new Size(Display.Width / Display.Density, Display.Height / Display.Density);

        public override double ScalingFactor => Display.Density;

        private static DisplayInfo Display => DeviceDisplay.MainDisplayInfo;
    }

    /// <summary>The system text styles (Device.Styles) that DynamicResource and BaseResourceKey name.</summary>
    internal sealed class AndroidSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary
        {
            { Device.Styles.TitleStyleKey, TextStyle(NamedSize.Title) },
            { Device.Styles.SubtitleStyleKey, TextStyle(NamedSize.Subtitle) },
            { Device.Styles.BodyStyleKey, TextStyle(NamedSize.Body) },
            { Device.Styles.ListItemTextStyleKey, TextStyle(NamedSize.Default) },
            { Device.Styles.ListItemDetailTextStyleKey, TextStyle(NamedSize.Small) },
            { Device.Styles.CaptionStyleKey, TextStyle(NamedSize.Caption) }
        };

        private static Style TextStyle(NamedSize size) => new Style(typeof(Label))
        {
            Setters = { new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) } }
        };
    }
}
