/*
 * Runs the app's view models inside the test process. Each test starts AppLayer, takes generators
 * from AppServices, and runs commands and interactions on the UI thread through the AppLayerTests
 * helpers. Until polls for list changes that arrive asynchronously. The constructor maps the CDN
 * host to the shared test server, and Dispose removes that mapping. PlaylistJobsUiTests instead
 * works on the started tab page of FormsUiTests: it sends page and button events on the main
 * thread and waits for the navigation stack to show the expected page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.ViewModels;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Home;
using Bradano.RenreRix.App.ViewModels.Interaction;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.App.ViewModels.Sideloading;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Pages.Settings;
using Bradano.RenreRix.Forms.Views.Playlists;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.UserData;
using CommonServiceLocator;
using Prism.Events;
using Xamarin.Forms;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// Playlists filled from files and played, a video shared to the app, a wrong file imported for a video:
    /// the view models as the generators make them, on the servers of <see cref="AppLayerTests"/>.
    /// </summary>
    [Collection("Network")]
    public class PlaylistJobsTests : IDisposable
    {
        /// <summary>
        /// Bounds each awaited step, so a hang fails the test instead of stalling it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Set for each test instance; the Network collection keeps these tests from running beside
        /// others in that collection.
        /// </summary>
        public PlaylistJobsTests() => AndroidDevice.HostMap["app.cdn.example"] = AppLayerTests.Server.Value;

        public void Dispose() => AndroidDevice.HostMap.TryRemove("app.cdn.example", out _);

        [Fact]
        public async Task FilesAddedToAnEmptyPlaylistAreListedAndPlayedInOrderOrShuffled()
        {
            AppLayer.Start();
            // The random suffix keeps this playlist apart from those made by other runs in the
            // same userdata.
            var playlist = await AppLayerTests.OnUiThread(async () =>
            {
                var root = AppServices.Get<IRootNavigationViewModelGenerator>().CreatePlaylistsRoot();
                await root.TryLoadingAsync().WaitAsync(Wait);
                var made = await root.CreatePlaylistAsync("Files " + Guid.NewGuid().ToString("N").Substring(0, 6)).WaitAsync(Wait);
                await made.TryLoadingAsync().WaitAsync(Wait);
                return made;
            });
            Assert.True(playlist.IsEmpty);

            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var name in new[] { "first.mp4", "second.mp4" })
            {
                var path = Path.Combine(folder, name);
                File.WriteAllBytes(path, MediaMetadataTests.Mp4("isom", 600, 600 * 3, 426, 240, name));
                // Each import gets a factory that opens the file, so the stream is created only
                // when the import reads it; the command must report true.
                Assert.True(await AppLayerTests.OnUiThread(() => playlist.ImportItem.Execute(new PlaylistItemImport(() => Task.FromResult<Stream>(File.OpenRead(path)), path, name, null)).ToTask().WaitAsync(Wait)));
            }

            // Rows added after the page loaded: no longer empty, and there is a next item.
            await AppLayerTests.Until(() => playlist.ChildViewModels.Count(item => !item.IsPendingImport) == 2 && playlist.ChildViewModels.Count == 2);
            Assert.Equal((false, true), (playlist.IsEmpty, playlist.CanSelectNext));
            var titles = playlist.ChildViewModels.Select(item => item.Title).ToArray();

            // PlayItem is subscribed before PlayPlaylist runs, so its single request is not
            // missed.
            async Task<IPlayerViewModel> PlayAsync(bool shuffle)
            {
                var play = playlist.PlayItem.FirstAsync().ToTask();
                await playlist.PlayPlaylist.Execute(shuffle).ToTask().WaitAsync(Wait);
                var player = (await play.WaitAsync(Wait)).Player;
                await AppLayerTests.Until(() => player.CurrentItem != null);
                return player;
            }

            var inOrder = await PlayAsync(false);
            Assert.Equal(titles[0], inOrder.CurrentItem.Title);
            // Simulates the player asking for the next video.
            inOrder.OnPlayerEvent(PlayerEvent.PlaylistNextVideoRequest);
            await AppLayerTests.Until(() => inOrder.CurrentItem?.Title == titles[1]);

            // Shuffled, the end of each item goes on to the next, whatever its end action.
            var shuffled = await PlayAsync(true);
            var first = shuffled.CurrentItem.Title;
            // The player is marked as playing before its end is signalled.
            shuffled.IsPlaying = true;
            await shuffled.EndCurrentMedia.Execute().ToTask().WaitAsync(Wait);
            await AppLayerTests.Until(() => shuffled.CurrentItem?.Title is string next && next != first);
            // Shuffle order is unknown, so the sorted titles are compared: each item plays once,
            // one after the other.
            Assert.Equal(titles.OrderBy(title => title), new[] { first, shuffled.CurrentItem.Title }.OrderBy(title => title));
            // The page's view model goes with the page, before the playlist is deleted.
            ((IDisposable)playlist).Dispose();
            await playlist.DeletePlaylistAsync().WaitAsync(Wait);
        }

        [Fact]
        public async Task AVideoSharedIntoTheTempFolderIsInstalledAndItsRowCompletes()
        {
            AppLayer.Start();
            // Adds the clip to the shared server's catalog, then waits until the app has taken the
            // updated catalog.
            AppLayerTests.AddVideo("media/VideoOnDemand/Shares/Clips/shv_ASL_1_r240P.mp4", "Shared clip", 3, 240);
            await AppLayerTests.MediaCatalogUpdatedAsync();
            // The Media tab lists the category once the app's media catalog holds it.
            var media = (ICollectionViewModel<IListGroup>)AppServices.Get<IRootNavigationViewModelGenerator>().CreateMediaRoot();
            await AppLayerTests.Until(() => media.ChildViewModels.SelectMany(group => group.OfType<ILaunchItemViewModel>()).Any(item => item.Title == "Shares"));
            // The device copies a shared file into the app's temporary folder; the sideloader deletes that copy.
            var path = Path.Combine(RenviniaFileStorage.TempFolderPath, "shv_ASL_1_r240P.mp4");
            File.WriteAllBytes(path, MediaMetadataTests.Mp4("isom", 600, 600 * 3, 426, 240, "Shared clip"));

            var batch = new SideloadMediaViewModel(new[] { await AppServices.Get<IFileStorage>().GetFile(path) });
            // SideloadingCompleted is subscribed before loading, so its first value is kept for
            // the final await.
            var closed = batch.SideloadingCompleted.FirstAsync().ToTask();
            await batch.TryLoadingAsync().WaitAsync(Wait);
            // A Progress of 1.0 means the batch's only file has been handled.
            await AppLayerTests.Until(() => batch.Progress == 1.0);

            Assert.Equal(SideloadingState.Completed, batch.ChildViewModels.Single().State);
            Assert.False(File.Exists(path));
            // After install, the media collection holds a card for this key.
            var key = new MediaKey.Builder { KeySymbol = "shv", MepsLanguage = 420, Track = 1, MediaType = MediaType.Video }.Build();
            Assert.NotNull(await AppServices.Get<IMediaCollection>().GetMediaCardAsync(key));
            // Finalizing closes the batch, which raises the completion awaited next.
            await batch.FinalizeCommand.Execute().ToTask().WaitAsync(Wait);
            await closed.WaitAsync(Wait);
        }

        [Fact]
        public async Task AFileThatIsNoVideoImportedForAHomeVideoIsTold()
        {
            AppLayer.Start();
            // The video has to reach home's What's New list, which the test waits for.
            AppLayerTests.AddVideo("media/LatestAudioVideo/wfv_ASL_1_r720P.mp4", "Import target", 3);
            await AppLayerTests.MediaCatalogUpdatedAsync();
            var home = AppServices.Get<IHomeNavigationViewModelGenerator>().CreateHomeViewModel();
            await AppLayerTests.Until(() => home.WhatsNew.Media.Any(card => card.MediaItem.Title == "Import target"));
            var video = home.WhatsNew.Media.First(card => card.MediaItem.Title == "Import target").MediaItem;
            var told = new List<InformDialog>();
            // Records each dialog and answers it, so the view model can go on.
            home.Inform.RegisterHandler(inform =>
            {
                told.Add(inform.Input.Dialog);
                inform.SetOutput(Unit.Default);
            });
            // The user picks a file of the video's name that holds no video.
            home.ImportFile.RegisterHandler(async import =>
            {
                Assert.True(import.Input.ValidateFilename("wfv_ASL_1_r720P.mp4"));
                using (var stream = await import.Input.CreateDestinationFile("wfv_ASL_1_r720P.mp4"))
                {
                    stream.Write(Encoding.ASCII.GetBytes("no video"));
                }

                import.SetOutput(MediaImportResult.Success);
            });

            // The menu request is subscribed before ShowDownloadMenu runs; its option is found by
            // the localized import text.
            var menu = video.ShowDownloadMenuRequested.FirstAsync().ToTask();
            await video.ShowDownloadMenu.Execute().ToTask().WaitAsync(Wait);
            await (await menu.WaitAsync(Wait)).Options.Single(option => option.Text == AppResources.action_import_file).Select.Execute().ToTask().WaitAsync(Wait);

            await AppLayerTests.Until(() => told.Contains(InformDialog.InvalidMp4));
            home.Dispose();
        }
    }

    /// <summary>
    /// The Playlists tab and a Settings request in the app as the device starts it (<see cref="FormsUiTests"/>).
    /// </summary>
    [Collection(nameof(FormsUiTests))]
    public class PlaylistJobsUiTests
    {
        [Fact]
        public async Task APlaylistTappedOnThePlaylistsTabOpensItsPage()
        {
            // Started is shared and started once; the fifth child is the Playlists tab, popped to
            // its root so pages left by earlier tests are gone.
            var tabs = await FormsUiTests.Started.Value;
            var name = "Open " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Created directly in userdata, not through a view model, so the launch page must list
            // it when it appears.
            await (await AppServices.Get<IUserdataProvider>().Userdata.FirstAsync()).PlaylistCollection.CreatePlaylistAsync(name);
            var playlistsTab = await FormsUiTests.OnMainThread(() => (NavigationPage)tabs.Children[4]);
            await await FormsUiTests.OnMainThread(() => playlistsTab.PopToRootAsync());
            var playlists = (PlaylistsLaunchPage)await FormsUiTests.OnMainThread(() => playlistsTab.RootPage);
            // Raises Appearing as the platform would when the tab is shown, so the page loads its
            // list.
            await FormsUiTests.OnMainThread(() => ((IPageController)playlists).SendAppearing());

            // Until polls until the lambda gives a non-null view.
            var item = await FormsUiTests.Until(() => FormsUiTests.Descendants(playlists).OfType<PlaylistsLaunchItemView>()
                .FirstOrDefault(view => (view.BindingContext as IPlaylistsLaunchItemViewModel)?.Title == name));
            // Sending Clicked to the item's single button plays the part of the user's tap.
            await FormsUiTests.OnMainThread(() => ((IButtonController)FormsUiTests.Descendants(item).OfType<Button>().Single()).SendClicked());

            // Matches the pushed page's type and its bound playlist's title.
            await FormsUiTests.Until(() => playlistsTab.CurrentPage is PlaylistPage { BindingContext: IPlaylistViewModel { Title: var title } } page && title == name ? page : null);
        }

        [Fact]
        public async Task ASettingsChoiceOfTheStreamingPromptOpensSettingsOnTheHomeTab()
        {
            var tabs = await FormsUiTests.Started.Value;
            var home = await FormsUiTests.OnMainThread(() => (NavigationPage)tabs.Children[0]);
            await await FormsUiTests.OnMainThread(() => home.PopToRootAsync());
            // The navigation request for the home view model selects the Home tab after it has
            // been popped to its root.
            ServiceLocator.Current.GetInstance<IEventAggregator>().GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(IHomeViewModel));
            await FormsUiTests.Until(() => tabs.CurrentPage == home ? home : null);
            // The user selects the Playlists tab.
            await FormsUiTests.OnMainThread(() => tabs.CurrentPage = tabs.Children.Single(tab => tab.Title == "Playlists"));

            // The offline mode prompt of a video's streaming guard, answered Settings.
            var interactions = new DialogInteractionViewModel();
            // The prompt is answered Settings; the guard then returns false, and Settings must
            // open on the Home tab, which is selected again.
            interactions.Prompt.RegisterHandler(prompt => prompt.SetOutput(PromptOption.Settings));
            Assert.False(await interactions.StreamingOff());

            await FormsUiTests.Until(() => tabs.CurrentPage == home ? home.CurrentPage as SettingsPage : null);
        }
    }
}
