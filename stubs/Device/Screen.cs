// What the device's screen shows, as text: the tab titles (the selected one in brackets), the title
// of the page in front and the texts of the labels, buttons and list items on it that are visible;
// then the same for each dialog over it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Xamarin.Forms;

namespace DeviceStandIn
{
    internal static class Screen
    {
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
                var page = shown;
                while (page is TabbedPage || page is NavigationPage)
                {
                    if (page is TabbedPage tabs)
                    {
                        lines.Add("Tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? "[" + c.Title + "]" : c.Title)));
                        page = tabs.CurrentPage;
                    }
                    else
                    {
                        page = ((NavigationPage)page).CurrentPage;
                    }
                }

                lines.Add("Page: " + page?.Title);
                if (page != null)
                {
                    AddTexts(page, lines);
                }
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static void AddTexts(Element element, List<string> lines)
        {
            switch (element)
            {
                case VisualElement { IsVisible: false }:
                    return;
                case Label label:
                    Add(lines, label.Text ?? label.FormattedText?.ToString());
                    return;
                case Button button:
                    Add(lines, button.Text);
                    return;
                case TextCell cell:
                    Add(lines, cell.Text);
                    Add(lines, cell.Detail);
                    return;
                case ViewCell cell:
                    AddTexts(cell.View, lines);
                    return;
                case ListView list:
                    // The cells the list would show, made from its template as its renderer makes them.
                    foreach (var cell in list.TemplatedItems)
                    {
                        AddTexts(cell, lines);
                    }

                    return;
                case ItemsView items:
                    foreach (var item in items.ItemsSource ?? Array.Empty<object>())
                    {
                        var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                        if (template?.CreateContent() is Element content)
                        {
                            content.BindingContext = item;
                            AddTexts(content, lines);
                        }
                        else
                        {
                            Add(lines, item?.ToString());
                        }
                    }

                    return;
            }

            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                AddTexts(child, lines);
            }
        }

        private static void Add(List<string> lines, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                lines.Add("  " + text);
            }
        }
    }
}
