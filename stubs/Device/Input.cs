// The device's touch screen, its network and its own pickers, driven by commands read on standard
// input, one a line (README "Start the app"). Each command acts on the screen in front (the top modal
// page or popup, else the current page of the selected tab) on the main thread as a touch would,
// through Xamarin.Forms' controller interfaces, or through the platform's touch on a view that carries
// the app's own gestures or on a renderer's Android view; a command that finds nothing prints one line
// saying so. `pick` and `save` choose what the device's file picker and document picker answer the
// app's next request with; `network` sets the connection the device reports. A link the app opens
// that none of its activities takes is printed, as other apps would open it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidX.Core.Content;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

namespace DeviceStandIn
{
    internal static class Input
    {
        private const string Commands = "tap TEXT [N], hold TEXT [N], drag ID FROM TO, type HINT TEXT, toggle TEXT, tab TITLE, back, network wifi|cellular|none, pick FILE..., save FILE, share FILE, link URI";
        /// <summary>How long a finger stays down for a tap, and for a long press on an Android view (past its long-press timeout).</summary>
        private static readonly TimeSpan Press = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan LongPress = TimeSpan.FromMilliseconds(750);
        private static readonly object Gate = new object();
        private static string[] _picked;
        private static string _saved;

        /// <summary>The device's file picker, photo picker and document picker, which answer with what pick and save chose.</summary>
        public static void InstallPickers()
        {
            FilePicker.Handler = (options, multiple) => Task.FromResult(Picked(multiple));
            MediaPicker.PhotoHandler = () => Task.FromResult(Picked(false)?.FirstOrDefault());
            // The device's share sheet shows what the app shares.
            Share.Handler = request =>
            {
                Console.WriteLine("(shared: " + string.Join(" ", new[] { request.Title, (request as ShareTextRequest)?.Text, (request as ShareTextRequest)?.Uri,
                    (request as ShareFileRequest)?.File?.FullPath }.Where(part => !string.IsNullOrEmpty(part))) + ")");
                return Task.CompletedTask;
            };
            AndroidDevice.ExternalActivities = intent =>
            {
                if ((intent.Action == Intent.ActionGetContent || intent.Action == "android.intent.action.OPEN_DOCUMENT") && Take(ref _picked) is { } files)
                {
                    var uris = files.Select(file => FileProvider.GetUriForFile(Android.App.Application.Context, "device.files", new Java.IO.File(file))).ToList();
                    var data = new Intent().SetData(uris[0]);
                    data.ClipData = ClipData.NewRawUri("picked", uris[0]);
                    uris.Skip(1).ToList().ForEach(uri => data.ClipData.AddItem(new ClipData.Item(uri)));
                    return (Result.Ok, data);
                }

                if (intent.Action == Intent.ActionCreateDocument && Take(ref _saved) is { } saved)
                {
                    return (Result.Ok, new Intent().SetData(Android.Net.Uri.Parse(new Uri(saved).AbsoluteUri)));
                }

                if (intent.Action == Intent.ActionView && intent.Data != null)
                {
                    Console.WriteLine($"(opened: {intent.Data})");
                    return (Result.Ok, null);
                }

                Console.WriteLine($"(no app on the device takes {intent.Action} {intent.Data}; pick FILE or save FILE answers the next one)");
                return (Result.Canceled, null);
            };
        }

