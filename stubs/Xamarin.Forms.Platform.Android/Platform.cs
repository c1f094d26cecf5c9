// Stand-in for the Platform of Xamarin.Forms.Platform.Android: what the platform does with the pages of
// the activity's application. It sends a page Appearing when it comes on screen (the app's start, a
// push, a pop back to it, its tab selected, a modal over it closed) and Disappearing when it leaves; it
// creates the exported renderer of each element of a page on screen (a plain Android view where none
// is exported), nested as the elements are, sets its element, attaches the element's effects to its
// view, and disposes it when the page leaves the screen. Popups (Rg.Plugins.Popup pages, shown as
// modal pages here) stay over the page beneath, which keeps its Appearing, as on Android.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using global::Android.App;
using global::Android.Views;
using Xamarin.Forms.Internals;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public partial class Platform
    {
        private readonly Activity _activity;
        private readonly Application _application;
        private readonly AViewGroup _root;
        private readonly Dictionary<VisualElement, IVisualElementRenderer> _renderers = new Dictionary<VisualElement, IVisualElementRenderer>();
        private readonly Dictionary<ItemsView, Dictionary<object, View>> _items = new Dictionary<ItemsView, Dictionary<object, View>>();
        private readonly HashSet<object> _watched = new HashSet<object>();
        private List<Page> _appeared = new List<Page>();
        private bool _scheduled;

        internal Platform(Activity activity, Application application)
        {
            _activity = activity;
            _application = application;
            _root = new AViewGroup(activity);
            activity.SetContentView(_root);
            application.PropertyChanged += (sender, e) => Schedule();
            application.ModalPushed += (sender, e) => Schedule();
            application.ModalPopped += (sender, e) => Schedule();
            application.DescendantAdded += (sender, e) => Schedule();
            application.DescendantRemoved += (sender, e) => Schedule();
            Schedule();
        }

        /// <summary>
        /// A finger on the element's Android view, at its centre: the down now, the up after hold (posted
        /// to the main thread, not waited for). False when the element has no Android view on the screen.
        /// Called on the main thread.
        /// </summary>
        public static bool SendTouch(VisualElement element, TimeSpan hold) =>
            GetRenderer(element)?.View is AView view && AndroidDevice.Touch(view, 0.5f, 0.5f, hold);

        /// <summary>The screen is brought up to date once, on the main thread, after whatever changed it.</summary>
        private void Schedule()
        {
            if (_scheduled)
            {
                return;
            }

            _scheduled = true;
            AndroidDevice.MainThread.Post(_ => Update(), null);
        }

        private void Update()
        {
            _scheduled = false;
            var main = _application.MainPage;
            var modals = main?.Navigation.ModalStack ?? (IReadOnlyList<Page>)Array.Empty<Page>();
            // The page in front: the top modal page that is not a popup, else the main page.
            var covering = modals.Select((page, index) => (page, index)).LastOrDefault(m => !IsPopup(m.page));
            var front = covering.page ?? main;
            var pages = front == null ? new List<Page>() : Chain(front);
            var popups = modals.Skip(covering.page == null ? 0 : covering.index + 1).Where(IsPopup).ToList();

            // Containers tell when their current page changes.
            foreach (var container in pages.Where(page => page is IPageContainer<Page>))
            {
                Watch(container);
            }

            // Appearing and Disappearing, as the Android platform sends them (popups get theirs from their navigation).
            foreach (var gone in Enumerable.Reverse(_appeared).Where(page => !pages.Contains(page)))
            {
                ((IPageController)gone).SendDisappearing();
            }

            var appeared = _appeared;
            _appeared = pages;
            foreach (var come in pages.Where(page => !appeared.Contains(page)))
            {
                ((IPageController)come).SendAppearing();
            }

            // The pages are laid out on the screen, then each element on screen gets its renderer.
            var density = AndroidDevice.Display.Density;
            var screen = new Rectangle(0, 0, AndroidDevice.Display.WidthPixels / density, AndroidDevice.Display.HeightPixels / density);
            var shown = new List<(VisualElement Element, VisualElement Parent)>();
            foreach (var page in (front == null ? Array.Empty<Page>() : new[] { front }).Concat(popups))
            {
                // A container's page in front fills the screen too, as the container's renderer lays it out.
                foreach (var laidOut in new[] { page, Chain(page).Last() }.Where(p => p.Bounds != screen))
                {
                    laidOut.Layout(screen);
                }

                Collect(page is IPageContainer<Page> ? Chain(page).Last() : page, null, shown);
            }

            var wanted = shown.Select(s => s.Element).ToHashSet();
            // A collection that left the screen lets its item views go, as its renderer is disposed.
            foreach (var items in _items.Keys.Where(i => !wanted.Contains(i)).ToList())
            {
                foreach (var view in _items[items].Values)
                {
                    items.RemoveLogicalChild(view);
                }

                _items.Remove(items);
            }

            foreach (var element in _renderers.Keys.Where(e => !wanted.Contains(e)).Reverse().ToList())
            {
                Remove(element);
            }

            foreach (var (element, parent) in shown.Where(s => !_renderers.ContainsKey(s.Element)))
            {
                Add(element, parent);
            }
        }

        /// <summary>The page and, down through each container, its current page.</summary>
        private static List<Page> Chain(Page page)
        {
            var chain = new List<Page>();
            for (; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
            {
                chain.Add(page);
            }

            return chain;
        }

        /// <summary>Rg.Plugins.Popup's pages: on Android they show over the page beneath, which stays on screen.</summary>
        private static bool IsPopup(Page page)
        {
            for (var type = page.GetType(); type != null; type = type.BaseType)
            {
                if (type.FullName == "Rg.Plugins.Popup.Pages.PopupPage")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The element and its visual descendants, parents first; the items of items views and list views as their renderers make them.</summary>
        private void Collect(Element element, VisualElement parent, List<(VisualElement, VisualElement)> shown)
        {
            if (element is VisualElement visual)
            {
                shown.Add((visual, parent));
                parent = visual;
            }

            if (element is ItemsView items)
            {
                MakeItems(items);
            }

            IEnumerable<Element> children = ((IElementController)element).LogicalChildren;
            if (element is ListView list)
            {
                Watch(list);
                children = list.TemplatedItems;
            }
            else if (element is ViewCell cell)
            {
                children = cell.View == null ? Array.Empty<Element>() : new Element[] { cell.View };
            }

            foreach (var child in children.ToList())
            {
                Collect(child, parent, shown);
            }
        }

        /// <summary>
        /// The view of each item of the items view (each group's items when grouped), made from its
        /// template with the item as binding context and a logical child of the view, as the Android
        /// CollectionView renderer makes them; stacked at the view's width.
        /// </summary>
        private void MakeItems(ItemsView items)
        {
            Watch(items);
            if (!_items.TryGetValue(items, out var made))
            {
                _items[items] = made = new Dictionary<object, View>();
            }

            var grouped = items is GroupableItemsView { IsGrouped: true } groupable ? groupable : null;
            var wanted = new List<(object Item, DataTemplate Template)>();
            foreach (var item in items.ItemsSource ?? Array.Empty<object>())
            {
                if (grouped != null)
                {
                    Watch(item);
                    wanted.AddRange((item as IEnumerable ?? Array.Empty<object>()).Cast<object>().Select(child => (child, items.ItemTemplate)));
                }
                else
                {
                    wanted.Add((item, items.ItemTemplate));
                }
            }

            foreach (var gone in made.Keys.Except(wanted.Select(w => w.Item)).ToList())
            {
                items.RemoveLogicalChild(made[gone]);
                made.Remove(gone);
            }

            var y = 0d;
            foreach (var (item, template) in wanted)
            {
                if (item == null || template == null)
                {
                    continue;
                }

                if (!made.TryGetValue(item, out var view))
                {
                    view = template.SelectDataTemplate(item, items).CreateContent() as View;
                    if (view == null)
                    {
                        continue;
                    }

                    view.BindingContext = item;
                    made[item] = view;
                    items.AddLogicalChild(view);
                }

                if (items.Width > 0)
                {
                    var height = view.Measure(items.Width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
                    view.Layout(new Rectangle(0, y, items.Width, height));
                    y += height;
                }
            }
        }

        /// <summary>Brings the screen up to date when a container's current page, an items source or a list's items change.</summary>
        private void Watch(object watched)
        {
            if (!_watched.Add(watched))
            {
                return;
            }

            if (watched is INotifyPropertyChanged bindable)
            {
                bindable.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "CurrentPage" || e.PropertyName == ItemsView.ItemsSourceProperty.PropertyName
                        || e.PropertyName == VisualElement.WidthProperty.PropertyName || e.PropertyName == ListView.ItemsSourceProperty.PropertyName)
                    {
                        Schedule();
                    }
                };
            }

            if (watched is ItemsView items)
            {
                items.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == ItemsView.ItemsSourceProperty.PropertyName)
                    {
                        Watch(items.ItemsSource);
                    }
                };
                Watch(items.ItemsSource);
            }

            if (watched is ListView list)
            {
                ((INotifyCollectionChanged)list.TemplatedItems).CollectionChanged += (sender, e) => Schedule();
            }

            if (watched is INotifyCollectionChanged collection)
            {
                collection.CollectionChanged += (sender, e) => Schedule();
            }
        }

        /// <summary>
        /// The element's exported renderer (a plain view where none is), given the element, placed in
        /// its parent's view, and the provider of the element's effects.
        /// </summary>
        private void Add(VisualElement element, VisualElement parent)
        {
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, _activity) ?? new ElementView(_activity);
            renderer.SetElement(element);
            SetRenderer(element, renderer);
            _renderers[element] = renderer;
            var container = parent != null && _renderers.TryGetValue(parent, out var parentRenderer)
                ? parentRenderer.ViewGroup ?? parentRenderer.View as AViewGroup ?? _root
                : _root;
            container.AddView(renderer.View);
            element.EffectControlProvider = renderer as IEffectControlProvider ?? new EffectControlProvider(renderer);
        }

        /// <summary>The element's effects are detached, its view taken off the screen and its renderer disposed.</summary>
        private void Remove(VisualElement element)
        {
            var renderer = _renderers[element];
            _renderers.Remove(element);
            element.EffectControlProvider = null;
            renderer.View.Parent?.RemoveView(renderer.View);
            if (GetRenderer(element) == renderer)
            {
                SetRenderer(element, null);
            }

            renderer.Dispose();
        }

        /// <summary>Gives a renderer's platform effects its views: the container and the control.</summary>
        private sealed class EffectControlProvider : IEffectControlProvider
        {
            private readonly IVisualElementRenderer _renderer;

            public EffectControlProvider(IVisualElementRenderer renderer)
            {
                _renderer = renderer;
            }

            public void RegisterEffect(Effect effect)
            {
                if (effect is PlatformEffect platformEffect)
                {
                    platformEffect.SetContainer(_renderer.ViewGroup ?? _renderer.View as AViewGroup);
                    platformEffect.SetControl(_renderer.View);
                }
            }
        }
    }
}
