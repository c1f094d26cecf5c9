// The device side of the Android stand-in (no Android type): what a console host or a test sets
// (root folder, package, host map, the other apps' answers, the main thread), and what Android
// itself does with the app's manifest (finding activities and receivers from their attributes).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;

namespace Android.App
{
    public static class AndroidDevice
    {
        private static readonly ConcurrentDictionary<int, string> IdNames = new ConcurrentDictionary<int, string>();
        private static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();
        private static string _root;
        private static Application _application;
        private static SynchronizationContext _mainThread;

        /// <summary>The folder that holds the device's storage; a fresh temp folder unless set.</summary>
        public static string Root
        {
            get => _root ??= Path.Combine(Path.GetTempPath(), "android-device-" + Environment.ProcessId);
            set => _root = value;
        }

        public static string PackageName { get; set; } = "bradano.renrerix";

        /// <summary>The screen the app's windows fill.</summary>
        public static Android.Util.DisplayMetrics Display { get; } = new Android.Util.DisplayMetrics();

        /// <summary>The popup windows shown over the app's window, the last on top (read and changed on the main thread).</summary>
        public static List<Android.Widget.PopupWindow> Popups { get; } = new List<Android.Widget.PopupWindow>();

        public static string VersionName { get; set; } = "1.0";

        public static long VersionCode { get; set; } = 1;

        /// <summary>The folder the app's assets are read from.</summary>
        public static string AssetsPath { get; set; } = AppContext.BaseDirectory;

        /// <summary>Permissions granted so far; requests are granted while GrantPermissionRequests is true.</summary>
        public static ConcurrentDictionary<string, bool> GrantedPermissions { get; } = new ConcurrentDictionary<string, bool>();

        public static bool GrantPermissionRequests { get; set; } = true;

