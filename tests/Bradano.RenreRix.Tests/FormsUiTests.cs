/*
 * Drives the app's Xamarin.Forms UI in-process. One App, built once in the order the device uses,
 * is shared by every test through Started, and each test awaits it before it touches a page. Every
 * read or change of a UI element goes through OnMainThread. Until repeats such a read until it
 * gives a non-null value or Wait runs out. Tests find controls by walking logical children with
 * Descendants and press them through Forms' controller interfaces instead of real input. The tests
 * share that App's modal stack and selected tab, so the collection keeps them from running in
 * parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Media.Forms;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Forms;
using Bradano.RenreRix.Forms.Pages;
using Bradano.RenreRix.Forms.Pages.Bible;
using Bradano.RenreRix.Forms.Pages.Home;
using Bradano.RenreRix.Forms.Pages.Media;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Resources;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.Services.Share;
using CommonServiceLocator;
using Prism.Events;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Xunit;
using XamarinForms = Xamarin.Forms.Forms;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// Its name matches the Collection attribute on FormsUiTests, and DisableParallelization keeps
    /// that collection from running at the same time as any other test collection.
    /// </summary>
    [CollectionDefinition(nameof(FormsUiTests), DisableParallelization = true)]
    public class FormsUiCollection
    {
    }

    /// <summary>
    /// The app as the device starts it: Xamarin.Forms, the app's services (AppDependencies), the
    /// platform's UI services, then App on the device's main thread. Run apart from the other tests,
    /// as App registers itself as the app's lifecycle.
    /// </summary>
    [Collection(nameof(FormsUiTests))]
    public class FormsUiTests
    {
        /// <summary>
        /// Upper bound for Until's polling and for awaiting dialog results, so a step that never
        /// happens fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The Lazy runs startup once per test process and hands every test the same task; if
        /// startup throws, the faulted task is kept and every later test that awaits it fails with
        /// the same exception.
        /// </summary>
        internal static readonly Lazy<Task<TabbedPageDroid>> Started = new Lazy<Task<TabbedPageDroid>>(async () =>
        {
            // Forms has to be initialised before Device or Application are used below.
            XamarinForms.Init(Android.App.Application.Context, null);
            // As MainActivity: the renderers' Init (it also takes ReactiveUI out of its test-runner mode, where
            // each thread has a main thread scheduler of its own), and ReactiveUI's main thread is the UI thread.
            PlayerFastRenderer.Init();
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(Android.App.AndroidDevice.MainThread);
            // Services start, and the platform's UI services are registered on
            // AppDependencies.Resolver, before App is constructed, so they already exist while it
            // builds its pages.
            AppServices.Start();
            AppDependencies.Resolver.RegisterConstant<IPopupService>(new PopupService());
            AppDependencies.Resolver.RegisterConstant<IDialogPresenter>(new DialogPresenter());
            AppDependencies.Resolver.RegisterConstant<IShare>(new XamarinEssentialsShare());
            // The device service wraps a newly created Activity, not a running one.
            AppDependencies.Resolver.RegisterConstant<IDevice>(new Bradano.RenreRix.Droid.DeviceAndroid(new Android.App.Activity()));
            // App is constructed on the main thread because it creates Forms pages and bindings.
            await OnMainThread(() => Application.Current = new Bradano.RenreRix.Forms.App());
            // MainPage may be set after the constructor returns, so the task polls for it; the
            // cast cannot fail because the read uses as and Until returns only non-null values.
            return (TabbedPageDroid)await Until(() => Application.Current.MainPage as TabbedPageDroid);
        });

        /// <summary>
        /// Both overloads run the delegate on the Forms main thread and complete with its result or
        /// its exception.
        /// </summary>
        internal static Task<T> OnMainThread<T>(Func<T> func) => Device.InvokeOnMainThreadAsync(func);

        internal static Task OnMainThread(Action action) => Device.InvokeOnMainThreadAsync(action);

        /// <summary>The value read on the main thread, once it is there.</summary>
        internal static async Task<T> Until<T>(Func<T> read) where T : class
        {
            // The clock starts before the first read, so a read that stays null gives up after
            // about Wait: about sixty seconds of reads, with 50 ms between them plus each
            // main-thread round trip.
            var start = DateTime.UtcNow;
            while (DateTime.UtcNow - start < Wait)
            {
                // Each read runs on the main thread, so it sees UI state without racing the UI
                // thread.
                var value = await OnMainThread(read);
                if (value != null)
                {
                    return value;
                }

                // The delay comes only after a null read, so a value that is already there is
                // returned without waiting.
                await Task.Delay(50);
            }

            throw new TimeoutException("Not shown in time.");
        }

        /// <summary>
        /// Walks depth first and yields each child before that child's own descendants; the element
        /// itself is not included.
        /// </summary>
        internal static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => Descendants(child).Prepend(child));

        /// <summary>
        /// Single throws when no button or more than one button has the text, so a missing or
        /// duplicated label fails the test right there.
        /// </summary>
        private static Button ButtonOf(Page page, string text) =>
            Descendants(page).OfType<Button>().Single(button => button.Text == text);

        /// <summary>
        /// Dialogs are pushed modally, so the newest one is last on the modal stack; Until waits
        /// until that stack has an entry.
        /// </summary>
        private static Task<Page> ShownDialogAsync() =>
            Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault());

        [Fact]
        public async Task DialogsShowOverTheMainPageAndAnswerWhatTheUserDid()
        {
            await Started.Value;

            var alert = Dialogs.AlertAsync("No internet", "Connect and try again.", "OK");
            var alertPage = await ShownDialogAsync();
            Assert.Contains(Descendants(alertPage).OfType<Label>(), label => label.Text == "Connect and try again.");
            // SendClicked takes the place of a tap; the alert's task should complete only after
            // it.
            await OnMainThread(() => ((IButtonController)ButtonOf(alertPage, "OK")).SendClicked());
            await alert.WaitAsync(Wait);
            // An empty modal stack shows that the alert removed itself after the click.
            Assert.Empty(await OnMainThread(() => Application.Current.MainPage.Navigation.ModalStack));

            // Accept follows the text-changed callback; the result carries the text and the button.
            var entry = Dialogs.EntryAsync(EntryDialog.Create().SetTitle("Rename").SetPlaceholder("Name")
                .SetAcceptButton("Rename").SetCancelButton("Cancel")
                .SetOnTextChanged(args => args.IsValid = !string.IsNullOrWhiteSpace(args.Value)));
            var entryPage = await ShownDialogAsync();
            var rename = ButtonOf(entryPage, "Rename");
            // The accept button is still disabled before any text is entered, and turns enabled
            // once the callback judges "Mix" valid because it is not blank.
            Assert.False(await OnMainThread(() => rename.IsEnabled));
            await OnMainThread(() => Descendants(entryPage).OfType<Entry>().Single().Text = "Mix");
            Assert.True(await OnMainThread(() => rename.IsEnabled));
            await OnMainThread(() => ((IButtonController)rename).SendClicked());
            var entered = await entry.WaitAsync(Wait);
            Assert.True(entered.Accepted);
            Assert.Equal("Mix", entered.Text);

            // The back button dismisses a confirm dialog: no button, not accepted.
            var confirm = Dialogs.ConfirmAsync(ConfirmDialog.Create().SetTitle("Delete").SetAcceptButton("OK").SetCancelButton("Cancel"));
            var confirmPage = await ShownDialogAsync();
            // The system back button is raised on the dialog page itself, with no button pressed.
            await OnMainThread(() => confirmPage.SendBackButtonPressed());
            var confirmed = await confirm.WaitAsync(Wait);
            Assert.True(confirmed.Dismissed);
            Assert.False(confirmed.Accepted);
        }

        [Fact]
        public async Task TheTabsOpenOnTheirViewModelsWithTheAppsResources()
        {
            var tabs = await Started.Value;

            var pages = await OnMainThread(() => tabs.Children.Cast<NavigationPage>().Select(tab => (tab.Title, Page: tab.RootPage)).ToList());
            // Tab order and titles are fixed; the page checks below index into this list by
            // position.
            Assert.Equal(new[] { "Home", "Bible", "Publications", "Media", "Playlists" }, pages.Select(page => page.Title));
            Assert.IsType<HomePage>(pages[0].Page);
            Assert.IsAssignableFrom<IHomeViewModel>(pages[0].Page.BindingContext);
            Assert.IsAssignableFrom<IBibleViewModel>(Assert.IsType<BiblePage>(pages[1].Page).BindingContext);
            Assert.IsAssignableFrom<IPublicationsLaunchViewModel>(Assert.IsType<PublicationsLaunchPage>(pages[2].Page).BindingContext);
            Assert.IsAssignableFrom<IMediaLaunchViewModel>(Assert.IsType<MediaLaunchPage>(pages[3].Page).BindingContext);
            Assert.IsAssignableFrom<IPlaylistsLaunchViewModel>(Assert.IsType<PlaylistsLaunchPage>(pages[4].Page).BindingContext);
            Assert.True(Application.Current.Resources.ContainsKey("ItemCardRowHeight"));
            // ResourceService reads the same app resources that Application.Current.Resources
            // holds; this checks the value of one colour.
            Assert.Equal(Color.FromHex("#121212"), ResourceService.Get<Color>("TextDefault"));
        }

        [Fact]
        public async Task ATabSwitchRequestSelectsItsTab()
        {
            var tabs = await Started.Value;

            // A tab switch is requested by publishing a view-model type on the aggregator's
            // NavigationRequestEvent; the tabbed page is expected to select the matching tab.
            ServiceLocator.Current.GetInstance<IEventAggregator>()
                .GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(IPlaylistsLaunchViewModel));

            // Until needs a reference type, so the check returns the page when its title matches
            // and null otherwise.
            await Until(() => tabs.CurrentPage?.Title == "Playlists" ? tabs.CurrentPage : null);

            ServiceLocator.Current.GetInstance<IEventAggregator>()
                .GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(IBibleViewModel));

            await Until(() => tabs.CurrentPage?.Title == "Bible" ? tabs.CurrentPage : null);
        }

        [Fact]
        public async Task APlaylistCreatedWithThePlusButtonAppearsOnThePlaylistsPage()
        {
            var tabs = await Started.Value;
            // A random suffix keeps the new playlist from matching one that is left over from
            // another run or test.
            var name = "Mix " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var playlistsTab = await OnMainThread(() => (NavigationPage)tabs.Children[4]);
            var playlists = (PlaylistsLaunchPage)await OnMainThread(() => playlistsTab.RootPage);
            // Raises Appearing the way showing the tab would, before the toolbar button is used.
            await OnMainThread(() => ((IPageController)playlists).SendAppearing());

            // The Playlists page has exactly one toolbar item, the plus button; activating it
            // should open the name dialog.
            await OnMainThread(() => ((IMenuItemController)playlists.ToolbarItems.Single()).Activate());
            var entry = await ShownDialogAsync();
            await OnMainThread(() => Descendants(entry).OfType<Entry>().Single().Text = name);
            await OnMainThread(() => ((IButtonController)ButtonOf(entry, AppResources.action_create)).SendClicked());

            // Creating the playlist pushes its page onto the Playlists tab's navigation stack.
            await Until(() => playlistsTab.CurrentPage as PlaylistPage);
            // The new item counts as shown once a view in the launch page is bound to an item view
            // model with that title.
            var shown = await Until(() => Descendants(playlists).FirstOrDefault(view => (view.BindingContext as IPlaylistsLaunchItemViewModel)?.Title == name));
            Assert.Contains(((IPlaylistsLaunchViewModel)playlists.BindingContext).ChildViewModels, item => item.Title == name);
        }
    }
}
