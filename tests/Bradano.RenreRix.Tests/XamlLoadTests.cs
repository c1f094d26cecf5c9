/*
 * Builds every XAML page and view of the Forms app on the Android test host and fails on any
 * exception raised while making or realising one. The test waits for the shared started app,
 * registers the device and file-picker services, and seeds the test server with publications and
 * videos. It then refreshes the catalog, installs a book and downloads a video. ViewModelsAsync
 * then walks the app's navigation to collect real view models, keyed either by the constructor
 * parameter type a page takes or by the page type itself. Create picks each page's smallest
 * constructor and fills it from that map. Realise walks the element tree and instantiates item,
 * empty-view, trigger, style and resource templates so their XAML is parsed too. Binding warnings
 * from the Forms log go to the test output instead of failing the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Home;
using Bradano.RenreRix.App.ViewModels.Images;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.Forms;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Droid;
using Bradano.RenreRix.Droid.Services;
using Splat;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.App.ViewModels.Sideloading;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.Services.UserData;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Xunit;
using Xunit.Abstractions;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// Every compiled page and view of the app (its XAML types) made as the app makes it, on the
    /// view models the app gives it, with its item templates and control templates realised. Run
    /// with the other tests of the started App, apart from the tests that share the content host.
    /// </summary>
    [Collection(nameof(FormsUiTests))]
    public class XamlLoadTests : IDisposable
    {
        /// <summary>
        /// The bound on every awaited step. A step that never finishes ends in a timeout rather
        /// than a hung test.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        private readonly ITestOutputHelper _output;

        public XamlLoadTests(ITestOutputHelper output)
        {
            _output = output;
            // Points the host the app downloads from at the shared test server for this test only;
            // Dispose removes the mapping.
            AndroidDevice.HostMap["app.cdn.example"] = AppLayerTests.Server.Value;
        }

        public void Dispose() => AndroidDevice.HostMap.TryRemove("app.cdn.example", out _);

        [Fact]
        public async Task EveryPageAndViewLoadsOnTheAppsViewModelsWithItsTemplates()
        {
            // The tab bar page from the started app, kept aside and realised after all other
            // types.
            var tabs = await FormsUiTests.Started.Value;
            // The platform's services that the pages resolve, registered as MainActivity registers them.
            var activity = new Activity();
            activity.SetContentView(new Android.Views.View(activity));
            AppDependencies.Resolver.RegisterConstant<IDevice>(new DeviceAndroid(activity));
            AppDependencies.Resolver.RegisterConstant<IFileSavePicker>(new FileSavePickerAndroid());
            var unit = AppServices.Get<IMepsUnit>();
            // Three publications are served: this one, which is installed later through its Bible
            // card; the book installed directly below; and one with no documents, which only has
            // to show up among Books.
            AppLayerTests.AddJwpub("xlb", 420, 1, 0,
                "INSERT INTO Document VALUES (1, 1001061019, 420, 1, 'Psalms', NULL, NULL, NULL), (2, 1001061020, 420, 1, 'Psalm 23', NULL, NULL, NULL);" +
                "INSERT INTO BibleBook VALUES (19, 1); INSERT INTO BibleChapter VALUES (19, 23, 2);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsLanguageIndex) VALUES (1, 2, 2, 'xlb_19_Ps_ASL_23.mp4', 'Psalm 23', 'xlb', 23, 420);" +
                "INSERT INTO DocumentMultimedia VALUES (1, 1, NULL, NULL), (2, 1, NULL, NULL);");
            var book = AppLayerTests.AddJwpub("xlk", 420, 2, 0, "INSERT INTO Document VALUES (1, 1102099301, 420, 13, 'Lesson 1', 'Lesson 1', NULL, NULL);");
            AppLayerTests.AddJwpub("xlr", 420, 2, 0, "");
            AppLayerTests.AddVideo("media/Bible/xlb_19_Ps_ASL_23_r240P.mp4", "Psalm 23", 3, 240);
            // Only "Card video" is downloaded below; "Streamed card" stays on the server.
            AppLayerTests.AddVideo("media/VideoOnDemand/Cards/Short/xlv_ASL_1_r240P.mp4", "Card video", 3, 240);
            AppLayerTests.AddVideo("media/VideoOnDemand/Cards/Short/xlv_ASL_2_r240P.mp4", "Streamed card", 3, 240);
            // The catalog update must finish before the install and the download, which look
            // things up in it.
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            await AppLayerTests.InstallAsync(book, new PublicationKey(420, "xlk", 0));
            var video = await AppLayerTests.DownloadAsync("Cards", "Card video");
            var viewModels = await ViewModelsAsync(unit, video);

            // XAML errors fail the test; bindings to members a view model lacks are told in its output.
            var failures = new List<string>();
            // Locked because the log listener may be called from threads other than the one adding
            // to or reading the list.
            var bindings = new List<string>();
            void Heard(string category, string message)
            {
                // Only the "Binding" category is kept; other log messages are ignored.
                if (category == "Binding")
                    lock (bindings)
                        bindings.Add(message);
            }

            var listener = new DelegateLogListener(Heard);
            Log.Listeners.Add(listener);
            try
            {
                // The tab bar is made once, by platform, and realised as the app shows it.
                foreach (var type in XamlTypes().Where(type => !type.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(ITabbedNavigationViewModel)))))
                {
                    // Each type is made and realised on the main thread. Exceptions are caught
                    // inside that call, so one broken type is recorded and the loop goes on to the
                    // next.
                    await Device.InvokeOnMainThreadAsync(() =>
                    {
                        try
                        {
                            // A fresh seen set per type, so every type's tree is walked in full
                            // even where it shares elements with another.
                            Realise(Create(type, viewModels), new HashSet<object>());
                        }
                        catch (Exception e)
                        {
                            // constructor.Invoke wraps a XAML error in TargetInvocationException;
                            // the inner exception is reported so the message names the real cause.
                            failures.Add($"{type.Name}: {(e as TargetInvocationException)?.InnerException ?? e}");
                        }
                    });
                }

                await Device.InvokeOnMainThreadAsync(() => Realise(tabs, new HashSet<object>()));

                // A coaching tip shown meanwhile (the first list of a publication type) is realised, then tapped away.
                for (var tip = await TipAsync(); tip != null; tip = await TipAsync())
                {
                    await Device.InvokeOnMainThreadAsync(() =>
                    {
                        Realise(tip, new HashSet<object>());
                        // Running every tap command in the tip is what dismisses it.
                        foreach (var tap in Descendants(tip).OfType<View>().SelectMany(view => view.GestureRecognizers).OfType<TapGestureRecognizer>())
                            tap.Command?.Execute(null);
                    });
                    // Gives the dismissed tip time to leave the modal stack before it is looked
                    // for again.
                    await Task.Delay(100);
                }
            }
            finally
            {
                // Removed in finally so that later tests in the collection do not keep adding to
                // this list.
                Log.Listeners.Remove(listener);
            }

            lock (bindings)
                bindings.Distinct().ToList().ForEach(_output.WriteLine);
            // The message lists every failing type on a line of its own.
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }

        /// <summary>
        /// Depth-first, each child before its own descendants.
        /// </summary>
        private static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => Enumerable.Prepend(Descendants(child), child));

        /// <summary>
        /// The topmost coaching tip on the modal stack, or null when none is shown.
        /// </summary>
        private static Task<Page> TipAsync() => Device.InvokeOnMainThreadAsync(() =>
            Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault(page => page is Forms.Pages.Coaching.CoachingTipLottiePage));

        /// <summary>
        /// The XAML types of the app assembly: the pages, views and popups XamlG made, and App itself.
        /// </summary>
        private static IEnumerable<Type> XamlTypes()
        {
            // Union merges the types carrying XamlFilePathAttribute with those named by the
            // assembly's XamlResourceIdAttribute and drops duplicates. Null types and Application
            // subclasses are excluded. Sorting by full name keeps the order stable from run to
            // run.
            var assembly = typeof(Forms.App).Assembly;
            return assembly.GetTypes().Where(type => type.GetCustomAttribute<XamlFilePathAttribute>() != null)
                .Union(assembly.GetCustomAttributes<XamlResourceIdAttribute>().Select(id => id.Type))
                .Where(type => type != null && !typeof(Xamarin.Forms.Application).IsAssignableFrom(type))
                .OrderBy(type => type.FullName);
        }

        /// <summary>
        /// The type made with the view model its constructor takes, or made bare and given the
        /// binding context the app gives it.
        /// </summary>
        private static object Create(Type type, IDictionary<Type, object> viewModels)
        {
            // The constructor with the fewest parameters wins. Defaults are used as they are;
            // every other parameter must match a key in viewModels exactly, or the throw is
            // recorded as that type's failure.
            var constructor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(parameter => parameter.HasDefaultValue ? parameter.DefaultValue
                : viewModels.TryGetValue(parameter.ParameterType, out var viewModel) ? viewModel
                : throw new InvalidOperationException($"no view model for {parameter.ParameterType.Name}")).ToArray();
            var made = constructor.Invoke(arguments);
            // Only a type made without arguments takes its binding context from the map, found
            // under the page's own type.
            if (arguments.Length == 0 && viewModels.TryGetValue(type, out var context))
            {
                ((BindableObject)made).BindingContext = context;
            }

            return made;
        }

        /// <summary>
        /// The view models each page is made with (by the type its constructor takes) and the
        /// binding contexts of the pages made bare (by the page's type), as the app makes them.
        /// </summary>
        private static async Task<Dictionary<Type, object>> ViewModelsAsync(IMepsUnit unit, IMediaItemViewModel video)
        {
            var roots = AppServices.Get<IRootNavigationViewModelGenerator>();
            var publications = AppServices.Get<IPublicationNavigationViewModelGenerator>();
            var media = AppServices.Get<IMediaNavigationViewModelGenerator>();
            var viewModels = new Dictionary<Type, object>();

            // The loaded view model is stored under T, the type the compiler infers at each call,
            // so a generator's declared return type becomes the key a page constructor asks for.
            async Task<T> Loaded<T>(T viewModel)
            {
                if (viewModel is IAsyncViewModel loadable)
                    await loadable.TryLoadingAsync().WaitAsync(Wait);
                viewModels[typeof(T)] = viewModel;
                return viewModel;
            }

            // Publications: Books (an installed book among them), downloaded, pending updates, a convention day, the book's contents.
            var publicationsRoot = await Loaded(roots.CreatePublicationsRoot());
            // Subscribed before the command runs, so the navigation it raises cannot be missed.
            var byType = publicationsRoot.NavigateToByType.FirstAsync().ToTask();
            ILaunchItemViewModel Item(string title) => publicationsRoot.ChildViewModels.SelectMany(group => group.ChildItems).SingleOrDefault(item => item.Title == title);
            // Groups load asynchronously; the poll ends once the Books launch item exists.
            await AppLayerTests.Until(() => Item(AppResources.pub_type_books) != null);
            await Item(AppResources.pub_type_books).SelectCommand.Execute().ToTask();
            var books = await Loaded(await byType.WaitAsync(Wait));
            // Waits until the empty publication's card appears, so the Books list has content when
            // it is realised.
            await AppLayerTests.Until(() => books.ChildViewModels.SelectMany(group => group).Any(card => card.Publication.Title == "Title xlr"));
            await Loaded(publications.CreateDownloaded());
            await Loaded(publications.CreatePendingUpdates());
            await Loaded(publications.CreateReleases(1, unit.GetLanguage(420)));
            var bookCard = await AppServices.Get<IPublicationCollection>().GetPublicationCardAsync(new PublicationKey(420, "xlk", 0));
            await Loaded(await publications.CreateToc(bookCard));

            // The Bible: installed through its card and made current, its books, a book's chapters.
            var bibles = await (await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).FindLanguage(420).FirstAsync()).PublicationTypes.FirstAsync();
            // A library card is made for the served xlb publication in the type with Id 1;
            // selecting it starts the install.
            var bibleItem = AppServices.Get<ILibraryItemViewModelGenerator>()
                .CreatePublicationCard((await bibles.Single(type => type.Id == 1).Publications.FirstAsync()).Single(bible => bible.KeySymbol == "xlb")).Publication;
            await bibleItem.Select.Execute().ToTask().WaitAsync(Wait);
            // Installation finishes in the background, so the card's state is polled until it
            // reads Installed.
            await AppLayerTests.Until(() => bibleItem.VisualState == LibraryItemVisualState.Installed);
            await AppServices.Get<IBibleService>().SetCurrentBibleAsync(new PublicationKey(420, "xlb", 0));
            var bible = roots.CreateBibleRoot();
            // The book's page is followed before the Bible loads, as the Bible's page follows it.
            var opened = bible.NavigateToBook.FirstAsync().ToTask();
            await Loaded(bible);
            await AppLayerTests.Until(() => bible.HasLoaded && bible.Title == "Title xlb");
            // Book number 19 matches the BibleBook row seeded for xlb.
            await bible.ChildViewModels.SelectMany(section => section.ChildViewModels).Single(bibleBook => bibleBook.BookNumber == 19).NavigateToBookCommand.Execute().ToTask().WaitAsync(Wait);
            await Loaded(await opened.WaitAsync(Wait));

            // Media: a category's videos, downloaded, pending updates; the video played.
            var mediaRoot = await Loaded(roots.CreateMediaRoot());
            var videos = mediaRoot.NavigateToVideos.FirstAsync().ToTask();
            // The media root is read through ICollectionViewModel<IListGroup>, and only launch
            // items in its groups are searched by title.
            ILaunchItemViewModel Category(string name) => ((ICollectionViewModel<IListGroup>)mediaRoot).ChildViewModels
                .SelectMany(group => group.OfType<ILaunchItemViewModel>()).SingleOrDefault(item => item.Title == name);
            await AppLayerTests.Until(() => Category("Cards") != null);
            await Category("Cards").SelectCommand.Execute().ToTask();
            await Loaded(await videos.WaitAsync(Wait));
            await Loaded(media.CreateDownloaded());
            await Loaded(media.CreatePendingUpdates());
            // Subscribed before Select, so the play request that selecting raises is caught; its
            // value is the player's view model.
            var played = video.PlayRequested.FirstAsync().ToTask();
            await video.Select.Execute().ToTask().WaitAsync(Wait);
            await Loaded(await played.WaitAsync(Wait));

            // Playlists: the video added to a new playlist, the playlist opened.
            var selector = await AppLayerTests.AddToPlaylistAsync(video);
            await selector.LoadChildrenAsync().WaitAsync(Wait);
            // The selector is keyed by the page type, so it serves only if PlaylistSelectorPage is
            // made without arguments.
            viewModels[typeof(Forms.Pages.Playlists.PlaylistSelectorPage)] = selector;
            viewModels[typeof(Forms.Pages.Viewer.ImageViewerPage)] = new ImageViewerViewModel("Card image", "xlv_ASL_1_sm.png", () => Task.FromResult(selector));
            var create = await selector.CreateNewPlaylistCommand.Execute().ToTask().WaitAsync(Wait);
            // A random six-character suffix keeps the name unique across runs sharing user data,
            // so the Single lookups below find just this playlist.
            create.PlaylistName = "Cards " + Guid.NewGuid().ToString("N").Substring(0, 6);
            await Loaded(await create.CreateCommand.Execute().ToTask().WaitAsync(Wait));
            var playlists = await Loaded(roots.CreatePlaylistsRoot());
            await AppLayerTests.Until(() => playlists.ChildViewModels.Any(item => item.Title == create.PlaylistName));
            var launch = playlists.ChildViewModels.Single(item => item.Title == create.PlaylistName);
            var playlistOpened = launch.NavigateTo.FirstAsync().ToTask();
            await launch.SelectCommand.Execute().ToTask().WaitAsync(Wait);
            var playlist = await Loaded(await playlistOpened.WaitAsync(Wait));
            await AppLayerTests.Until(() => playlist.ChildViewModels.Count == 1);
            // The playlist's single item, the video just added, is the context for
            // PendingImportPlaylistItemView.
            viewModels[typeof(Forms.Views.Playlists.PendingImportPlaylistItemView)] = playlist.ChildViewModels.Single();

            // Home, its expanded section and a language selector.
            var home = AppServices.Get<IHomeNavigationViewModelGenerator>().CreateHomeViewModel();
            viewModels[typeof(Forms.Pages.Home.HomePage)] = home;
            // The section page's context is whatever Navigate returns for What's New.
            viewModels[typeof(Forms.Pages.Home.ExpandedHomeSectionPage)] = await home.WhatsNew.Navigate.Execute().ToTask().WaitAsync(Wait);
            var languages = (await home.WhatsNew.Language.SelectLanguage.Execute().ToTask().WaitAsync(Wait)).Languages;
            await Loaded(languages);

            // The restore confirmation of a file that is no backup, and a sideloaded file.
            var notBackup = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
            File.WriteAllText(notBackup, "notes");
            var file = await AppServices.Get<IFileStorage>().GetFile(notBackup);
            viewModels[typeof(IRestoreConfirmViewModel)] = new RestoreConfirmViewModel(await AppServices.Get<IBackupRestoreService>().ValidateUserDataBackupAsync(file));
            await Loaded(new SideloadMediaViewModel(new List<IFile> { file }));
            return viewModels;
        }

        /// <summary>
        /// Realises what an element shows: its children, the items of its lists through their
        /// templates (on the list's own items, or bare when it has none), the control templates its
        /// triggers set and the templates in its resources.
        /// </summary>
        private static void Realise(object node, HashSet<object> seen)
        {
            // Non-elements and elements already walked end the recursion, which stops loops where
            // templates or children lead back to an element.
            if (node is not Element element || !seen.Add(element))
                return;

            if (element is VisualElement visual)
            {
                // Setters from the element's triggers and its style. A ControlTemplate set on
                // TemplatedView.ControlTemplateProperty is applied so the view builds it; any
                // other ElementTemplate value is realised with no item.
                foreach (var setter in visual.Triggers.SelectMany(Setters).Concat(visual.Style?.Setters ?? new List<Setter>()))
                {
                    if (setter.Value is ControlTemplate template && visual is TemplatedView templated && setter.Property == TemplatedView.ControlTemplateProperty)
                        templated.ControlTemplate = template;
                    else if (setter.Value is ElementTemplate other)
                        RealiseTemplate(other, null, visual, seen);
                }

                // Templates held in the element's resources are realised too, even when nothing on
                // screen uses them yet.
                foreach (var resource in visual.Resources?.Values ?? Enumerable.Empty<object>())
                    if (resource is ElementTemplate template)
                        RealiseTemplate(template, null, visual, seen);
            }

            switch (element)
            {
                case ViewCell cell:
                    Realise(cell.View, seen);
                    break;
                case ListView list:
                    // Reading TemplatedItems makes a cell for each item through the list's
                    // template.
                    foreach (var cell in list.TemplatedItems)
                        Realise(cell, seen);
                    break;
                case ItemsView items:
                    var grouped = items is GroupableItemsView { IsGrouped: true };
                    var shown = false;
                    // A null ItemsSource counts as empty. At most 3 entries are taken; when
                    // grouped, each gives a header and up to 3 items, so 3 headers and 9 item
                    // templates at most.
                    foreach (var entry in (items.ItemsSource ?? Array.Empty<object>()).Cast<object>().Take(3))
                    {
                        if (grouped)
                        {
                            RealiseTemplate(((GroupableItemsView)items).GroupHeaderTemplate, entry, items, seen);
                            foreach (var item in ((IEnumerable)entry).Cast<object>().Take(3))
                            {
                                RealiseTemplate(items.ItemTemplate, item, items, seen);
                                shown = true;
                            }
                        }
                        else
                        {
                            RealiseTemplate(items.ItemTemplate, entry, items, seen);
                            shown = true;
                        }
                    }

                    // With no items, the item template is still realised once without data, so its
                    // XAML is parsed anyway.
                    if (!shown)
                        RealiseTemplate(items.ItemTemplate, null, items, seen);
                    // The empty-view template gets the list's own binding context; an EmptyView
                    // that is no Element is skipped by Realise.
                    RealiseTemplate(items.EmptyViewTemplate, items.BindingContext, items, seen);
                    Realise(items.EmptyView, seen);
                    break;
            }

            // The children are copied first, so any change to them made while realising one cannot
            // break the enumeration.
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Realise(child, seen);
        }

        /// <summary>
        /// Only DataTrigger, Trigger and MultiTrigger give setters; every other trigger contributes
        /// none.
        /// </summary>
        private static IEnumerable<Setter> Setters(TriggerBase trigger) => trigger switch
        {
            DataTrigger data => data.Setters,
            Trigger plain => plain.Setters,
            MultiTrigger multi => multi.Setters,
            _ => Enumerable.Empty<Setter>(),
        };

        private static void RealiseTemplate(ElementTemplate template, object item, BindableObject container, HashSet<object> seen)
        {
            if (template is DataTemplateSelector selector)
            {
                // With an item, the selector picks one template for it. With none, every
                // DataTemplate-typed property of the selector is realised, so each alternative is
                // parsed. A null property value is skipped by the template?. check below.
                var chosen = item != null ? new[] { selector.SelectTemplate(item, container) }
                    : selector.GetType().GetProperties().Where(p => typeof(DataTemplate).IsAssignableFrom(p.PropertyType)).Select(p => (DataTemplate)p.GetValue(selector));
                foreach (var one in chosen)
                    RealiseTemplate(one, item, container, seen);
                return;
            }

            // A null template, or content that is no BindableObject, is skipped. The binding
            // context is set only when an item is given.
            if (template?.CreateContent() is BindableObject content)
            {
                if (item != null)
                    content.BindingContext = item;
                Realise(content, seen);
            }
        }
    }
}
