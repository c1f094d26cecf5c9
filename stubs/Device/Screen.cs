// What the device's screen shows, as text: the tab titles (the selected one in brackets), the title
// of the page in front, its toolbar items, and the texts of the labels, buttons, image buttons and
// images that take a tap (by their image file), text fields (their text, else their placeholder),
// switches and check boxes ([on]/[off], [x]/[ ]), list rows, collection items (with their group
// headers) and control templates' content on it that are visible, and the texts of the Android text
// views and the id names of the image buttons under an element's renderer (those of the renderer's own
// views, not of child elements' renderers) that are visible; then the same for each dialog over it,
// and the Android views of the popup windows shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;

namespace DeviceStandIn
{
    internal static class Screen
    {
        /// <summary>The views made from each collection's templates, by item and template, kept while they are shown.</summary>
        private static readonly ConditionalWeakTable<ItemsView, Dictionary<(object Item, DataTemplate Template), View>> Made =
            new ConditionalWeakTable<ItemsView, Dictionary<(object, DataTemplate), View>>();

        /// <summary>The views made for a collection's items (not its headers, footers or empty view).</summary>
        private static readonly ConditionalWeakTable<View, object> ItemViews = new ConditionalWeakTable<View, object>();

        /// <summary>Prints the screen whenever it has changed, until stopped.</summary>
        public static void Show(CancellationToken stop)
        {
            string shown = null;
            while (!stop.IsCancellationRequested)
            {
                string text = null;
                AndroidDevice.MainThread.Send(_ => text = Describe(Xamarin.Forms.Application.Current?.MainPage), null);
                if (text != shown)
                {
                    Console.WriteLine(text);
                    Console.WriteLine();
                    shown = text;
                }

                stop.WaitHandle.WaitOne(250);
            }
        }