        /// <summary>
        /// Hosts the app names (such as app.cdn.example, or *.example for all of them) mapped to the
        /// local servers that answer for them; read from ANDROID_HOST_MAP="host=http://127.0.0.1:port;...".
        /// </summary>
        public static ConcurrentDictionary<string, System.Uri> HostMap { get; } = new ConcurrentDictionary<string, System.Uri>(
            (Environment.GetEnvironmentVariable("ANDROID_HOST_MAP") ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split('=', 2))
                .ToDictionary(pair => pair[0].Trim(), pair => new System.Uri(pair[1].Trim())),
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The other apps on the device (file pickers, viewers): answers an intent no activity of the
        /// app handles. Unset, every such request is cancelled.
        /// </summary>
        public static Func<Intent, (Result Result, Intent Data)> ExternalActivities { get; set; }

        public static Application Application
        {
            get => _application ??= new Application();
            set => _application = value;
        }

        /// <summary>The app's main (UI) thread: a looper thread of its own unless the host sets one.</summary>
        public static SynchronizationContext MainThread
        {
            get => LazyInitializer.EnsureInitialized(ref _mainThread, () => new MainLooper());
            set => _mainThread = value;
        }

        /// <summary>The activity the launcher starts: the app's one marked [Activity(MainLauncher = true)], or null.</summary>
        public static Type LauncherActivity =>
            ManifestTypes<Activity>().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        /// <summary>The mounted volumes: internal storage first, then every folder under storage/.</summary>
        internal static IEnumerable<string> Volumes()
        {
            var storage = Directory.CreateDirectory(Path.Combine(Root, "storage")).FullName;
            return new[] { Path.Combine(storage, "emulated", "0") }
                .Concat(Directory.GetDirectories(storage).Where(d => Path.GetFileName(d) != "emulated").OrderBy(d => d));
        }

        internal static Java.IO.File Folder(params string[] parts) =>
            new Java.IO.File(Directory.CreateDirectory(Path.Combine(new[] { Root }.Concat(parts).ToArray())).FullName);

        internal static System.Uri MapHost(System.Uri uri)
        {
            var target = HostMap.TryGetValue(uri.Host, out var exact) ? exact
                : HostMap.FirstOrDefault(entry => entry.Key.StartsWith("*.") && uri.Host.EndsWith(entry.Key.Substring(1), StringComparison.OrdinalIgnoreCase)).Value;
            if (target == null)
            {
                return uri;
            }

            return new UriBuilder(uri)
            {
                Scheme = target.Scheme,
                Host = target.Host,
                Port = target.Port,
                Path = target.AbsolutePath.TrimEnd('/') + uri.AbsolutePath
            }.Uri;
        }

        /// <summary>The name of the view's id among the app's Resource ids ("playPauseButton"); null without one.</summary>
        public static string IdName(Android.Views.View view) =>
            view.Id == 0 ? null : IdNames.GetOrAdd(view.Id, id =>
            {
                try
                {
                    return Android.Views.LayoutInflater.FindResource("Id", id).Item2;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            });

        /// <summary>
        /// A finger on the view, which is the topmost one under it: down at FROM (a fraction of the
        /// view's width, at half its height), moved in steps to TO, lifted after hold. The view takes
        /// the touch with its children, else each view around it with its own handling, as Android hands
        /// an untaken touch outwards; the rest of the gesture goes to the view that took the down.
        /// Called on the main thread; the moves and the up are posted to it. False when the view is not
        /// on the screen.
        /// </summary>
        public static bool Touch(Android.Views.View view, float from, float to, TimeSpan hold)
        {
            var bounds = new Android.Graphics.Rect();
            if (!view.GetGlobalVisibleRect(bounds))
            {
                return false;
            }

            var down = Environment.TickCount64;
            Android.Views.View taker = null;
            void Send(Android.Views.MotionEventActions action, float fraction)
            {
                if (taker == null && action != Android.Views.MotionEventActions.Down)
                {
                    return;
                }

                var e = Android.Views.MotionEvent.Obtain(down, Environment.TickCount64, action, bounds.Left + view.Width * fraction, bounds.Top + view.Height / 2f, 0);
                foreach (var target in taker == null ? Outwards(view) : new[] { taker })
                {
                    var (left, top) = (0f, 0f);
                    for (var v = target; v != null; v = v.Parent)
                    {
                        (left, top) = (left + v.Left, top + v.Top);
                    }

                    var local = e.Offset(-left, -top);
                    if (target == view ? target.DispatchTouchEvent(local) : target.DispatchOwnTouchEvent(local))
                    {
                        taker = target;
                        return;
                    }
                }
            }

            Send(Android.Views.MotionEventActions.Down, from);
            var steps = from == to ? 0 : 10;
            Task.Run(async () =>
            {
                for (var i = 1; i <= steps; i++)
                {
                    await Task.Delay(hold / (steps + 1));
                    var fraction = from + (to - from) * i / steps;
                    Post(() => Send(Android.Views.MotionEventActions.Move, fraction));
                }

                await Task.Delay(hold / (steps + 1));
                Post(() => Send(Android.Views.MotionEventActions.Up, to));
            });
            return true;
        }

        private static IEnumerable<Android.Views.View> Outwards(Android.Views.View view)
        {
            for (; view != null; view = view.Parent)
            {
                yield return view;
            }
        }

        internal static void Post(Action action) => MainThread.Post(_ => action(), null);

        internal static void StartActivity(Intent intent, Activity caller, int requestCode)
        {
            var type = intent.Component?.Type ?? ManifestTypes<Activity>().FirstOrDefault(t => Matches(t, intent));
            if (type != null)
            {
                Post(() => ((Activity)Activator.CreateInstance(type, true)).PerformCreate(intent));
                return;
            }

            // No activity of the app handles it: another app on the device answers.
            Task.Run(() => ExternalActivities?.Invoke(intent) ?? (Result.Canceled, null))
                .ContinueWith(answer =>
                {
                    var (result, data) = answer.IsCompletedSuccessfully ? answer.Result : (Result.Canceled, null);
                    if (caller != null)
                    {
                        Post(() => caller.PerformActivityResult(requestCode, result, data));
                    }
                });
        }

        internal static void Register(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (Receivers)
            {
                Receivers.Add((receiver, filter));
            }
        }

        internal static void Unregister(BroadcastReceiver receiver)
        {
            lock (Receivers)
            {
                Receivers.RemoveAll(r => r.Receiver == receiver);
            }
        }

        /// <summary>Delivers to the registered receivers and to a new instance of each manifest receiver.</summary>
        internal static void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (Receivers)
            {
                targets = Receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).Select(r => r.Receiver).ToList();
            }

            targets.AddRange(ManifestTypes<BroadcastReceiver>()
                .Where(t => t.GetCustomAttribute<BroadcastReceiverAttribute>()?.Enabled != false && Matches(t, intent))
                .Select(t => (BroadcastReceiver)Activator.CreateInstance(t, true)));
            foreach (var receiver in targets)
            {
                Post(() => receiver.OnReceive(Application, intent));
            }
        }

        private static bool Matches(Type type, Intent intent) =>
            type.GetCustomAttributes<IntentFilterAttribute>().Any(filter =>
                filter.Actions.Contains(intent.Action) && (filter.DataScheme == null || filter.DataScheme == intent.Data?.Scheme)
                && (filter.DataPathPrefix == null || intent.Data?.Path?.StartsWith(filter.DataPathPrefix) == true));

        private static IEnumerable<Type> ManifestTypes<T>() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(n => n.Name == typeof(AndroidDevice).Assembly.GetName().Name))
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        return ex.Types.Where(t => t != null).ToArray();
                    }
                })
                .Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t));

        private sealed class MainLooper : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
            private readonly Thread _thread;

            public MainLooper()
            {
                _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
                _thread.Start();
            }

            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == _thread)
                {
                    d(state);
                    return;
                }

                using (var done = new ManualResetEventSlim())
                {
                    Post(s =>
                    {
                        try
                        {
                            d(s);
                        }
                        finally
                        {
                            done.Set();
                        }
                    }, state);
                    done.Wait();
                }
            }

            private void Loop()
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        callback(state);
                    }
                    catch (Exception ex)
                    {
                        // An app crash on the main thread is reported and the looper goes on.
                        Console.Error.WriteLine("Uncaught exception on the main thread: " + ex);
                    }
                }
            }
        }
    }
}
