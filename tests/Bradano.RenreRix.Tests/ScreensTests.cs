/*
 * Drives the started Forms app through its home tab and checks what the screens show once the App
 * layer's content server holds new publications and videos. Each test adds files through
 * AppLayerTests, then works the UI on the main thread by refreshing, clicking buttons or running
 * gesture commands. It then polls with UntilTrue, Until or PlayerShownAsync until the expected
 * label or page appears, failing after sixty seconds. The constructor routes the placeholder
 * content host to the shared server and registers an Android device for the player page, and
 * Dispose removes the route. Tests that push pages pop the home tab back to its root and tap away
 * any coaching tip, so the next test in the collection starts from a bare home page.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Android.App;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Home;
using Bradano.RenreRix.Droid;
using Bradano.RenreRix.Forms;
using Splat;
using Bradano.RenreRix.Forms.Pages.Home;
using Bradano.RenreRix.Forms.Pages.Player;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Views.Library;
using Bradano.RenreRix.Forms.Views.Player;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.App.Services.Library;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;
using static Bradano.RenreRix.Tests.FormsUiTests;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// The screens as the app shows them (FormsUiTests' started app) on the App layer's content server.
    /// </summary>
    [Collection(nameof(FormsUiTests))]
    public class ScreensTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every polling loop in this class and for the first test's catalog
        /// update; past it UntilTrue and PlayerShownAsync fail with "timed out".
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        public ScreensTests()
        {
            // xUnit builds a new instance for each test, so this route is set before every test
            // and removed again by Dispose after it.
            AndroidDevice.HostMap["app.cdn.example"] = AppLayerTests.Server.Value;
            // The platform's device, which the player page reads, on an activity showing a view as the app's does.
            var activity = new Activity();
            activity.SetContentView(new Android.Views.View(activity));
            // Registered before any test pushes a player page, since that page resolves IDevice.
            AppDependencies.Resolver.RegisterConstant<IDevice>(new DeviceAndroid(activity));
        }

        /// <summary>
        /// TryRemove does nothing when the route is already gone, so disposing twice is harmless.
        /// </summary>
        public void Dispose() => AndroidDevice.HostMap.TryRemove("app.cdn.example", out _);

        /// <summary>
        /// True when any Label anywhere below the element has exactly this text; the comparison is
        /// exact, so "Title sc1" does not match "Title sc12". The tree is read on the main thread
        /// because the Forms elements belong to it.
        /// </summary>
        private static Task<bool> Shows(Element element, string text) =>
            OnMainThread(() => Descendants(element).OfType<Label>().Any(label => label.Text == text));

        /// <summary>
        /// Polls every 100 ms and returns at once, with no delay, when the first call is already
        /// true. The deadline is only checked after a false result, so a condition whose own await
        /// never finishes is not cut off here.
        /// </summary>
        private static async Task UntilTrue(Func<Task<bool>> condition)
        {
            // Fixed once before the loop, so the total wait never exceeds Wait however many rounds
            // run.
            var deadline = DateTime.UtcNow + Wait;
            while (!await condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// The player page once pushed; a coaching tip shown before the first stream is tapped away.
        /// </summary>
        private static async Task<PlayerPage> PlayerShownAsync(NavigationPage tab)
        {
            // One deadline covers all rounds, including the time spent tapping tips.
            var deadline = DateTime.UtcNow + Wait;
            PlayerPage player;
            // Reads the tab's current page on the main thread; any page that is not a PlayerPage,
            // such as a contents page still on top, counts as not yet shown.
            while ((player = await OnMainThread(() => tab.CurrentPage as PlayerPage)) == null)
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                // Tapping every round also catches a tip that appears after an earlier check.
                await TipTappedAwayAsync();
                await Task.Delay(100);
            }

            return player;
        }

        /// <summary>
        /// Takes the topmost CoachingTipLottiePage on the main page's modal stack and runs every
        /// tap command found in its views with a null parameter; when no tip is shown it runs
        /// nothing.
        /// </summary>
        private static Task TipTappedAwayAsync() => OnMainThread(() =>
        {
            var tip = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault(page => page is Forms.Pages.Coaching.CoachingTipLottiePage);
            // Only Xamarin.Forms TapGestureRecognizers with a command are run; recognizers with a
            // null command are skipped by the null-conditional call.
            foreach (var tap in tip == null ? Enumerable.Empty<TapGestureRecognizer>() : Descendants(tip).OfType<View>().SelectMany(view => view.GestureRecognizers).OfType<TapGestureRecognizer>())
                tap.Command?.Execute(null);
        });

        [Fact]
        public async Task HomeShowsTheWeeksWorkbookAndTheNewCardsAndSeeAllOpensTheFullList()
        {
            // The app is started once for the whole collection, and every test shares its tabs.
            var tabs = await Started.Value;
            // Days since Monday: DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives 2 on a
            // Wednesday (3) and 6 on a Sunday, whose Monday is the one before it.
            var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            // The dated text runs from this Monday to Sunday, so the workbook's document belongs
            // to the current week and the week selector can show it.
            var workbook = AppLayerTests.AddJwpub("mwb", 420, 4, 0, "INSERT INTO Document VALUES (1, 1102099201, 420, 3, 'Songs and talks', 'Songs and talks', NULL, NULL);" +
                $"INSERT INTO DatedText VALUES (1, {monday:yyyyMMdd}, {monday.AddDays(6):yyyyMMdd});");
            // Empty SQL: this publication only has to appear in the catalog as a new card.
            AppLayerTests.AddJwpub("sc1", 420, 4, 0, "");
            AppLayerTests.AddVideo("media/LatestAudioVideo/scv_ASL_1_r720P.mp4", "Screen video", 10);
            // The catalog must hold both new publications before the workbook can be installed and
            // before the refresh can list them.
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            // Only the workbook is installed; the other publication and the video remain cards of
            // remote items.
            await AppLayerTests.InstallAsync(workbook, new PublicationKey(420, "mwb", 0));
            // The first tab is the home tab, and its root page is the HomePage the assertions
            // inspect.
            var homeTab = await OnMainThread(() => (NavigationPage)tabs.Children[0]);
            var home = (HomePage)await OnMainThread(() => homeTab.RootPage);

            // Pulling to refresh brings the new catalog's cards.
            await OnMainThread(() => Descendants(home).OfType<RefreshView>().Single().IsRefreshing = true);
            // Both cards must be present, named as AddJwpub and AddVideo name them.
            await UntilTrue(async () => await Shows(home, "Title sc1") && await Shows(home, "Screen video"));

            // The meetings' week selector lists the weeks up to this one; this week shows its workbook.
            await OnMainThread(() => ((IButtonController)Descendants(home).OfType<Button>().Single(button => button.Text == AppResources.label_weeks)).SendClicked());
            // The week list ends with this week, so the last button in the open popups is taken to
            // be this week's.
            var thisWeek = await Until(() => PopupNavigation.Instance.PopupStack.SelectMany(popup => Descendants(popup)).OfType<Button>().LastOrDefault());
            await OnMainThread(() => ((IButtonController)thisWeek).SendClicked());
            // The workbook's document title shows only once this week is selected.
            await UntilTrue(() => Shows(home, "Songs and talks"));

            // What's new's "See all" opens the section's full list.
            await OnMainThread(() => ((IButtonController)Descendants(home).OfType<Button>().Where(button => button.Text == AppResources.action_see_all).Last()).SendClicked());
            // Waits until the pushed page is the expanded section page; until then the cast gives
            // null.
            var all = await Until(() => homeTab.CurrentPage as ExpandedHomeSectionPage);
            await UntilTrue(async () => await Shows(all, "Title sc1") && await Shows(all, "Screen video"));
            // Popping without animation brings the tab back to HomePage at once for the next test.
            await OnMainThread(() => homeTab.PopToRootAsync(false));
            // A coaching tip can open after the pop, so tips are tapped away until the modal stack
            // is empty.
            await UntilTrue(async () =>
            {
                await TipTappedAwayAsync();
                return await OnMainThread(() => !Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Any());
            });
        }

        [Fact]
        public async Task ABooksContentsListItsSectionsItemsAndAnItemOpensItsVideo()
        {
            var tabs = await Started.Value;
            // Two lessons, each linked to its own video, sit under two sections of the contents
            // view, one lesson per section.
            AppLayerTests.AddJwpub("sbk", 420, 4, 0,
                "INSERT INTO Document VALUES (1, 1102099301, 420, 13, 'Lesson 1', 'Lesson 1', NULL, NULL), (2, 1102099302, 420, 13, 'Lesson 2', 'Lesson 2', NULL, NULL);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsLanguageIndex) VALUES (1, 2, 3, 'sbk_ASL_01.mp4', 'Lesson 1', 'sbk', 1, 420), (2, 2, 3, 'sbk_ASL_02.mp4', 'Lesson 2', 'sbk', 2, 420);" +
                "INSERT INTO DocumentMultimedia VALUES (1, 1, NULL, NULL), (2, 2, NULL, NULL);" +
                "INSERT INTO PublicationViewItem VALUES (1, -1, 'Part 1', -1, 1, 0), (2, 1, 'Lesson 1', 1, 2, 0), (3, -1, 'Part 2', -1, 1, 0), (4, 3, 'Lesson 2', 2, 2, 0);" +
                "INSERT INTO PublicationViewSchema VALUES (1, 1), (2, 1);");
            // Only the first lesson's video is served, in 240p; the second lesson is displayed but
            // never opened.
            AppLayerTests.AddVideo("media/Books/sbk_ASL_1_r240P.mp4", "Lesson 1", 10, 240);
            var catalog = await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync();
            await catalog.Update().ToTask().WaitAsync(Wait);
            // The mediator is switched to language 420, the one the book and its video carry.
            await AppServices.Get<IRenviniaMediator>().UpdateLanguage(AppServices.Get<IMepsUnit>().GetLanguage(420)).ToTask().WaitAsync(Wait);
            // The catalog is read again instead of reusing catalog, so the lookup sees what the
            // update brought.
            var types = await (await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).FindLanguage(420).FirstAsync()).PublicationTypes.FirstAsync();
            // Publication type 4 is the type AddJwpub was given for the book.
            var books = await types.Single(type => type.Id == 4).Publications.FirstAsync();
            var book = AppServices.Get<ILibraryItemViewModelGenerator>().CreatePublicationCard(books.Single(pub => pub.KeySymbol == "sbk")).Publication;
            // Every prompt is answered Yes, so the download goes ahead without a dialog.
            book.Prompt.RegisterHandler(prompt => prompt.SetOutput(PromptOption.Yes));
            // The first Select downloads and installs the book.
            await book.Select.Execute().ToTask().WaitAsync(Wait);
            // Subscribed before the second Select, so the navigation that Select causes cannot be
            // missed.
            var opened = book.NavigateToPublication.FirstAsync().ToTask();
            // The second Select must not run before the book is installed, or it would not open
            // the contents.
            await UntilTrue(() => Task.FromResult(book.VisualState == LibraryItemVisualState.Installed));
            await book.Select.Execute().ToTask().WaitAsync(Wait);
            // The navigation yields the contents view model that the page is built from.
            var toc = await opened.WaitAsync(Wait);

            // The contents show the item of the selected section.
            var homeTab = await OnMainThread(() => (NavigationPage)tabs.Children[0]);
            // Pages are created on the main thread, as Forms requires.
            var page = await OnMainThread(() => new PublicationTocPage(toc));
            await OnMainThread(() => homeTab.PushAsync(page, false));
            // Queried afresh on each call because the grid can rebuild its item views when the
            // section changes.
            TocGridItemView Item() => Descendants(page).OfType<TocGridItemView>().FirstOrDefault(view => (view.BindingContext as IMediaItemViewModel)?.Title == "Lesson 1");
            await Until(Item);
            await UntilTrue(() => Shows(page, "Lesson 1"));

            // Choosing the second section shows its item.
            await OnMainThread(() => toc.ChildViewModels[1].SelectSectionCommand.Execute().Subscribe());
            await UntilTrue(() => Shows(page, "Lesson 2"));
            // Going back to the first section must bring its lesson back before the item is
            // tapped.
            await OnMainThread(() => toc.ChildViewModels[0].SelectSectionCommand.Execute().Subscribe());
            await UntilTrue(() => Shows(page, "Lesson 1"));

            // Touching the item opens its video.
            await OnMainThread(() => Item().GestureRecognizers.OfType<Forms.Gestures.TapGestureRecognizer>().Single().Invoke(Item()));
            // Any coaching tip shown before the first stream is tapped away while waiting for the
            // player.
            await PlayerShownAsync(homeTab);

            await OnMainThread(() => homeTab.PopToRootAsync(false));
            // Same cleanup as the other tests: wait until no modal page is left.
            await UntilTrue(async () =>
            {
                await TipTappedAwayAsync();
                return await OnMainThread(() => !Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Any());
            });
        }

        [Fact]
        public async Task AHomeCardsDownloadButtonShowsForAVideoNotOnTheDeviceAndItsMenuDownloadsIt()
        {
            var tabs = await Started.Value;
            // Only a 240p file exists, so the download menu has to offer 240p.
            AppLayerTests.AddVideo("media/LatestAudioVideo/sdc_ASL_1_r240P.mp4", "Card to download", 10, 240);
            var homeTab = await OnMainThread(() => (NavigationPage)tabs.Children[0]);
            var home = (HomePage)await OnMainThread(() => homeTab.RootPage);
            // Setting IsRefreshing starts the pull-to-refresh, which brings the new card.
            await OnMainThread(() => Descendants(home).OfType<RefreshView>().Single().IsRefreshing = true);
            await UntilTrue(() => Shows(home, "Card to download"));

            // The card of a video not on the device shows its download button; the button's menu offers the video's resolution.
            var card = await OnMainThread(() => Descendants(home).OfType<MediaItemView>().First(view => (view.BindingContext as IMediaCardViewModel)?.MediaItem.Title == "Card to download"));
            // The view model is kept so its state can be checked after the download.
            var video = await OnMainThread(() => ((IMediaCardViewModel)card.BindingContext).MediaItem);
            // The download button is found by its image; it returns null once the button is gone.
            ImageButton Download() => Descendants(card).OfType<ImageButton>().FirstOrDefault(button => (button.Source as FileImageSource)?.File == "download.png");
            var download = await Until(Download);
            await OnMainThread(() => ((IButtonController)download).SendClicked());
            // Matched by prefix because the option's text goes on after the opening parenthesis.
            var option = await Until(() => PopupNavigation.Instance.PopupStack.SelectMany(popup => Descendants(popup)).OfType<Button>()
                .FirstOrDefault(button => button.Text?.StartsWith(AppResources.action_download + " 240p (") == true));

            // Choosing it downloads the video: the card is installed and its download button gone.
            await OnMainThread(() => ((IButtonController)option).SendClicked());
            // Both must hold: the item is installed and its card no longer shows the download
            // button.
            await UntilTrue(async () => video.VisualState == LibraryItemVisualState.Installed && await OnMainThread(() => Download() == null));
        }

        [Fact]
        public async Task ThePlayerListsItsMarkersAndItsMenuSharesTheItemsLink()
        {
            var tabs = await Started.Value;
            AppLayerTests.AddVideo("media/LatestAudioVideo/spv_ASL_1_r720P.mp4", "Player video", 10);
            var homeTab = await OnMainThread(() => (NavigationPage)tabs.Children[0]);
            var home = (HomePage)await OnMainThread(() => homeTab.RootPage);
            await OnMainThread(() => Descendants(home).OfType<RefreshView>().Single().IsRefreshing = true);
            // The card must be on the home page before its view model is taken.
            await UntilTrue(() => Shows(home, "Player video"));
            var card = await OnMainThread(() => Descendants(home).OfType<MediaItemView>().Select(view => view.BindingContext).OfType<IMediaCardViewModel>()
                .First(shown => shown.MediaItem.Title == "Player video"));
            // Executing Select opens the player; the subscription starts the command, whose result
            // is not needed.
            card.MediaItem.Select.Execute().Subscribe();
            var player = await PlayerShownAsync(homeTab);
            var viewModel = (IPlayerViewModel)await OnMainThread(() => player.BindingContext);

            // The marker list shows the player's markers.
            var markers = await OnMainThread(() => Descendants(player).OfType<MarkerCollectionView>().Single());
            // The list is bound to the very collection of the player's markers view model, not a
            // copy.
            Assert.Same(viewModel.MarkersViewModel.ChildViewModels, await OnMainThread(() => markers.ItemsSource));
            Assert.IsType<MarkerDataTemplateSelector>(await OnMainThread(() => markers.ItemTemplate));

            // The player's menu shares the item's link.
            var before = Xamarin.Essentials.Share.LastRequest;
            // Activating the toolbar item opens the share popup.
            await OnMainThread(() => ((IMenuItemController)player.ToolbarItems.Single(tool => tool.Text == AppResources.action_share)).Activate());
            var share = await Until(() => PopupNavigation.Instance.PopupStack.SelectMany(popup => Descendants(popup)).OfType<Button>()
                .FirstOrDefault(button => button.Text == AppResources.action_open_in_share));
            await OnMainThread(() => ((IButtonController)share).SendClicked());
            // Passes only for a new request that is a text share carrying a non-null Uri.
            await UntilTrue(() => Task.FromResult(Xamarin.Essentials.Share.LastRequest != before && Xamarin.Essentials.Share.LastRequest is Xamarin.Essentials.ShareTextRequest { Uri: { } }));
            await OnMainThread(() => homeTab.PopToRootAsync(false));
            await UntilTrue(async () =>
            {
                await TipTappedAwayAsync();
                return await OnMainThread(() => !Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Any());
            });
        }
    }
}
