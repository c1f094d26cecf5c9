// Stand-in for Android.App (Mono.Android): Application, Activity with its lifecycle run on the main
// thread, and the manifest attributes the device reads.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    /// <summary>The device's memory, as the host reports it.</summary>
    public class ActivityManager : Java.Lang.Object
    {
        /// <summary>
        /// TotalMem here is the .NET runtime's available memory from GC.GetGCMemoryInfo, not the
        /// device's total RAM that Android reports.
        /// </summary>
        public void GetMemoryInfo(MemoryInfo outInfo) => outInfo.TotalMem = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        public class MemoryInfo : Java.Lang.Object
        {
            public long TotalMem { get; set; }
        }
    }

    public class Application : Context
    {
        private readonly List<IActivityLifecycleCallbacks> _callbacks = new List<IActivityLifecycleCallbacks>();

        /// <summary>The application context of the running app.</summary>
        public static Context Context => AndroidDevice.Application;

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (_callbacks)
            {
                _callbacks.Add(callback);
            }
        }

        internal void Notify(Action<IActivityLifecycleCallbacks> call)
        {
            IActivityLifecycleCallbacks[] callbacks;
            lock (_callbacks)
            {
                callbacks = _callbacks.ToArray();
            }

            foreach (var callback in callbacks)
            {
                call(callback);
            }
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityStarted(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityStopped(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityDestroyed(Activity activity);
        }
    }

    /// <summary>
    /// A screen of the app. The device creates it for an intent and calls its lifecycle on the main
    /// thread; results of activities started for a result come back through OnActivityResult.
    /// </summary>
    public class Activity : Context
    {
        public Activity()
        {
            Window = new Window(this);
        }

        public Intent Intent { get; set; }

        /// <summary>The activity's window, holding its content view attached while the activity lives.</summary>
        public Window Window { get; }

        public Application Application => AndroidDevice.Application;

        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void StartActivityForResult(Intent intent, int requestCode) => AndroidDevice.StartActivity(intent, this, requestCode);

        public void SetContentView(int layoutResID) => SetContentView(LayoutInflater.From(this).Inflate(layoutResID, null, false));

        public void SetContentView(View view) => Window.SetContentView(view);

        public T FindViewById<T>(int id) where T : View => Window.ContentView?.FindViewById(id) as T;

        public void RunOnUiThread(Action action) => AndroidDevice.Post(action);

        /// <summary>
        /// Of the activity's own lifecycle methods, only OnDestroy runs when it finishes in this
        /// stub; Android also calls OnPause and OnStop first.
        /// </summary>
        public virtual void Finish()
        {
            if (IsFinishing)
            {
                return;
            }

            IsFinishing = true;
            AndroidDevice.Post(() =>
            {
                Application.Notify(c => c.OnActivityPaused(this));
                Application.Notify(c => c.OnActivityStopped(this));
                OnDestroy();
                Window.SetContentView(null);
                Application.Notify(c => c.OnActivityDestroyed(this));
            });
        }

        /// <summary>
        /// Creation here passes a null bundle and fires the created, started and resumed callbacks
        /// in one go, with no OnStart or OnResume of the activity; Android runs these as separate
        /// lifecycle steps.
        /// </summary>
        internal void PerformCreate(Intent intent)
        {
            Intent = intent;
            OnCreate(null);
            Application.Notify(c => c.OnActivityCreated(this, null));
            Application.Notify(c => c.OnActivityStarted(this));
            Application.Notify(c => c.OnActivityResumed(this));
        }

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataPathPrefix { get; set; }
        public string DataMimeType { get; set; }
    }
}
