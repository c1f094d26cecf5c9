// Stand-in for Android.Views (Mono.Android): views held in memory and a layout inflater that
// reads the app's layout files (embedded as layout/NAME.xml next to the app's Resource class).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public ViewStates Visibility { get; set; }

        public event EventHandler Click;

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public virtual View FindViewById(int id) => Id == id ? this : null;

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => _children.Count;

        public void AddView(View child) => _children.Add(child);

        public View GetChildAt(int index) => _children[index];

        public override View FindViewById(int id) => base.FindViewById(id) ?? _children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private readonly Context _context;

        private LayoutInflater(Context context)
        {
            _context = context;
        }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var (resourceClass, name) = FindLayout(resource);
            using (var stream = resourceClass.Assembly.GetManifestResourceStream("layout/" + name + ".xml")
                ?? throw new InvalidOperationException("layout/" + name + ".xml is not shipped"))
            {
                var view = Create(XElement.Load(stream), resourceClass);
                if (root != null && attachToRoot)
                {
                    root.AddView(view);
                    return root;
                }

                return view;
            }
        }

        private View Create(XElement element, Type resourceClass)
        {
            var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == element.Name.LocalName && typeof(View).IsAssignableFrom(t))
                ?? throw new InvalidOperationException("No view named " + element.Name.LocalName);
            var view = (View)Activator.CreateInstance(type, _context);
            var id = element.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
            if (id != null)
            {
                view.Id = (int)resourceClass.GetNestedType("Id").GetField(id.Substring(id.IndexOf('/') + 1)).GetValue(null);
            }

            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Create(child, resourceClass));
            }

            return view;
        }

        /// <summary>The app's Resource class whose Layout holds this id, and the layout's name.</summary>
        private static (Type, string) FindLayout(int resource)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException)
                {
                    continue;
                }

                foreach (var resourceClass in types.Where(t => t.Name == "Resource" && t.GetNestedType("Layout") != null))
                {
                    var field = resourceClass.GetNestedType("Layout").GetFields(BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == resource);
                    if (field != null)
                    {
                        return (resourceClass, field.Name);
                    }
                }
            }

            throw new InvalidOperationException($"No layout has the id {resource}");
        }
    }
}