        /// <summary>Reads commands until standard input ends, each acted on as it comes.</summary>
        public static void Read(TextReader input)
        {
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    var said = Run(line.Trim());
                    if (said != null)
                    {
                        Console.WriteLine(said);
                    }
                }
            }) { IsBackground = true, Name = "input" }.Start();
        }

        private static string Run(string line)
        {
            var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return null;
            }

            var rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            switch (words[0])
            {
                case "pick" when rest.Length > 0:
                    var files = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Path.GetFullPath).ToArray();
                    var missing = files.FirstOrDefault(file => !File.Exists(file));
                    lock (Gate)
                    {
                        _picked = missing == null ? files : _picked;
                    }

                    return missing == null ? null : $"(no file {missing})";
                case "save" when rest.Length > 0:
                    lock (Gate)
                    {
                        _saved = Path.GetFullPath(rest);
                    }

                    return null;
                case "share" when rest.Length > 0:
                    return File.Exists(rest) ? Program.Share(Path.GetFullPath(rest)) : $"(no file {rest})";
                case "link" when rest.Length > 0:
                    return Program.Link(rest);
                case "network" when rest == "wifi" || rest == "cellular" || rest == "none":
                    AndroidDevice.MainThread.Send(_ => Network(rest), null);
                    return null;
                case "tap" when rest.Length > 0:
                case "hold" when rest.Length > 0:
                case "drag" when rest.Length > 0:
                case "type" when rest.Length > 0:
                case "toggle" when rest.Length > 0:
                case "tab" when rest.Length > 0:
                case "back" when rest.Length == 0:
                    string said = null;
                    AndroidDevice.MainThread.Send(_ => said = Act(words[0], rest), null);
                    return said;
                default:
                    return $"(no command {line}: {Commands})";
            }
        }

        /// <summary>Run on the main thread: a touch on the screen in front.</summary>
        private static string Act(string command, string rest)
        {
            var main = Application.Current?.MainPage;
            if (main == null)
            {
                return "(nothing on the screen)";
            }

            var shown = main.Navigation.ModalStack.LastOrDefault() ?? main;
            switch (command)
            {
                case "back" when AndroidDevice.Popups.LastOrDefault(window => window.Focusable) is { } window:
                    // A focusable popup window takes the back key, and is dismissed.
                    window.Dismiss();
                    return null;
                case "back" when shown is PopupPage popup:
                    // As Rg.Plugins.Popup does on Android: the popup's own handling, else the popup is closed.
                    if (!popup.SendBackButtonPressed())
                    {
                        PopupNavigation.Instance.RemovePageAsync(popup);
                    }

                    return null;
                case "back":
                    // The hardware back button: the pages' own handling, which pops the navigation page or the modal page.
                    return shown.SendBackButtonPressed() ? null : "(back: nothing to go back to; the app would go to the background)";
                case "tab":
                    var tabs = Screen.Chain(shown).OfType<TabbedPage>().FirstOrDefault();
                    var tab = tabs?.Children.FirstOrDefault(child => Same(child.Title, rest));
                    if (tab == null)
                    {
                        return $"(no tab {rest} on the screen)";
                    }

                    tabs.CurrentPage = tab;
                    return null;
                case "type":
                    return Type(Screen.Shown(shown).Where(s => s.View == null).Select(s => s.Element).ToList(), rest);
            }

            var text = rest;
            var n = 1;
            var last = rest.LastIndexOf(' ');
            if (command == "drag")
            {
                // The view's id name (or text), then where the finger goes down and where it is lifted, in % of its width.
                var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3 || !float.TryParse(words[^2], out var from) || !float.TryParse(words[^1], out var to))
                {
                    return "(drag ID FROM TO: FROM and TO in % of the view's width)";
                }

                text = string.Join(" ", words[..^2]);
                return Find(shown, text, 1).View is { } view && AndroidDevice.Touch(view, from / 100, to / 100, TimeSpan.FromMilliseconds(500))
                    ? null : $"(no Android view {text} on the screen)";
            }

            // A last word that is a number counts the matches, unless the whole text is shown ("Part 1").
            if (command != "toggle" && last > 0 && int.TryParse(rest.Substring(last + 1), out var count) && count > 0
                && !Screen.Shown(shown).Any(s => Same(s.Text, rest)))
            {
                text = rest.Substring(0, last).Trim();
                n = count;
            }

            var hit = Find(shown, text, n);
            if (hit.Element == null && hit.View == null)
            {
                return n == 1 ? $"(nothing on the screen shows {text})" : $"(no {n}. {text} on the screen)";
            }

            if (hit.View != null && command != "toggle")
            {
                // A renderer's Android view: the finger on it, as the view and those around it take touches.
                return AndroidDevice.Touch(hit.View, 0.5f, 0.5f, command == "hold" ? LongPress : Press) ? null : $"({text} has no view on the screen to touch)";
            }

            return command == "tap" ? Tap(hit.Element, text) : command == "hold" ? Hold(hit.Element, text) : Toggle(hit.Element, text);
        }

        /// <summary>
        /// The n-th element or renderer's Android view that shows the text; an image button or an image
        /// by its file name in brackets, an Android view also by its id name.
        /// </summary>
        private static (Element Element, string Text, Android.Views.View View) Find(Page shown, string text, int n) =>
            Screen.Shown(shown).Where(s => Same(s.Text, text) || ((s.Element is ImageButton || s.Element is Image) && s.View == null && Same(s.Text, "[" + text + "]"))
                    || (s.View != null && Same(AndroidDevice.IdName(s.View), text)))
                .Skip(n - 1).FirstOrDefault();

        private static string Tap(Element hit, string text)
        {
            switch (hit)
            {
                case VisualElement { IsEnabled: false }:
                case MenuItem { IsEnabled: false }:
                    return $"({text} is disabled)";
                case MenuItem item:
                    ((IMenuItemController)item).Activate();
                    return null;
                case Button button:
                    Click(button);
                    return null;
                case ImageButton button:
                    Click(button);
                    return null;
                case Switch toggled:
                    toggled.IsToggled = !toggled.IsToggled;
                    return null;
                case CheckBox box:
                    box.IsChecked = !box.IsChecked;
                    return null;
            }

            // The touch goes to the first element under it that takes touches, from the text outwards.
            Element child = null;
            for (var element = hit; element != null && !(element is Page); child = element, element = element.Parent)
            {
                if (element is Layout layout && child != null && Cover(layout, child) is { } cover)
                {
                    return Tap(cover, text);
                }

                if (element is View view)
                {
                    var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(tap => tap.NumberOfTapsRequired <= 1).ToList();
                    if (taps.Count > 0)
                    {
                        taps.ForEach(tap => tap.SendTapped(view));
                        return null;
                    }

                    if (view.Effects.Any(effect => effect is Bradano.RenreRix.Forms.Effects.GesturesEffect))
                    {
                        return Touch(view, Press) ? null : $"({text} has no view on the screen to touch)";
                    }
                }

                if (element is Cell cell && cell.Parent is ListView list)
                {
                    var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    if (!list.IsGroupingEnabled)
                    {
                        list.NotifyRowTapped(rows.IndexOf(cell), cell);
                        return null;
                    }

                    for (var group = 0; group < rows.Count; group++)
                    {
                        var row = rows.GetGroup(group).IndexOf(cell);
                        if (row >= 0)
                        {
                            list.NotifyRowTapped(group, row, cell);
                            return null;
                        }
                    }
                }

                if (element is SelectableItemsView items && child is View content && items.SelectionMode != SelectionMode.None && Screen.IsItem(content))
                {
                    if (items.SelectionMode == SelectionMode.Single)
                    {
                        items.SelectedItem = content.BindingContext;
                    }
                    else if (!items.SelectedItems.Contains(content.BindingContext))
                    {
                        items.SelectedItems.Add(content.BindingContext);
                    }

                    return null;
                }
            }

            return $"({text} takes no touch)";
        }

        private static void Click(IButtonController button)
        {
            button.SendPressed();
            button.SendReleased();
            button.SendClicked();
        }

        /// <summary>A button without text laid over the branch that holds the text (later, so above it, in the same cell).</summary>
        private static Button Cover(Layout layout, Element branch)
        {
            var children = layout.Children.ToList();
            return children.Skip(children.IndexOf(branch) + 1).OfType<Button>().FirstOrDefault(button =>
                button.IsVisible && button.IsEnabled && string.IsNullOrEmpty(button.Text) && button.ImageSource == null
                && (!(layout is Grid)
                    || (Grid.GetRow(button) < Grid.GetRow(branch) + Grid.GetRowSpan(branch) && Grid.GetRow(branch) < Grid.GetRow(button) + Grid.GetRowSpan(button)
                        && Grid.GetColumn(button) < Grid.GetColumn(branch) + Grid.GetColumnSpan(branch) && Grid.GetColumn(branch) < Grid.GetColumn(button) + Grid.GetColumnSpan(button))));
        }

        /// <summary>The view's own gestures, from the text outwards: the first long press of the app's gestures effect.</summary>
        private static string Hold(Element hit, string text)
        {
            for (var element = hit; element != null && !(element is Page); element = element.Parent)
            {
                var presses = (element as View)?.GestureRecognizers.OfType<Bradano.RenreRix.Forms.Gestures.LongPressGestureRecognizer>().ToList();
                if (presses?.Count > 0 && ((View)element).Effects.Any(effect => effect is Bradano.RenreRix.Forms.Effects.GesturesEffect))
                {
                    // Held past the longest press the view waits for.
                    var hold = TimeSpan.FromMilliseconds(presses.Max(press => press.MinimumPressDuration)) + Press;
                    return Touch((View)element, hold) ? null : $"({text} has no view on the screen to touch)";
                }
            }

            return $"({text} takes no long press)";
        }

        /// <summary>The device's network: the connection the connectivity services report from now on, with their change events.</summary>
        private static void Network(string connection)
        {
            var (type, profile) = connection == "wifi" ? (ConnectionType.WiFi, ConnectionProfile.WiFi) : (ConnectionType.Cellular, ConnectionProfile.Cellular);
            ((ConnectivityImplementation)CrossConnectivity.Current).SetConnectionTypes(connection == "none" ? new ConnectionType[0] : new[] { type });
            Connectivity.SetState(connection == "none" ? NetworkAccess.None : NetworkAccess.Internet, connection == "none" ? new ConnectionProfile[0] : new[] { profile });
        }

        /// <summary>
        /// The platform's touch on the element's Android view: down now, up after hold (the app's own
        /// gestures read it there); false when the element has no Android view.
        /// </summary>
        private static bool Touch(VisualElement element, TimeSpan hold) =>
            Xamarin.Forms.Platform.Android.Platform.SendTouch(element, hold);

        private static string Type(List<Element> shown, string rest)
        {
            var words = rest.Split(' ', 2);
            var hint = words[0] == "_" ? null : words[0].Replace('_', ' ');
            var text = words.Length > 1 ? words[1] : string.Empty;
            var fields = shown.Where(element => element is InputView && element is VisualElement { IsEnabled: true }
                && (hint == null || Same(Screen.Placeholder(element), hint))).ToList();
            if (fields.Count != 1)
            {
                return hint == null ? $"({fields.Count} text fields on the screen)" : $"(no text field {hint} on the screen)";
            }

            ((InputView)fields[0]).Text = text;
            switch (fields[0])
            {
                case Entry entry:
                    ((IEntryController)entry).SendCompleted();
                    break;
                case Editor editor:
                    ((IEditorController)editor).SendCompleted();
                    break;
                case SearchBar search:
                    ((ISearchBarController)search).OnSearchButtonPressed();
                    break;
            }

            return null;
        }

        /// <summary>The switch or check box in the row of the text: the nearest one in the layouts around it.</summary>
        private static string Toggle(Element hit, string text)
        {
            for (var row = hit.Parent; row != null && !(row is Page); row = row.Parent)
            {
                switch (Screen.Shown(row).Select(s => s.Element).FirstOrDefault(e => e is Switch || e is CheckBox))
                {
                    case Switch { IsEnabled: true } toggled:
                        toggled.IsToggled = !toggled.IsToggled;
                        return null;
                    case CheckBox { IsEnabled: true } box:
                        box.IsChecked = !box.IsChecked;
                        return null;
                    case VisualElement _:
                        return $"(the switch of {text} is disabled)";
                }
            }

            return $"(no switch in the row of {text})";
        }

        /// <summary>The picked files, copied as the picker copies them into the app's cache; null (cancelled) without pick.</summary>
        private static IEnumerable<FileResult> Picked(bool multiple)
        {
            var files = Take(ref _picked);
            if (files == null)
            {
                Console.WriteLine("(the file picker was cancelled; pick FILE... answers the next one)");
                return null;
            }

            return files.Take(multiple ? files.Length : 1).Select(file =>
            {
                var copy = Path.Combine(Directory.CreateDirectory(Path.Combine(Android.App.Application.Context.CacheDir.AbsolutePath, Guid.NewGuid().ToString("N"))).FullName, Path.GetFileName(file));
                File.Copy(file, copy);
                return new FileResult(copy);
            }).ToList();
        }

        private static T Take<T>(ref T answer)
            where T : class
        {
            lock (Gate)
            {
                var taken = answer;
                answer = null;
                return taken;
            }
        }

        private static bool Same(string shown, string text) =>
            shown != null && string.Equals(shown.Trim(), text, StringComparison.OrdinalIgnoreCase);
    }
}
