/*
 * Exercises the App layer's view models end to end on the services the app wires, with content
 * served from a temporary folder over a local HTTP server that stands behind the app's content
 * host name. Every test first calls AppLayer.Start, which wires the services once per process. It
 * then writes publication files and MP4s into the shared folder, brings the catalog up to date,
 * and drives view models through their commands and observables, polling with Until where results
 * arrive later. Navigation and dialog observables are turned into tasks before the command that
 * fires them runs, so an emission is not missed. The helpers at the end install, download, add to
 * playlists and build the content files that the tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Android.App;
using Bradano.Meps.FinderUriGenerator;
using MediaIdentifier = Bradano.Meps.FinderUriGenerator.Identifiers.MediaIdentifier;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.Projection;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Home;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.App.ViewModels.Sideloading;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.DataTransfer.Library;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.Services.UserData;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.ViewModels;
using Bradano.RenreRix.App.ViewModels.Interaction;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;
using Bradano.RenreRix.Servers;
using Newtonsoft.Json;
using Prism.Events;
using SQLite;
using Splat;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// The App layer's view models as its generators create them, on the services AppServices wires.
    /// </summary>
    [Collection("Network")]
    public class AppLayerTests : IGatekeeperClient, IDisposable
    {
        /// <summary>
        /// Bounds every WaitAsync in this file and the polling deadline in Until; a step that takes
        /// longer fails the test with a timeout.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Made once, when the type is first used, and shared by every test for the life of the
        /// process. Nothing clears it, so files an earlier test wrote stay listed in later
        /// catalogs, and each test uses key symbols of its own.
        /// </summary>
        private static readonly string _content = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Starts the server on first use only; it is internal so other test classes can reach the
        /// same server and folder.
        /// </summary>
        internal static readonly Lazy<Uri> Server = new Lazy<Uri>(() =>
        {
            // A listener bound to port 0 is given a free port by the operating system; it is
            // stopped at once so the port is free for the content server to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Serves the content folder on the probed port; the instance is not kept in a field.
            _ = new ContentServer(_content, port);
            return new Uri($"http://127.0.0.1:{port}");
        });

        /// <summary>
        /// The tests share one content folder, served as the app's content host while each runs, so
        /// the catalog the app keeps follows the folder's revisions; each test adds content of its own.
        /// A Publications root reloads on every catalog update, so a test disposes the roots it made.
        /// </summary>
        public AppLayerTests() => AndroidDevice.HostMap["app.cdn.example"] = Server.Value;

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so the host mapping
        /// is set and removed around each test; TryRemove does nothing if the key is already gone.
        /// </summary>
        public void Dispose() => AndroidDevice.HostMap.TryRemove("app.cdn.example", out _);

        /// <summary>
        /// The What's new and Teaching Toolbox sections read the catalog of the selected language,
        /// and can switch to another installed language.
        /// </summary>
        [Fact]
        public async Task HomeShowsTheNewPublicationsAndVideosOfItsLanguage()
        {
            // Only the first call in the process wires the services; later calls return the same
            // Tips instance.
            AppLayer.Start();
            // Language 420 names the file hn1_ASL.jwpub; type 4 with issue 0 is an undated
            // publication.
            AddJwpub("hn1", 420, 4, 0, "");
            // The folder under media is the category the test expects the video to be listed
            // under; the _ASL_ part gives its language.
            AddVideo("media/LatestAudioVideo/hnv_ASL_1_r720P.mp4", "New video", 10);
            AddVideo("media/TeachingToolbox/htt_ASL_1_r720P.mp4", "Toolbox video", 10);
            // The _E_ file is the language-0 copy, which the section should show only once English
            // is picked.
            AddVideo("media/LatestAudioVideo/hnv_E_1_r720P.mp4", "English video", 10);
            var home = AppServices.Get<IHomeNavigationViewModelGenerator>().CreateHomeViewModel();

            // Refreshing reads the folder's current revision, so the publication and videos
            // written above are listed.
            await home.RefreshCatalogs.Execute().ToTask().WaitAsync(Wait);

            // The sections read the refreshed media when the home page is made again.
            await Until(() => home.WhatsNew.Publications.Any(card => card.Publication.Title == "Title hn1"));
            // A fresh home view model is made so its sections read the media the refresh brought.
            home = AppServices.Get<IHomeNavigationViewModelGenerator>().CreateHomeViewModel();
            await Until(() => home.WhatsNew.Media.Any(card => card.MediaItem.Title == "New video"));
            await Until(() => home.TeachingToolbox.Media.Any(card => card.MediaItem.Title == "Toolbox video"));
            Assert.Equal(420, home.WhatsNew.Language.SelectedLanguage.LanguageId);
            // Navigate returns the full What's new page with its own publication and media lists.
            var all = await home.WhatsNew.Navigate.Execute().ToTask().WaitAsync(Wait);
            Assert.Equal("What's new", all.Title);
            // Media is a list of groups; Single requires exactly one group on that page.
            await Until(() => all.Publications.Count == 1 && all.Media.Single().Any(card => card.MediaItem.Title == "New video"));

            // Picking English (of an installed publication) in the section's language selector shows the English videos, then back.
            await InstallAsync(AddJwpub("hn2", 0, 4, 0, ""), new PublicationKey(0, "hn2", 0));
            // Language 0 is updated so its media are read; without this, English would be read as
            // it was before.
            await MediaCatalogUpdatedAsync(0);
            // Picks English and then 420, so the section ends on the language it started with.
            foreach (var language in new[] { 0, 420 })
            {
                // Each pass opens a new selector, because picking a language completes the
                // selector's command.
                var selector = await home.WhatsNew.Language.SelectLanguage.Execute().ToTask().WaitAsync(Wait);
                await selector.Languages.ChildViewModels.Single(choice => choice.LanguageId == language).Select.Execute().ToTask().WaitAsync(Wait);
                // Both the selected language and the listed media must match, since the id can
                // change before the media reload.
                await Until(() => home.WhatsNew.Language.SelectedLanguage.LanguageId == language
                    && home.WhatsNew.Media.Any(card => card.MediaItem.Title == (language == 0 ? "English video" : "New video")));
            }
        }

        /// <summary>
        /// The meetings section shows the workbook entry dated for a week and a message for a week
        /// that has none.
        /// </summary>
        [Fact]
        public async Task TheMeetingsSectionShowsThisWeeksWorkbookAndAnotherChosenWeek()
        {
            AppLayer.Start();
            // Goes back to this week's Monday: DayOfWeek counts Sunday as 0, so Wednesday (3)
            // gives (3+6)%7 = 2 days back and Sunday (0) gives 6 days back.
            var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            // One document and one dated text that spans Monday to Sunday of this week, each date
            // written as an eight-digit yyyyMMdd number.
            var workbook = AddJwpub("mwb", 420, 4, 0, "INSERT INTO Document VALUES (1, 1102099201, 420, 3, 'Songs and talks', 'Songs and talks', NULL, NULL);" +
                $"INSERT INTO DatedText VALUES (1, {monday:yyyyMMdd}, {monday.AddDays(6):yyyyMMdd});");
            // The catalog is updated first so the workbook is listed before it is installed from
            // the server.
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            await InstallAsync(workbook, new PublicationKey(420, "mwb", 0));
            var meetings = AppServices.Get<IHomeNavigationViewModelGenerator>().CreateMeetingsSection();
            // Returns null until the life-and-ministry item appears, so Until keeps polling rather
            // than failing.
            string Overview() => meetings.MeetingItems.SingleOrDefault(item => item.Title == AppResources.navigation_meetings_life_and_ministry)?.Overview;

            await Until(() => Overview() == "Songs and talks");
            var weeks = await meetings.SelectWeek.Execute().ToTask().WaitAsync(Wait);
            // The current week is expected to be the last week option and the one selected.
            Assert.Same(weeks.WeekOptions.Last(), weeks.SelectedWeek);
            // The first option is an earlier week with no dated text, so the item falls back to
            // the not-available message.
            await weeks.WeekOptions.First().Select.Execute().ToTask().WaitAsync(Wait);
            await Until(() => Overview() == AppResources.message_content_not_available);
        }

        /// <summary>
        /// Convention releases are reached from the Publications root, then a day, then that day's
        /// videos.
        /// </summary>
        [Fact]
        public async Task ConventionReleasesListTheirDaysAndADaysVideos()
        {
            AppLayer.Start();
            AddJwpub("cr", 420, 4, 0, "");
            // The ConvDay2 folder puts the video under convention day 2, the day picked below.
            AddVideo("media/ConvReleases/ConvDay2/crv_ASL_1_r240P.mp4", "Release video", 3, 240);
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            var root = AppServices.Get<IRootNavigationViewModelGenerator>().CreatePublicationsRoot();
            // Subscribed before loading and selecting, so the navigation the Select command raises
            // reaches this task.
            var launch = root.NavigateToReleases.FirstAsync().ToTask();
            await root.TryLoadingAsync().WaitAsync(Wait);
            // Selecting the launch item raises NavigateToReleases with the days page.
            await root.ChildViewModels.SelectMany(group => group.ChildItems).Single(item => item.Title == AppResources.label_convention_releases).SelectCommand.Execute().ToTask();

            var days = await launch.WaitAsync(Wait);
            // The prompt is answered once shown, as a dialog answers it.
            days.ConfirmConventionComplete.Delay(TimeSpan.FromMilliseconds(100)).Subscribe(confirm => confirm.ConfirmCommand.Execute().Subscribe());
            // As with the root, the next navigation is captured before the day item is selected.
            var releases = days.NavigateToReleases.FirstAsync().ToTask();
            await days.TryLoadingAsync().WaitAsync(Wait);
            // The day label carries a {number} placeholder, filled in here as 2 to find the item
            // for day 2.
            await days.ChildViewModels.Single().Single(item => item.Title == AppResources.label_convention_day.Replace("{number}", "2")).SelectCommand.Execute().ToTask();
            var day = await releases.WaitAsync(Wait);
            await day.TryLoadingAsync().WaitAsync(Wait);
            // The day page is one group of one media card, the video written under ConvDay2.
            Assert.Equal("Release video", ((IMediaCardViewModel)day.ChildViewModels.Single().Single()).MediaItem.Title);
            root.Dispose();
        }

        /// <summary>
        /// Covers the Publications pages: by type, periodical years, a failed download, install,
        /// open, the downloaded list and its sort, pending updates and delete.
        /// </summary>
        [Fact]
        public async Task PublicationsAreBrowsedByTypeAndYearDownloadedListedOpenedAndDeleted()
        {
            AppLayer.Start();
            // Type 13 on the document row is part of the schema's Document table; pb1 itself is
            // type 4.
            AddJwpub("pb1", 420, 4, 0, "INSERT INTO Document VALUES (1, 1102099001, 420, 13, 'Chapter 1', 'Chapter 1', NULL, NULL);");
            // Type 14 with a nonzero issue makes a dated periodical of this year. For year Y the
            // issue is Y*10000+100, and the file name ends in _ and Y*100+1.
            AddJwpub("pw", 420, 14, DateTime.UtcNow.Year * 10000 + 100, "");
            // The path is kept so the file can be broken below and deleted after the failing
            // download.
            var gone = AddJwpub("pf", 420, 4, 0, "");
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            // pf is listed, but its file no longer holds its database, so installing it fails.
            using (var zip = ZipFile.Open(gone, ZipArchiveMode.Update))
                zip.GetEntry("pf_ASL.db").Delete();
            // Made after the catalog update, so its first load already lists the three new
            // publications.
            var root = AppServices.Get<IRootNavigationViewModelGenerator>().CreatePublicationsRoot();
            // Each page the root can open is captured as a task before any item is selected.
            var byType = root.NavigateToByType.FirstAsync().ToTask();
            var years = root.NavigateToPeriodicalYears.FirstAsync().ToTask();
            var downloads = root.NavigateToDownloads.FirstAsync().ToTask();

            await root.TryLoadingAsync().WaitAsync(Wait);
            // Searches all groups' launch items by title and returns null when none matches, which
            // Until treats as not yet.
            ILaunchItemViewModel Item(string title) => root.ChildViewModels.SelectMany(group => group.ChildItems).SingleOrDefault(item => item.Title == title);
            await Until(() => Item(AppResources.pub_type_bradano) != null && Item(AppResources.pub_type_brochures_booklets) != null);
            // Selecting the periodicals type opens the years page rather than a list of cards.
            await Item(AppResources.pub_type_bradano).SelectCommand.Execute().ToTask();
            var periodicals = await years.WaitAsync(Wait);
            await periodicals.TryLoadingAsync().WaitAsync(Wait);
            // The only year listed is the current UTC year, which the pw manifest carries.
            Assert.Equal(DateTime.UtcNow.Year.ToString(), periodicals.ChildViewModels.Single().Single().Title);

            await Item(AppResources.pub_type_brochures_booklets).SelectCommand.Execute().ToTask();
            var books = await byType.WaitAsync(Wait);
            await books.TryLoadingAsync().WaitAsync(Wait);
            await Until(() => books.ChildViewModels.SelectMany(group => group).Any(card => card.Publication.Title == "Title pb1"));
            // A download that fails leaves the publication as it was, to be selected again.
            var failing = books.ChildViewModels.SelectMany(group => group).Single(card => card.Publication.Title == "Title pf").Publication;
            // Answers both dialogs the download can show, so Select does not wait on an unanswered
            // interaction.
            failing.Inform.RegisterHandler(inform => inform.SetOutput(Unit.Default));
            failing.Prompt.RegisterHandler(prompt => prompt.SetOutput(PromptOption.Yes));
            // Subscribed before Select so the Failed status for pf is not missed; the item key is
            // the publication key's string form.
            var failed = AppServices.Get<ILibraryInstallationService>().InstallationStatusUpdates
                .FirstAsync(update => update.Request.ItemKey == new PublicationKey(420, "pf", 0).ToString() && update.Status == InstallationStatus.Failed).ToTask();
            await failing.Select.Execute().ToTask().WaitAsync(Wait);
            await failed.WaitAsync(Wait);
            // The card goes back to NotInstalled once the failure is reported, polled because the
            // state change follows the status update.
            await Until(() => failing.VisualState == LibraryItemVisualState.NotInstalled);
            // The command can still run, so the user can try again.
            Assert.True(await failing.Select.CanExecute.FirstAsync());
            // Takes the broken file out of the shared folder.
            File.Delete(gone);

            var publication = books.ChildViewModels.SelectMany(group => group).Single(card => card.Publication.Title == "Title pb1").Publication;
            Assert.Equal(("Title pb1", LibraryItemVisualState.NotInstalled), (publication.Title, publication.VisualState));
            // Yes confirms the download prompt that the first Select of an uninstalled publication
            // shows.
            publication.Prompt.RegisterHandler(prompt => prompt.SetOutput(PromptOption.Yes));
            await publication.Select.Execute().ToTask().WaitAsync(Wait);
            await Until(() => publication.VisualState == LibraryItemVisualState.Installed);

            // Once the publication is installed, a second Select opens it instead of downloading,
            // raising NavigateToPublication.
            var toc = publication.NavigateToPublication.FirstAsync().ToTask();
            await publication.Select.Execute().ToTask().WaitAsync(Wait);
            Assert.Equal("Title pb1", (await toc.WaitAsync(Wait)).Title);

            await Item(AppResources.label_downloaded).SelectCommand.Execute().ToTask();
            var downloaded = await downloads.WaitAsync(Wait);
            await Until(() => downloaded.DownloadedItems.SelectMany(group => group).Any(card => card.Publication.Title == "Title pb1"));
            // The sort menu is a view model of options; picking the title option reorders
            // DownloadedItems.
            var sortMenu = await downloaded.ShowSortMenuCommand.Execute().ToTask().WaitAsync(Wait);
            await sortMenu.Options.Single(option => option.Text == AppResources.label_sort_title).Select.Execute().ToTask().WaitAsync(Wait);
            // Flattens every group's titles, in the order shown.
            string[] Titles() => downloaded.DownloadedItems.SelectMany(group => group).Select(card => card.Publication.Title).ToArray();
            // Holds once the list equals itself ordered by current culture without case, so it
            // passes only after the title sort took effect.
            await Until(() => Titles().Contains("Title pb1") && Titles().SequenceEqual(Titles().OrderBy(title => title, StringComparer.CurrentCultureIgnoreCase)));

            // A newer copy in the catalog lists the publication under pending updates.
            await Task.Delay(1000);
            // Writing pb1 again gives its manifest a new Timestamp, at least a second after the
            // first because of the delay above.
            AddJwpub("pb1", 420, 4, 0, "INSERT INTO Document VALUES (1, 1102099001, 420, 13, 'Chapter 1', 'Chapter 1', NULL, NULL);");
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            // The old root is disposed and a new one made, so the new root's first load sees the
            // updated catalog.
            root.Dispose();
            root = AppServices.Get<IRootNavigationViewModelGenerator>().CreatePublicationsRoot();
            var pending = root.NavigateToPendingUpdates.FirstAsync().ToTask();
            await root.TryLoadingAsync().WaitAsync(Wait);
            // Item reads the captured root variable, which now holds the new root.
            await Until(() => Item(AppResources.label_pending_updates) != null);
            await Item(AppResources.label_pending_updates).SelectCommand.Execute().ToTask();
            var updates = await pending.WaitAsync(Wait);
            await updates.TryLoadingAsync().WaitAsync(Wait);
            // The pending updates page lists pb1 because the catalog holds a copy newer than the
            // installed one.
            await Until(() => updates.ChildViewModels.SelectMany(group => group).Any(card => card.Publication.Title == "Title pb1"));

            // The same card view model is still used, so its menu deletes the installed copy.
            var menu = await publication.SelectMenu.Execute().ToTask().WaitAsync(Wait);
            await menu.Options.Single(option => option.Text == AppResources.action_delete).Select.Execute().ToTask().WaitAsync(Wait);
            await Until(() => publication.VisualState == LibraryItemVisualState.NotInstalled);
            // After deletion the publication collection has no card for the key.
            Assert.Null(await AppServices.Get<IPublicationCollection>().GetPublicationCardAsync(new PublicationKey(420, "pb1", 0)));
            root.Dispose();
        }

        /// <summary>
        /// A media category is browsed, a 240p copy is downloaded from a video that has two
        /// resolutions, then listed, sorted, played and deleted.
        /// </summary>
        [Fact]
        public async Task AVideoOfACategoryIsDownloadedAtTheChosenResolutionListedPlayedAndDeleted()
        {
            AppLayer.Start();
            // Story has a 240p and a 720p file; only the 240p one is expected to be downloaded.
            AddVideo("media/VideoOnDemand/Stories/Animals/mv_ASL_1_r240P.mp4", "Story", 5, 240);
            AddVideo("media/VideoOnDemand/Stories/Animals/mv_ASL_1_r720P.mp4", "Story", 5, 720);
            AddVideo("media/VideoOnDemand/Stories/Travel/mv_ASL_2_r240P.mp4", "Tale of a long journey", 5, 240);
            // The language is updated before the Media root is made, for the reason given on
            // MediaCatalogUpdatedAsync.
            await MediaCatalogUpdatedAsync();
            var root = AppServices.Get<IRootNavigationViewModelGenerator>().CreateMediaRoot();
            var videos = root.NavigateToVideos.FirstAsync().ToTask();
            var downloads = root.NavigateToDownloads.FirstAsync().ToTask();
            // The Media root's groups mix item types, so only launch items are searched; it
            // returns null until the category appears.
            ILaunchItemViewModel Item(string title) => ((ICollectionViewModel<IListGroup>)root).ChildViewModels
                .SelectMany(group => group.OfType<ILaunchItemViewModel>()).SingleOrDefault(item => item.Title == title);
            await Until(() => Item("Stories") != null);

            await Item("Stories").SelectCommand.Execute().ToTask();
            var stories = await videos.WaitAsync(Wait);
            await stories.TryLoadingAsync().WaitAsync(Wait);
            // The Stories page groups videos by subfolder; Animals holds a single card.
            var video = stories.ChildViewModels.Single(group => group.Title == "Animals").Single().MediaItem;
            Assert.Equal("Story", video.Title);
            var menu = video.ShowDownloadMenuRequested.FirstAsync().ToTask();
            await video.ShowDownloadMenu.Execute().ToTask().WaitAsync(Wait);
            var options = (await menu.WaitAsync(Wait)).Options;
            // Download options are matched by their leading text, the download action followed by
            // the resolution.
            await options.Single(option => option.Text.StartsWith($"{AppResources.action_download} 240p")).Select.Execute().ToTask().WaitAsync(Wait);
            // Track 1 of mv in language 420, the key the collection files the downloaded video
            // under.
            var key = new MediaKey.Builder { KeySymbol = "mv", MepsLanguage = 420, Track = 1, MediaType = MediaType.Video }.Build();
            // FrameHeight 240 confirms the chosen resolution was stored, not the 720p copy.
            await Until(() => AppServices.Get<IMediaCollection>().GetMediaCardAsync(key).Result is IVideoCard card && card.FrameHeight == 240);

            await DownloadAsync("Stories", "Tale of a long journey");
            await Item(AppResources.label_downloaded).SelectCommand.Execute().ToTask();
            var downloaded = await downloads.WaitAsync(Wait);
            // Title order first; the longer title makes the larger file, first by size.
            string[] Titles() => downloaded.DownloadedItems?.SelectMany(group => group).Select(item => item.MediaItem.Title).Where(title => title is "Story" or "Tale of a long journey").ToArray();
            // The default order is by title.
            await Until(() => Titles()?.SequenceEqual(new[] { "Story", "Tale of a long journey" }) == true);
            var sortMenu = await downloaded.ShowSortMenuCommand.Execute().ToTask().WaitAsync(Wait);
            await sortMenu.Options.Single(option => option.Text == AppResources.label_sort_largest_size).Select.Execute().ToTask().WaitAsync(Wait);
            // After sorting by largest size, the larger file is first.
            await Until(() => Titles()?.SequenceEqual(new[] { "Tale of a long journey", "Story" }) == true);

            // Selecting an installed video raises PlayRequested with a player view model.
            var player = video.PlayRequested.FirstAsync().ToTask();
            await video.Select.Execute().ToTask().WaitAsync(Wait);
            Assert.Equal("Story", (await player.WaitAsync(Wait)).Title);

            var more = video.ShowMoreMenuRequested.FirstAsync().ToTask();
            await video.ShowMoreMenu.Execute().ToTask().WaitAsync(Wait);
            // Picking Delete in the more menu removes the downloaded copy.
            await (await more.WaitAsync(Wait)).Options.Single(option => option.Text == AppResources.action_delete).Select.Execute().ToTask().WaitAsync(Wait);
            // The collection no longer has a card for the key once the delete finishes.
            await Until(() => AppServices.Get<IMediaCollection>().GetMediaCardAsync(key).Result == null);
        }

        /// <summary>
        /// One playlist is made from a video and found again by filter for a second video, then
        /// edited, played, reordered and deleted.
        /// </summary>
        [Fact]
        public async Task VideosAreAddedToANewAndAFoundPlaylistWhichIsEditedPlayedAndDeleted()
        {
            AppLayer.Start();
            // Durations of 4 and 6 seconds; the 4-second one is trimmed to 3 seconds below.
            AddVideo("media/VideoOnDemand/Trips/Day/plv_ASL_1_r240P.mp4", "Morning", 4, 240);
            AddVideo("media/VideoOnDemand/Trips/Day/plv_ASL_2_r240P.mp4", "Evening", 6, 240);
            // The tuple's items are awaited left to right, so the two downloads run one after the
            // other.
            var (morning, evening) = (await DownloadAsync("Trips", "Morning"), await DownloadAsync("Trips", "Evening"));

            // The add-to-playlist action raises a playlist selector for the video.
            var selector = await AddToPlaylistAsync(morning);
            var create = await selector.CreateNewPlaylistCommand.Execute().ToTask().WaitAsync(Wait);
            // A random six-hex-digit suffix keeps the name unique in the shared userdata, for
            // example Trip 3fa9c2.
            create.PlaylistName = "Trip " + Guid.NewGuid().ToString("N").Substring(0, 6);
            await create.CreateCommand.Execute().ToTask().WaitAsync(Wait);
            var playlists = (await AppServices.Get<IUserdataProvider>().Userdata.FirstAsync()).PlaylistCollection.Playlists;
            // The stored playlist list is read again on each poll until the new name appears.
            await Until(() => playlists.FirstAsync().Wait().Any(made => made.Name.FirstAsync().Wait() == create.PlaylistName));
            selector = await AddToPlaylistAsync(evening);
            await selector.LoadChildrenAsync().WaitAsync(Wait);
            // The first 7 characters are "Trip " and two hex digits, enough to narrow the list;
            // First is used because other playlists may still match.
            await selector.FilterListAsync(create.PlaylistName.Substring(0, 7)).WaitAsync(Wait);
            await selector.GroupedList.SelectMany(group => group.ChildItems).First(item => item.Title == create.PlaylistName).SelectCommand.Execute().ToTask().WaitAsync(Wait);

            var root = AppServices.Get<IRootNavigationViewModelGenerator>().CreatePlaylistsRoot();
            await root.TryLoadingAsync().WaitAsync(Wait);
            await Until(() => root.ChildViewModels.Any(item => item.Title == create.PlaylistName));
            var launch = root.ChildViewModels.Single(item => item.Title == create.PlaylistName);
            var opened = launch.NavigateTo.FirstAsync().ToTask();
            await launch.SelectCommand.Execute().ToTask().WaitAsync(Wait);
            var playlist = await opened.WaitAsync(Wait);
            await playlist.TryLoadingAsync().WaitAsync(Wait);
            // Items are listed in the order they were added.
            await Until(() => playlist.ChildViewModels.Select(item => item.Title).SequenceEqual(new[] { "Morning", "Evening" }));

            // Returns true when the rename is stored.
            Assert.True(await playlist.RenamePlaylistAsync("Renamed " + create.PlaylistName));
            var first = playlist.ChildViewModels[0];
            first.EndAction = PlaylistItemEndAction.Stop;
            // Trimming one second from the start of the 4-second video leaves 3 seconds, which the
            // poll below checks.
            first.Trim(TimeSpan.FromSeconds(1), null);
            await Until(() => first.IsTrimmed && first.Duration == TimeSpan.FromSeconds(3) && first.EndActionLabel == AppResources.action_playlist_end_stop);
            // Duplicate inserts a copy of the item next to it, giving Morning, Morning, Evening.
            await (await first.ShowMoreMenu.Execute().ToTask()).Options.Single(option => option.Text == AppResources.action_duplicate).Select.Execute().ToTask();
            await Until(() => playlist.ChildViewModels.Select(item => item.Title).SequenceEqual(new[] { "Morning", "Morning", "Evening" }));

            var play = playlist.PlayItem.FirstAsync().ToTask();
            // False plays in list order; true, below, shuffles.
            await playlist.PlayPlaylist.Execute(false).ToTask().WaitAsync(Wait);
            var player = (await play.WaitAsync(Wait)).Player;
            await Until(() => player.CurrentItem?.Title == "Morning");
            // The first item's end action is Stop: its end stops the player on it.
            player.IsPlaying = true;
            // Ending the first item triggers its Stop end action.
            await player.EndCurrentMedia.Execute().ToTask().WaitAsync(Wait);
            Assert.Equal((false, "Morning"), (player.IsPlaying, player.CurrentItem.Title));
            // Two next requests step from Morning through its copy to Evening.
            player.OnPlayerEvent(PlayerEvent.PlaylistNextVideoRequest);
            player.OnPlayerEvent(PlayerEvent.PlaylistNextVideoRequest);
            await Until(() => player.CurrentItem?.Title == "Evening");
            // One previous request steps back to the Morning copy.
            player.OnPlayerEvent(PlayerEvent.PlaylistPreviousVideoRequest);
            await Until(() => player.CurrentItem?.Title == "Morning");
            play = playlist.PlayItem.FirstAsync().ToTask();
            await playlist.PlayPlaylist.Execute(true).ToTask().WaitAsync(Wait);
            var shuffled = (await play.WaitAsync(Wait)).Player;
            // A shuffled start can begin on either title, so both are accepted.
            await Until(() => shuffled.CurrentItem?.Title is "Morning" or "Evening");

            // Moving a row reorders the stored playlist.
            playlist.ChildViewModels.Move(2, 0);
            // The stored playlist is found under its renamed name, confirming the rename was
            // saved.
            var stored = (await (await AppServices.Get<IUserdataProvider>().Userdata.FirstAsync()).PlaylistCollection.Playlists.FirstAsync())
                .Single(made => made.Name.FirstAsync().Wait() == "Renamed " + create.PlaylistName);
            // Moving the last row to the top is written through to the stored items' order.
            await Until(() => stored.PlaylistItems.FirstAsync().Wait().Select(item => item.Label.FirstAsync().Wait()).SequenceEqual(new[] { "Evening", "Morning", "Morning" }));

            await playlist.DeletePlaylistAsync().WaitAsync(Wait);
            var again = AppServices.Get<IRootNavigationViewModelGenerator>().CreatePlaylistsRoot();
            await again.TryLoadingAsync().WaitAsync(Wait);
            // EndsWith covers both the original and the renamed name, since both end in the same
            // suffix.
            Assert.DoesNotContain(again.ChildViewModels, item => item.Title.EndsWith(create.PlaylistName));
        }

        /// <summary>
        /// A Bible edition is installed, opened by book and chapter, and its chapter video played
        /// with verse markers, shared, added to a playlist and switched with a second edition.
        /// </summary>
        [Fact]
        public async Task ABibleIsDownloadedOpenedByBookAndItsChapterPlayedWithItsVerseMarkers()
        {
            AppLayer.Start();
            var unit = AppServices.Get<IMepsUnit>();
            // The verse ids below are computed for this Bible edition, so the marker locations
            // match what the app looks up.
            var info = unit.GetBibleInfos().Single(bibleInfo => bibleInfo.Name == "NWTR");
            // Document 1 is the Psalms book and document 2 chapter 23. The book and chapter rows
            // tie book 19 and chapter 23 to them, and the video is linked to both. Each marker
            // lasts 50,000,000 ticks, which is 5 seconds at 100 ns per tick, and each is placed at
            // a verse.
            AddJwpub("nwt", 420, 1, 0,
                "INSERT INTO Document VALUES (1, 1001061019, 420, 1, 'Psalms', NULL, NULL, NULL), (2, 1001061020, 420, 1, 'Psalm 23', NULL, NULL, NULL);" +
                "INSERT INTO BibleBook VALUES (19, 1); INSERT INTO BibleChapter VALUES (19, 23, 2);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsLanguageIndex) VALUES (1, 2, 2, 'nwt_19_Ps_ASL_23.mp4', 'Psalm 23', 'nwt', 23, 420);" +
                "INSERT INTO DocumentMultimedia VALUES (1, 1, NULL, NULL), (2, 1, NULL, NULL);" +
                "INSERT INTO VideoMarker (VideoMarkerId, MultimediaId, Label, StartTimeTicks, DurationTicks) VALUES (1, 1, '23:1', 0, 50000000), (2, 1, '23:2', 50000000, 50000000);" +
                $"INSERT INTO VideoMarkerLocation VALUES (1, 2, 1, {unit.GetVerseId(info, 19, 23, 1)}), (2, 2, 2, {unit.GetVerseId(info, 19, 23, 2)});");
            // The file name is the multimedia FilePath with the _r240P resolution added, under the
            // Bible media folder.
            AddVideo("media/Bible/nwt_19_Ps_ASL_23_r240P.mp4", "Psalm 23", 10, 240);
            var catalog = await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync();
            await catalog.Update().ToTask().WaitAsync(Wait);
            // The publication types for language 420 are read from the updated catalog; type id 1
            // holds the Bibles.
            var types = await (await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).FindLanguage(420).FirstAsync()).PublicationTypes.FirstAsync();
            var bibles = await types.Single(type => type.Id == 1).Publications.FirstAsync();
            // The card is made straight from the catalog entry, with no page in between.
            var item = AppServices.Get<ILibraryItemViewModelGenerator>().CreatePublicationCard(bibles.Single(bible => bible.KeySymbol == "nwt")).Publication;
            // The first Select installs the Bible.
            await item.Select.Execute().ToTask().WaitAsync(Wait);
            await Until(() => item.VisualState == LibraryItemVisualState.Installed);
            var navigation = new List<Type>();
            // Records each navigation request the app raises from here on.
            AppServices.Get<IEventAggregator>().GetEvent<NavigationRequestEvent<Type>>().Subscribe(navigation.Add);
            // Once installed, Select asks to navigate to the Bible view, exactly once.
            await item.Select.Execute().ToTask().WaitAsync(Wait);
            Assert.Equal(typeof(IBibleViewModel), Assert.Single(navigation));

            var bible = AppServices.Get<IRootNavigationViewModelGenerator>().CreateBibleRoot();
            var opened = bible.NavigateToBook.FirstAsync().ToTask();
            await bible.TryLoadingAsync().WaitAsync(Wait);
            // Polled until the Bible has loaded the installed edition, whose title comes from the
            // manifest.
            await Until(() => bible.HasLoaded && bible.Title == "Title nwt");
            var psalms = bible.ChildViewModels.SelectMany(section => section.ChildViewModels).Single(book => book.BookNumber == 19);
            // Psalms has content because the installed edition has a chapter row for book 19.
            Assert.True(psalms.HasAvailableContent);
            await psalms.NavigateToBookCommand.Execute().ToTask().WaitAsync(Wait);
            var book = await opened.WaitAsync(Wait);
            await book.TryLoadingAsync().WaitAsync(Wait);
            // The book page lists one chapter, the only one the edition holds.
            var chapter = book.ChildViewModels.Single();

            var played = chapter.PlayRequested.FirstAsync().ToTask();
            await chapter.Select.Execute().ToTask().WaitAsync(Wait);
            var player = await played.WaitAsync(Wait);
            await player.MarkersViewModel.TryLoadingAsync().WaitAsync(Wait);
            // The markers load in order from the video's marker rows.
            Assert.Equal(new[] { "23:1", "23:2" }, player.MarkersViewModel.ChildViewModels.Select(marker => marker.Label));
            // Sharing the second marker opens a share prompt; the request carries a title and an
            // observable of null.
            var prompt = await player.MarkersViewModel.ChildViewModels[1].ShareLink
                .Execute(new SharePositionDialogRequest("Psalm 23", Observable.Return<string>(null))).ToTask().WaitAsync(Wait);
            var shared = prompt.SharePositionRequested.FirstAsync().ToTask();
            // Opting in lets Share raise the link.
            prompt.OptIn = true;
            await prompt.Share.Execute().ToTask().WaitAsync(Wait);
            // The second marker sits at book 19, chapter 23, verse 2, written as 19023002 in the
            // bible query parameter.
            Assert.Contains("bible=19023002", (await shared.WaitAsync(Wait)).LinkUri.Query);

            // Adding to a playlist lets the verses be picked first, then offers the playlists.
            var selector = player.SelectPlaylistRequested.FirstAsync().ToTask();
            await player.ShowAddToPlaylistAsync().WaitAsync(Wait);
            // Adding to a playlist first enters verse selection mode.
            Assert.True(player.IsInSelectionMode);
            // Accepting the selection raises the playlist selector captured above.
            player.SelectionAcceptCommand.Execute(null);
            var create = await (await selector.WaitAsync(Wait)).CreateNewPlaylistCommand.Execute().ToTask().WaitAsync(Wait);
            create.PlaylistName = "Psalm " + Guid.NewGuid().ToString("N");
            await create.CreateCommand.Execute().ToTask().WaitAsync(Wait);
            var playlists = (await AppServices.Get<IUserdataProvider>().Userdata.FirstAsync()).PlaylistCollection.Playlists;
            // The new playlist holds one item, the selected verses.
            await Until(() => playlists.FirstAsync().Wait().SingleOrDefault(made => made.Name.FirstAsync().Wait() == create.PlaylistName)?.PlaylistItems.FirstAsync().Wait().Count() == 1);

            // A second edition, once installed, is made the current Bible from the Bible's selector, then back
            // (the current Bible is a stored setting).
            await InstallAsync(AddJwpub("nwt2", 420, 1, 0, "INSERT INTO BibleBook VALUES (19, 1);"), new PublicationKey(420, "nwt2", 0));
            // Each pass opens the edition selector and picks an edition, ending on the first so
            // later tests see it as the current Bible.
            foreach (var title in new[] { "Title nwt2", "Title nwt" })
            {
                // A new selector is opened for each pick; its Languages list holds the installed
                // editions.
                var editions = (await bible.ShowLanguageSelectorCommand.Execute().ToTask().WaitAsync(Wait)).Languages;
                await editions.TryLoadingAsync().WaitAsync(Wait);
                await editions.SelectCommand.Execute(editions.ChildViewModels.Single(edition => edition.Publication.Title == title)).ToTask().WaitAsync(Wait);
                await Until(() => bible.Title == title);
            }
            // Choosing the current Bible again changes nothing.
            Assert.False(await AppServices.Get<IBibleService>().SetCurrentBibleAsync(new PublicationKey(420, "nwt", 0)));
        }

        /// <summary>
        /// A batch of sideloaded files reports each file's state, the success and failure messages,
        /// and the overall progress.
        /// </summary>
        [Fact]
        public async Task ABatchOfSideloadedFilesReportsEachFileAndTheTotals()
        {
            AppLayer.Start();
            // The publication lists a lesson video, sb_ASL_01.mp4, as track 1, so a sideloaded
            // file of that name can be matched to it.
            var jwpub = AddJwpub("sb", 420, 2, 0,
                "INSERT INTO Document VALUES (1, 1102099101, 420, 13, 'Lesson 1', 'Lesson 1', NULL, NULL);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsLanguageIndex) VALUES (1, 2, 2, 'sb_ASL_01.mp4', 'Lesson 1', 'sb', 1, 420);" +
                "INSERT INTO DocumentMultimedia VALUES (1, 1, NULL, NULL);");
            // Installed first so the sideloaded video has a publication to belong to.
            await InstallAsync(jwpub, new PublicationKey(420, "sb", 0));
            var folder = Directory.CreateTempSubdirectory().FullName;
            // A 3-second 426x240 MP4 whose name matches the publication's video with a resolution
            // added.
            File.WriteAllBytes(Path.Combine(folder, "sb_ASL_01_r240P.mp4"), MediaMetadataTests.Mp4("isom", 600, 600 * 3, 426, 240, "Lesson 1"));
            // A valid MP4 whose symbol no installed publication lists.
            File.WriteAllBytes(Path.Combine(folder, "zz_ASL_01_r240P.mp4"), MediaMetadataTests.Mp4("isom", 600, 600 * 3, 426, 240, "Other"));
            // Not a video file.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");
            var storage = AppServices.Get<IFileStorage>();
            var files = new List<IFile>();
            foreach (var name in new[] { "sb_ASL_01_r240P.mp4", "zz_ASL_01_r240P.mp4", "notes.txt" })
                files.Add(await storage.GetFile(Path.Combine(folder, name)));

            var batch = new SideloadMediaViewModel(files);
            await batch.TryLoadingAsync().WaitAsync(Wait);
            // Progress reaches 1.0 once every file has been handled.
            await Until(() => batch.Progress == 1.0);

            // One file succeeded; the failure message fills its {number} with 2.
            Assert.Equal((AppResources.message_file_success, AppResources.message_file_fail_multiple.Replace("{number}", "2")), (batch.SuccessMessage, batch.FailureMessage));
            // States follow the order the files were given: the matched video, then the other two.
            Assert.Equal(new[] { SideloadingState.Completed, SideloadingState.Failed, SideloadingState.Failed }, batch.ChildViewModels.Select(item => item.State));
            var key = new MediaKey.Builder { KeySymbol = "sb", MepsLanguage = 420, Track = 1, MediaType = MediaType.Video }.Build();
            // The matched video was added to the media collection under track 1 of sb.
            Assert.NotNull(await AppServices.Get<IMediaCollection>().GetMediaCardAsync(key));
            var closed = batch.SideloadingCompleted.FirstAsync().ToTask();
            await batch.FinalizeCommand.Execute().ToTask().WaitAsync(Wait);
            // Finalizing raises SideloadingCompleted, which a page uses to close.
            await closed.WaitAsync(Wait);
        }

        /// <summary>
        /// When importing into a playlist, files are added one at a time, and finalizing the batch
        /// stops any later file from starting.
        /// </summary>
        [Fact]
        public async Task FilesImportedIntoAPlaylistAreAddedOneAtATimeAndACancelStartsNoMore()
        {
            AppLayer.Start();
            var folder = Directory.CreateTempSubdirectory().FullName;
            var files = new List<IFile>();
            foreach (var name in new[] { "a.mp4", "b.mp4", "c.mp4" })
            {
                // The contents are only the file name; this test checks the order of add calls,
                // not the media.
                File.WriteAllText(Path.Combine(folder, name), name);
                files.Add(await AppServices.Get<IFileStorage>().GetFile(Path.Combine(folder, name)));
            }
            // Records each add call with a task that the test completes by hand.
            var adds = new List<(string Name, TaskCompletionSource<bool> Done)>();
            // The batch calls this for each file and waits on the returned task before going on;
            // the lock guards the list against the polling reads from the test thread.
            var batch = new SideloadMediaViewModel(files, file =>
            {
                lock (adds)
                {
                    adds.Add((file.Name, new TaskCompletionSource<bool>()));
                    return adds[^1].Done.Task;
                }
            });

            await batch.TryLoadingAsync().WaitAsync(Wait);
            // Only a.mp4 is started while its task is still pending.
            await Until(() => adds.Count > 0);
            Assert.Equal(new[] { "a.mp4" }, adds.Select(add => add.Name));
            // Completing the first add lets the batch start the second.
            adds[0].Done.SetResult(true);
            await Until(() => adds.Count > 1);
            Assert.Equal(new[] { "a.mp4", "b.mp4" }, adds.Select(add => add.Name));
            // Cancelled while b.mp4 is being added: it finishes, and c.mp4 is never started.
            await batch.FinalizeCommand.Execute().ToTask().WaitAsync(Wait);
            // Completes b.mp4's add after the batch has been finalized.
            adds[1].Done.SetResult(true);
            // Half a second gives a third add time to appear if one were started.
            await Task.Delay(500);
            Assert.Equal(2, adds.Count);
        }

        /// <summary>
        /// A finder link to a video plays the downloaded copy when there is one, and otherwise
        /// streams it, with no inform dialog shown.
        /// </summary>
        [Fact]
        public async Task AFinderLinkToAVideoPlaysTheInstalledCopyOrStreamsIt()
        {
            AppLayer.Start();
            AddVideo("media/VideoOnDemand/Links/Clips/flv_ASL_1_r240P.mp4", "Clip", 3, 240);
            AddVideo("media/VideoOnDemand/Links/Clips/flv_ASL_2_r240P.mp4", "Second clip", 3, 240);
            // Only track 1 is downloaded; track 2 is left for streaming.
            await DownloadAsync("Links", "Clip");
            var interactions = new DialogInteractionViewModel();
            var informed = new List<InformDialog>();
            // Each inform dialog is recorded, so the test can check none was shown.
            interactions.Inform.RegisterHandler(inform => { informed.Add(inform.Input); inform.SetOutput(Unit.Default); });
            // JustOnce answers any prompt, such as streaming without wifi, for this one time.
            interactions.Prompt.RegisterHandler(prompt => prompt.SetOutput(PromptOption.JustOnce));

            async Task<IPlayerViewModel> FollowAsync(int track)
            {
                // Builds the link for track 1 or 2 of flv in ASL.
                var link = FinderUriGenerator.CreateFinderUri((MediaIdentifier)new MediaIdentifier.Builder
                    { LanguageSymbol = "ASL", KeySymbol = "flv", Track = track, MediaType = Bradano.Meps.FinderUriGenerator.Identifiers.MediaType.Video });
                var request = await new FinderLinkHandler().TryHandleFinderLink(link).WaitAsync(Wait);
                // Subscribed before Load, which is what raises PlayVideo.
                var played = request.PlayVideo.FirstAsync().ToTask();
                // Load returns true when the link was handled with the given dialogs.
                Assert.True(await request.Load(interactions).WaitAsync(Wait));
                return await played.WaitAsync(Wait);
            }

            Assert.Equal("Clip", (await FollowAsync(1)).CurrentItem.Title);
            // The streamed item's title is the streaming label with {title} filled in.
            Assert.Equal(AppResources.label_streaming_media.Replace("{title}", "Second clip"), (await FollowAsync(2)).CurrentItem.Title);
            Assert.Empty(informed);
            // A link that is not a finder link gives no request.
            Assert.Null(await new FinderLinkHandler().TryHandleFinderLink(new Uri("https://www.publisher.example/other")));
        }

        [Fact]
        public async Task AFinderLinkInAnUnknownLanguageIsNotHandled()
        {
            AppLayer.Start();
            // QQQ is a locale the app has no language for, so neither a document link nor a verse
            // range link is handled.
            var document = new Uri("https://www.publisher.example/finder?wtlocale=QQQ&docid=1102015");
            var verses = new Uri("https://www.publisher.example/finder?wtlocale=QQQ&pub=nwt&bible=43003016-43003018");

            Assert.Null(await new FinderLinkHandler().TryHandleFinderLink(document).WaitAsync(Wait));
            Assert.Null(await new FinderLinkHandler().TryHandleFinderLink(verses).WaitAsync(Wait));
        }

        /// <summary>
        /// Installs a publication file from the content folder through the installation service and
        /// waits until it reports Installed.
        /// </summary>
        internal static async Task InstallAsync(string jwpub, PublicationKey key)
        {
            var library = AppServices.Get<ILibraryInstallationService>();
            // Subscribed before the request is queued so the Installed status cannot be missed.
            var installed = library.InstallationStatusUpdates
                .FirstAsync(update => update.Request.ItemKey == key.ToString() && update.Status == InstallationStatus.Installed).ToTask();
            // The URL uses the app's content host, which the host map sends to the local server;
            // only the file's name is used from the path.
            await library.EnqueueInstallationAsync(new InstallationRequest(key.ToString(), InstallationItem.Publication,
                new Uri("https://app.cdn.example/assets/publications/" + Path.GetFileName(jwpub))));
            await installed.WaitAsync(Wait);
        }

        /// <summary>
        /// A video of a media category, downloaded at 240p through its item as the media pages do.
        /// </summary>
        internal static async Task<IMediaItemViewModel> DownloadAsync(string category, string title)
        {
            // Brings the language up to date before making a root, since an earlier test's root
            // may already have taken the update.
            await MediaCatalogUpdatedAsync();
            var root = AppServices.Get<IRootNavigationViewModelGenerator>().CreateMediaRoot();
            var videos = root.NavigateToVideos.FirstAsync().ToTask();
            // Same launch-item search as in the media test, reading this helper's root.
            ILaunchItemViewModel Item(string name) => ((ICollectionViewModel<IListGroup>)root).ChildViewModels
                .SelectMany(group => group.OfType<ILaunchItemViewModel>()).SingleOrDefault(item => item.Title == name);
            await Until(() => Item(category) != null);
            await Item(category).SelectCommand.Execute().ToTask();
            var byType = await videos.WaitAsync(Wait);
            await byType.TryLoadingAsync().WaitAsync(Wait);
            // Single requires exactly one card with the title across all groups of the category
            // page.
            var video = byType.ChildViewModels.SelectMany(group => group).Single(card => card.MediaItem.Title == title).MediaItem;
            var menu = video.ShowDownloadMenuRequested.FirstAsync().ToTask();
            await video.ShowDownloadMenu.Execute().ToTask().WaitAsync(Wait);
            // First picks the first 240p option if more than one starts with that text.
            await (await menu.WaitAsync(Wait)).Options.First(option => option.Text.StartsWith($"{AppResources.action_download} 240p")).Select.Execute().ToTask().WaitAsync(Wait);
            // Returns once the item shows Installed.
            await Until(() => video.VisualState == LibraryItemVisualState.Installed);
            return video;
        }

        /// <summary>
        /// A Media root reloads its categories only when its own update check, a second after it is made, finds
        /// the catalog changed; one made by an earlier test may take that update first, so the catalog is brought
        /// up to date before a root is made. A language installed before is read as it is until updated.
        /// </summary>
        internal static Task MediaCatalogUpdatedAsync(int language = 420)
            => AppServices.Get<IRenviniaMediator>().UpdateLanguage(AppServices.Get<IMepsUnit>().GetLanguage(language)).ToTask();

        /// <summary>
        /// Opens a video's more menu, picks add to playlist, and returns the playlist selector it
        /// raises; both events are captured before the menu is opened.
        /// </summary>
        internal static async Task<IPlaylistSelectorViewModel> AddToPlaylistAsync(IMediaItemViewModel video)
        {
            var more = video.ShowMoreMenuRequested.FirstAsync().ToTask();
            var selector = video.SelectPlaylistRequested.FirstAsync().ToTask();
            await video.ShowMoreMenu.Execute().ToTask().WaitAsync(Wait);
            await (await more.WaitAsync(Wait)).Options.Single(option => option.Text == AppResources.action_add_to_playlist).Select.Execute().ToTask().WaitAsync(Wait);
            return await selector.WaitAsync(Wait);
        }

        /// <summary>
        /// Polls the condition every 50 ms until it holds, failing with "timed out" once Wait has
        /// passed.
        /// </summary>
        internal static async Task Until(Func<bool> condition)
        {
            // The deadline is fixed once; the check runs only when the condition does not hold, so
            // a condition that already holds never fails.
            var deadline = DateTime.UtcNow + Wait;
            while (!Holds(condition))
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Runs on the UI thread, as the app's pages make and drive their view models. ReactiveUI's main thread
        /// scheduler there is the UI thread's (in its test-runner mode each thread has one of its own), so a view
        /// model made or a command run there changes its lists on the UI thread only.
        /// </summary>
        internal static Task<T> OnUiThread<T>(Func<Task<T>> action)
        {
            // Continuations run off the posting thread, so code awaiting this task does not resume
            // inside the UI thread's callback.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Posted to the Android main thread's synchronization context; the state argument is
            // not used.
            AndroidDevice.MainThread.Post(async _ =>
            {
                try
                {
                    // Set on the UI thread before the action runs, so view models the action makes
                    // schedule their main-thread work there.
                    ReactiveUI.RxApp.MainThreadScheduler = new System.Reactive.Concurrency.SynchronizationContextScheduler(AndroidDevice.MainThread);
                    done.SetResult(await action());
                }
                catch (Exception ex)
                {
                    // A failure in the action reaches the caller through the task rather than the
                    // UI thread.
                    done.SetException(ex);
                }
            }, null);
            return done.Task;
        }

        /// <summary>A list read while the UI thread changes it throws ("Collection was modified"); it is read again.</summary>
        private static bool Holds(Func<bool> condition)
        {
            // Only InvalidOperationException is treated as not yet. That also covers Single or
            // First finding no match, so conditions written with Single simply keep polling; any
            // other exception fails the test.
            try
            {
                return condition();
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a video of the given length and height into the content folder at the relative
        /// path.
        /// </summary>
        internal static void AddVideo(string relative, string title, int seconds, uint height = 720)
        {
            var path = Path.Combine(_content, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The timescale is 600, so the duration is 600 times the seconds. The width is
            // height*16/9 in integer maths: 240 gives 426 and 720 gives 1280.
            File.WriteAllBytes(path, MediaMetadataTests.Mp4("isom", 600, (uint)(600 * seconds), height * 16 / 9, height, title));
        }

        /// <summary>
        /// A publication file of the content folder in the given language, made as MepsLayerTests makes one.
        /// </summary>
        internal static string AddJwpub(string symbol, int language, int type, int issue, string inserts)
        {
            // The language part is E for language 0 and ASL otherwise, and an issue adds _ and
            // issue/100. For example, ("hn1", 420, 4, 0) gives hn1_ASL and ("hn2", 0, ...) gives
            // hn2_E.
            var name = $"{symbol}_{(language == 0 ? "E" : "ASL")}{(issue > 0 ? "_" + issue / 100 : "")}";
            // Each database is built in its own temporary folder before it is zipped into the
            // content folder.
            var work = Directory.CreateTempSubdirectory().FullName;
            var db = Path.Combine(work, name + ".db");
            using (var connection = new SQLiteConnection(db))
            {
                // Runs the schema and the caller's inserts as one script; sqlite3_exec returns 0
                // on success, so any SQL error fails the test here.
                Assert.Equal(0, SQLitePCL.raw.sqlite3_exec(connection.Handle, File.ReadAllText(MepsLayerTests.FindSchema()) + inserts));
            }
            // The manifest's Timestamp is the time of writing, so rewriting a symbol gives a later
            // timestamp.
            var manifest = new JwpubManifest
            {
                Name = name + ".jwpub",
                Timestamp = DateTimeOffset.UtcNow,
                Publication = new PublicationManifest
                {
                    Filename = name + ".db", Symbol = symbol, Language = language, IssueId = issue, Year = DateTime.UtcNow.Year, PublicationType = type,
                    Title = "Title " + symbol, UndatedReferenceTitle = "Title " + symbol, BibleVersionForCitations = "NWTR", SchemaVersion = 8, MinPlatformVersion = 1,
                },
            };
            // Type 1 is given the Bible category as well.
            if (type == 1)
            {
                manifest.Publication.Categories.Add("Bible");
            }
            var file = Path.Combine(_content, "publications", name + ".jwpub");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // ZipArchiveMode.Create will not overwrite a file, so an earlier copy of the same name
            // is deleted first; File.Delete does nothing when there is none.
            File.Delete(file);
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // The database entry name matches the manifest's Filename.
                zip.CreateEntryFromFile(db, name + ".db");
                using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                writer.Write(JsonConvert.SerializeObject(manifest));
            }
            // Returns the path in the content folder, which InstallAsync uses for its file name.
            return file;
        }

        /// <summary>
        /// The settings page changes the end and start actions, locks and unlocks streaming over
        /// cellular, and backs up and restores userdata.
        /// </summary>
        [Fact]
        public async Task SettingsChangeTheEndAndStartActionsTheTogglesAndBackUpAndRestore()
        {
            AppLayer.Start();
            var preferences = AppServices.Get<IPlaylistPreferences>();
            // Made directly, with the services the app wires and a fixed version string for the
            // label check.
            var settings = new SettingsViewModel(DeviceOs.Android, "1.2.3", preferences, AppServices.Get<IProjectionPreferences>(),
                AppServices.Get<ICatalogSelector>(), AppServices.Get<IBackupRestoreService>(), AppServices.Get<ILibraryInstallationService>(),
                AppServices.Get<ISideloadAggregatorService>(), AppServices.Get<IFileStorage>(), AppServices.Get<IPreferences>());
            // Picks the fourth choice offered, which the test expects to be Repeat.
            settings.RequestDefaultEndAction.RegisterHandler(choice => choice.SetOutput(choice.Input[3]));
            // Picks the second choice offered, which the test expects to be Pause.
            settings.RequestStartAction.RegisterHandler(choice => choice.SetOutput(choice.Input[1]));
            string saved = null;
            // The created backup file is copied to its own temporary folder, and that path is kept
            // for the restore picker below.
            settings.BackupFileCreated.RegisterHandler(file =>
            {
                saved = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.renrerix");
                File.Copy(file.Input, saved);
                file.SetOutput(Unit.Default);
            });
            // The restore picker returns the copy saved above, so the restore reads this test's
            // backup.
            settings.SelecteRestoreLocation.RegisterHandler(pick => pick.SetOutput(new FileResult(saved)));

            Assert.Equal(EndAction.Repeat, await settings.ChangeDefaultEndAction.Execute().ToTask().WaitAsync(Wait));
            // The change is stored in the playlist preferences, not only shown.
            Assert.Equal(EndAction.Repeat, await preferences.DefaultEndAction.FirstAsync());
            Assert.Equal(StartAction.Pause, await settings.ChangeStartAction.Execute().ToTask().WaitAsync(Wait));
            Assert.Equal((settings.CurrentDefaultEndAction, settings.CurrentStartAction), ("Repeat", "Pause"));
            Assert.Equal("Version 1.2.3", settings.AppVersionLabel);

            settings.CanStreamOverCellular = false;
            // Turning the toggle off locks the gate; the test class implements the gatekeeper
            // client to read it.
            Assert.True(this.Gatekeeper().GetIsLocked("stream_over_cellular_gate_locked"));
            // Turned back on so other tests can stream.
            settings.CanStreamOverCellular = true;

            // A playlist made before the backup should be there after the restore.
            await (await AppServices.Get<IUserdataProvider>().Userdata.FirstAsync()).PlaylistCollection.CreatePlaylistAsync("Backed up");
            var restored = AppServices.Get<IBackupRestoreService>().UserdataChanged.FirstAsync().ToTask();
            // Skip(1) passes over the current userdata, so the task completes with the userdata
            // loaded after the restore.
            var reloaded = AppServices.Get<IUserdataProvider>().Userdata.Skip(1).FirstAsync().ToTask();
            await settings.CreateBackup.Execute().ToTask().WaitAsync(Wait);
            Assert.True(File.Exists(saved));
            await settings.RestoreBackup.Execute().ToTask().WaitAsync(Wait);
            await restored.WaitAsync(Wait);
            // The app reads the restored data from then on.
            Assert.Contains(await (await reloaded.WaitAsync(Wait)).PlaylistCollection.Playlists.FirstAsync(), playlist => playlist.Name.FirstAsync().Wait() == "Backed up");
            // The restore command is no longer reported as running once it has finished.
            Assert.False(settings.RestoreBackupIsRunning);
        }
    }

    /// <summary>
    /// The App layer's services as the App wires them: AppDependencies.Initialize (through AppServices), then
    /// the coaching tip presenter and projection preferences that App registers as it starts.
    /// </summary>
    internal static class AppLayer
    {
        /// <summary>
        /// ExecutionAndPublication lets one thread run the setup while any other callers wait for
        /// it, so the services are wired once even when tests run in parallel.
        /// </summary>
        private static readonly Lazy<Tips> Started = new Lazy<Tips>(() =>
        {
            AppServices.Start();
            var resolver = Locator.CurrentMutable;
            var tips = new Tips();
            // Registered as a constant, so every resolve gets this same instance and its Shown
            // list.
            resolver.RegisterConstant<ICoachingTipPresenter>(tips);
            // A lazy singleton, made on first resolve and then reused.
            resolver.RegisterLazySingleton<IProjectionPreferences>(() => new ProjectionPreferences());
            return tips;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Returns the tip presenter after the first call has wired the services.
        /// </summary>
        internal static Tips Start() => Started.Value;

        /// <summary>
        /// Stands in for the Forms coaching tip presenter: every tip is taken as shown.
        /// </summary>
        internal sealed class Tips : ICoachingTipPresenter
        {
            /// <summary>
            /// Collects each tip's payload in the order presented; the lock in PresentAsync guards
            /// it against calls from more than one thread.
            /// </summary>
            public List<object> Shown { get; } = new List<object>();

            /// <summary>
            /// Handlers are not stored, so Presented is never raised.
            /// </summary>
            public event EventHandler Presented { add { } remove { } }

            public Task<bool> PresentAsync<T>(ICoachingTip<T> coachingTip) where T : class
            {
                lock (Shown)
                    Shown.Add(coachingTip.PresentationPayload);
                // Completes at once with true, reporting every tip as shown.
                return Task.FromResult(true);
            }
        }
    }
}
