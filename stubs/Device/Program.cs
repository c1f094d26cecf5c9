// The device stand-in: does what Android does to start the app. It installs the app package (the
// files the app ships, from the product's output), makes the app's private folders, starts the
// launcher activity on the main thread, delivers a file shared to the app or a link opened with it,
// and prints what the screen shows until stopped (Ctrl+C, or the app quits), while it takes the
// user's touches and picks as commands on standard input (Input).
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Xamarin.Forms.Platform.Android;

namespace DeviceStandIn
{
    internal static class Program
    {
        /// <summary>The folders of files the app package ships.</summary>
        private static readonly string[] BundledFolders = { "MepsUnit", "Catalog" };

        private static int Main(string[] args)
        {
            string root = null, share = null, link = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--share" && i + 1 < args.Length)
                {
                    share = Path.GetFullPath(args[++i]);
                }
                else if (args[i] == "--link" && i + 1 < args.Length)
                {
                    link = args[++i];
                }
                else if (root == null && !args[i].StartsWith("--"))
                {
                    root = args[i];
                }
                else
                {
                    Console.Error.WriteLine("usage: Device ROOT [--share FILE] [--link URI]");
                    return 2;
                }
            }

            if (root == null)
            {
                Console.Error.WriteLine("usage: Device ROOT [--share FILE] [--link URI]");
                return 2;
            }

            AndroidDevice.Root = Directory.CreateDirectory(root).FullName;
            Install();

            // Left undisposed: a second interrupt (one sent to the process and again to its group) can come after Main returns.
            var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };
            AndroidPlatformServices.QuitRequested += (sender, e) => stop.Cancel();
            Input.InstallPickers();

            Assembly.Load("Bradano.RenreRix.App");
            var launcher = AndroidDevice.LauncherActivity;
            if (launcher == null)
            {
                Console.Error.WriteLine("The app has no launcher activity ([Activity(MainLauncher = true)]): nothing to start.");
                return 1;
            }

            var context = Application.Context;
            context.StartActivity(new Intent(context, launcher) { Action = Intent.ActionMain }.AddCategory(Intent.CategoryLauncher));
            if (share != null)
            {
                Share(share);
            }

            if (link != null)
            {
                Link(link);
            }

            Input.Read(Console.In);
            Screen.Show(stop.Token);
            return 0;
        }

        /// <summary>Shares the file (a full path) to the app, as another app's share sheet does.</summary>
        public static string Share(string file)
        {
            Application.Context.StartActivity(new Intent(Intent.ActionSend).PutExtra(Intent.ExtraStream, Android.Net.Uri.Parse(new Uri(file).AbsoluteUri)));
            return null;
        }

        /// <summary>Opens the link with the app.</summary>
        public static string Link(string link)
        {
            Application.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)));
            return null;
        }

        /// <summary>
        /// The app package under data/app (its assets and Essentials' app package files) and the
        /// app's private folder under data/data, which is HOME, so Personal is in it; TMPDIR is its cache.
        /// </summary>
        private static void Install()
        {
            var package = Directory.CreateDirectory(Path.Combine(AndroidDevice.Root, "data", "app", AndroidDevice.PackageName)).FullName;
            foreach (var folder in BundledFolders)
            {
                var source = Path.Combine(AppContext.BaseDirectory, folder);
                foreach (var file in Directory.Exists(source) ? Directory.GetFiles(source, "*", SearchOption.AllDirectories) : Array.Empty<string>())
                {
                    var target = Path.Combine(package, Path.GetRelativePath(AppContext.BaseDirectory, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }

            AndroidDevice.AssetsPath = package;
            Xamarin.Essentials.FileSystem.AppPackageFolder = package;

            var data = Path.Combine(AndroidDevice.Root, "data", "data", AndroidDevice.PackageName);
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(data).FullName);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("TMPDIR", Application.Context.CacheDir.AbsolutePath);
        }
    }
}