        /// <summary>Read on the main thread: the main page, then each dialog over it.</summary>
        public static string Describe(Page mainPage)
        {
            if (mainPage == null)
            {
                return "(nothing on the screen)";
            }

            var lines = new List<string>();
            foreach (var shown in mainPage.Navigation.ModalStack.Prepend(mainPage))
            {
                var chain = Chain(shown).ToList();
                foreach (var tabs in chain.OfType<TabbedPage>())
                {
                    lines.Add("Tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? "[" + c.Title + "]" : c.Title)));
                }

                var page = chain.LastOrDefault(p => !(p is TabbedPage || p is NavigationPage));
                lines.Add("Page: " + page?.Title);
                var toolbar = chain.SelectMany(p => p.ToolbarItems).Select(item => item.Text).ToList();
                if (toolbar.Count > 0)
                {
                    lines.Add("Toolbar: " + string.Join(" | ", toolbar));
                }

                if (page != null)
                {
                    lines.AddRange(Walk(page).Where(s => !string.IsNullOrWhiteSpace(s.Text)).Select(s => "  " + s.Text));
                }
            }

            lines.AddRange(Popups().Where(s => !string.IsNullOrWhiteSpace(s.Text)).Select(s => "  " + s.Text));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>The page and, through tabbed and navigation pages, the pages in front within it.</summary>
        public static IEnumerable<Page> Chain(Page page)
        {
            while (page != null)
            {
                yield return page;
                page = page is TabbedPage tabs ? tabs.CurrentPage : (page as NavigationPage)?.CurrentPage;
            }
        }

        /// <summary>
        /// Read on the main thread: the visible elements with what each shows, in screen order, and
        /// the Android views under their renderers that show a text or have an id (with the element);
        /// for a page, the toolbar items of the pages in front first.
        /// </summary>
        public static IEnumerable<(Element Element, string Text, AView View)> Shown(Element element)
        {
            if (element is Page shown)
            {
                var chain = Chain(shown).ToList();
                var page = chain.LastOrDefault(p => !(p is TabbedPage || p is NavigationPage));
                return Popups().Concat(chain.SelectMany(p => p.ToolbarItems).Select(item => ((Element)item, item.Text, (AView)null))
                    .Concat(page == null ? Enumerable.Empty<(Element, string, AView)>() : Walk(page)));
            }

            return Walk(element);
        }

        /// <summary>The Android views of the popup windows over the app's window, the top one's first.</summary>
        private static IEnumerable<(Element Element, string Text, AView View)> Popups() =>
            Enumerable.Reverse(AndroidDevice.Popups).ToList().SelectMany(popup => Views(popup.ContentView, true)).Select(shown => ((Element)null, shown.Text, shown.View));

        /// <summary>Whether a view was made for one of a collection's items.</summary>
        public static bool IsItem(View view) => ItemViews.TryGetValue(view, out _);

        public static string Placeholder(Element field) => field switch
        {
            Entry entry => entry.Placeholder,
            Editor editor => editor.Placeholder,
            SearchBar search => search.Placeholder,
            _ => null
        };

        private static IEnumerable<(Element Element, string Text, AView View)> Walk(Element element)
        {
            IEnumerable<Element> children;
            if (element is VisualElement { IsVisible: true } drawn && Platform.GetRenderer(drawn)?.View is AView native)
            {
                foreach (var (text, view) in Views(native, true))
                {
                    yield return (element, text, view);
                }
            }

            switch (element)
            {
                case VisualElement { IsVisible: false }:
                    yield break;
                case Label label:
                    yield return (label, label.Text ?? label.FormattedText?.ToString(), null);
                    yield break;
                case Button button:
                    yield return (button, button.Text, null);
                    yield break;
                case ImageButton button:
                    yield return (button, button.Source is FileImageSource file ? "[" + Path.GetFileName(file.File) + "]" : null, null);
                    yield break;
                case Image image when image.GestureRecognizers.Any(gesture => gesture is TapGestureRecognizer || gesture is Bradano.RenreRix.Forms.Gestures.TapGestureRecognizer):
                    yield return (image, image.Source is FileImageSource picture ? "[" + Path.GetFileName(picture.File) + "]" : null, null);
                    yield break;
                case Switch toggled:
                    yield return (toggled, toggled.IsToggled ? "[on]" : "[off]", null);
                    yield break;
                case CheckBox box:
                    yield return (box, box.IsChecked ? "[x]" : "[ ]", null);
                    yield break;
                case InputView field:
                    yield return (field, string.IsNullOrEmpty(field.Text) ? Placeholder(field) : field.Text, null);
                    yield break;
                case TextCell cell:
                    yield return (cell, cell.Text, null);
                    yield return (cell, cell.Detail, null);
                    yield break;
                case ViewCell cell:
                    children = new[] { cell.View };
                    break;
                case ListView list:
                    // The cells the list would show, made from its template as its renderer makes them.
                    var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    children = list.IsGroupingEnabled
                        ? Enumerable.Range(0, rows.Count).Select(rows.GetGroup).SelectMany(group => new[] { group.HeaderContent }.Concat(group))
                        : rows;
                    break;
                case ItemsView items:
                    children = Items(items);
                    break;
                case Layout layout:
                    // A templated view's children are those of its control template.
                    children = layout.Children;
                    break;
                default:
                    children = ((IElementController)element).LogicalChildren;
                    break;
            }

            foreach (var child in children.Where(child => child != null).ToList())
            {
                foreach (var shown in Walk(child))
                {
                    yield return shown;
                }
            }
        }

        /// <summary>
        /// The visible views in an Android view, leaving out other elements' renderers, that show a text
        /// (a text view's, an image button's id name in brackets) or have an id.
        /// </summary>
        private static IEnumerable<(string Text, AView View)> Views(AView view, bool own)
        {
            if (view.Visibility != global::Android.Views.ViewStates.Visible || (!own && view is IVisualElementRenderer))
            {
                yield break;
            }

            if (view is global::Android.Widget.TextView label)
            {
                yield return (label.Text, view);
            }
            else if (view is global::Android.Widget.ImageButton && AndroidDevice.IdName(view) is { } name)
            {
                yield return ("[" + name + "]", view);
            }
            else if (view.Id != 0)
            {
                yield return (null, view);
            }

            var group = view as global::Android.Views.ViewGroup;
            for (var i = 0; i < (group?.ChildCount ?? 0); i++)
            {
                foreach (var shown in Views(group.GetChildAt(i), false))
                {
                    yield return shown;
                }
            }
        }

        /// <summary>
        /// A collection's header, its items (each group's header and footer around its items when it
        /// is grouped), or its empty view, and its footer: the views of its items and group headers
        /// that the platform made, the others made here from their templates once and parented to
        /// the collection.
        /// </summary>
        private static List<Element> Items(ItemsView items)
        {
            var made = Made.TryGetValue(items, out var before) ? before : new Dictionary<(object, DataTemplate), View>();
            var kept = new Dictionary<(object, DataTemplate), View>();
            var shown = new List<Element>();
            void AddMade(object item, bool isItem)
            {
                var content = ((IElementController)items).LogicalChildren.OfType<View>().FirstOrDefault(child => child.BindingContext == item);
                if (content != null)
                {
                    if (isItem)
                    {
                        ItemViews.AddOrUpdate(content, items);
                    }

                    shown.Add(content);
                }
            }

            void Add(object item, DataTemplate template)
            {
                template = template is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : template;
                if (item is View view || item == null || (template == null && !(item is string)))
                {
                    shown.Add(item as View);
                    return;
                }

                if (!made.TryGetValue((item, template), out var content))
                {
                    content = template?.CreateContent() as View ?? new Label { Text = item.ToString() };
                    content.BindingContext = item;
                    content.Parent = items;
                }

                kept[(item, template)] = content;
                shown.Add(content);
            }

            var structured = items as StructuredItemsView;
            Add(structured?.Header, structured?.HeaderTemplate);
            var source = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            foreach (var entry in source)
            {
                if (items is GroupableItemsView { IsGrouped: true } grouped)
                {
                    AddMade(entry, false);
                    foreach (var item in entry as IEnumerable ?? Array.Empty<object>())
                    {
                        AddMade(item, true);
                    }

                    Add(entry, grouped.GroupFooterTemplate);
                }
                else
                {
                    AddMade(entry, true);
                }
            }

            if (source.Count == 0)
            {
                Add(items.EmptyView, items.EmptyViewTemplate);
            }

            Add(structured?.Footer, structured?.FooterTemplate);
            Made.AddOrUpdate(items, kept);
            return shown;
        }
    }
}
