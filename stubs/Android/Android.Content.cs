// Stand-in for Android.Content (Mono.Android): Context over the device stand-in's folders,
// intents delivered in process, broadcast receivers and the content resolver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Provider;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000
    }

    /// <summary>
    /// Every context of the app sees the same app folders, under the root AndroidDevice.Root.
    /// </summary>
    public class Context : Java.Lang.Object
    {
        public const string DownloadService = "download";

        public const string ActivityService = "activity";

        public string PackageName => AndroidDevice.PackageName;

        public PackageManager PackageManager { get; } = new PackageManager();

        public AssetManager Assets { get; } = new AssetManager();

        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();

        public Resources Resources { get; } = new Resources();

        /// <summary>
        /// The attribute set is ignored here, unlike Android, which reads the styled values from
        /// it.
        /// </summary>
        public TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs) => new TypedArray(attrs.Length);

        public Java.IO.File FilesDir => AndroidDevice.Folder("data", "data", PackageName, "files");

        public Java.IO.File CacheDir => AndroidDevice.Folder("data", "data", PackageName, "cache");

        /// <summary>The app's folder on the primary volume, or in its subfolder type.</summary>
        public Java.IO.File GetExternalFilesDir(string type) => GetExternalFilesDirs(type).First();

        /// <summary>One folder per mounted volume, the primary volume first.</summary>
        public Java.IO.File[] GetExternalFilesDirs(string type) =>
            AndroidDevice.Volumes()
                .Select(volume => AndroidDevice.Folder(volume, "Android", "data", PackageName, "files", type ?? string.Empty))
                .ToArray();

        /// <summary>
        /// Only the download and activity services exist here; any other name gives null, including
        /// names Android serves.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) =>
            name == DownloadService ? DownloadManager.FromContext(this)
            : name == ActivityService ? new ActivityManager() : null;

        public virtual void StartActivity(Intent intent) => AndroidDevice.StartActivity(intent, null, 0);

        /// <summary>
        /// Always null here; Android returns the current sticky broadcast that matches the filter,
        /// if there is one.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            AndroidDevice.Register(receiver, filter);
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) => AndroidDevice.Unregister(receiver);

        public void SendBroadcast(Intent intent) => AndroidDevice.SendBroadcast(intent);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public List<string> Actions { get; } = new List<string>();

        public void AddAction(string action) => Actions.Add(action);
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Java.Lang.Class cls)
        {
            Type = cls.Type;
        }

        public ComponentName(Context context, Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        /// <summary>
        /// ClassName here is the .NET full type name; Android gives the component's Java class
        /// name.
        /// </summary>
        public string ClassName => Type.FullName;
    }

    public class ClipData : Java.Lang.Object
    {
        private readonly List<Item> _items = new List<Item>();

        public ClipData(string label, Item item)
        {
            Label = label;
            _items.Add(item);
        }

        public string Label { get; }

        public int ItemCount => _items.Count;

        public static ClipData NewRawUri(string label, Android.Net.Uri uri) => new ClipData(label, new Item(uri));

        public void AddItem(Item item) => _items.Add(item);

        public Item GetItemAt(int index) => _items[index];

        public class Item : Java.Lang.Object
        {
            public Item(Android.Net.Uri uri)
            {
                Uri = uri;
            }

            public Item(string text)
            {
                Text = text;
            }

            public Android.Net.Uri Uri { get; }

            public string Text { get; }
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionMediaRemoved = "android.intent.action.MEDIA_REMOVED";
        public const string ActionMediaEject = "android.intent.action.MEDIA_EJECT";
        public const string ActionMediaMounted = "android.intent.action.MEDIA_MOUNTED";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        private readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(packageContext, type);
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public ComponentName Component { get; set; }

        public ClipData ClipData { get; set; }

        public List<string> Categories { get; } = new List<string>();

        /// <summary>
        /// Setting the type leaves Data as it is here; Android's setType clears the data URI.
        /// </summary>
        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        /// <summary>
        /// Setting the data leaves Type as it is here; Android's setData clears the MIME type.
        /// </summary>
        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }

        public Intent PutExtra(string name, string[] value) => Put(name, value);

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, long value) => Put(name, value);

        public Intent PutExtra(string name, Java.Lang.Object value) => Put(name, value);

        public string[] GetStringArrayExtra(string name) => Get(name) as string[];

        public string GetStringExtra(string name) => Get(name) as string;

        public long GetLongExtra(string name, long defaultValue) => Get(name) is long value ? value : defaultValue;

        public Java.Lang.Object GetParcelableExtra(string name) => Get(name) as Java.Lang.Object;

        private Intent Put(string name, object value)
        {
            _extras[name] = value;
            return this;
        }

        private object Get(string name) => _extras.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Opens file:// URIs and the content:// URIs that FileProvider hands out.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(LocalPath(uri));

        /// <summary>Opens the document for writing, replacing what it held.</summary>
        public Stream OpenOutputStream(Android.Net.Uri uri) => File.Create(LocalPath(uri));

        /// <summary>One row with the columns asked for among display name and size.</summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            // Selection, its arguments and the sort order are ignored, and a null projection
            // throws here, where Android returns every column.
            var file = new FileInfo(LocalPath(uri));
            var cursor = new MatrixCursor(projection);
            cursor.AddRow(projection.Select(column => column == IOpenableColumns.DisplayName ? file.Name
                : column == IOpenableColumns.Size ? (object)(file.Exists ? file.Length : 0L)
                : null).ToArray());
            return cursor;
        }

        /// <summary>
        /// Only content and file URIs resolve; android.resource URIs, which Android can open, throw
        /// FileNotFoundException here.
        /// </summary>
        internal static string LocalPath(Android.Net.Uri uri) =>
            uri.Scheme == "content" ? AndroidX.Core.Content.FileProvider.PathOf(uri)
            : uri.Scheme == "file" ? uri.Path
            : throw new Java.IO.FileNotFoundException(uri.ToString());
    }
}
