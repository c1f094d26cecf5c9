/*
 * Drives the device program by writing commands to its standard input and waiting until the screen
 * it prints satisfies a predicate. Each test calls StartAsync, which writes a fresh content
 * folder, starts a ContentServer on a free port and launches the device rooted in a temporary
 * folder. Dispose stops the server and deletes both folders. A null command sends nothing and only
 * waits for a matching screen. PlayStoryWithHiddenControlsAsync, Elapsed and IsBackup are shared
 * by the tests that play video or save a backup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Bradano.RenreRix.Servers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// The user's touches on the device program (README "Start the app"): commands on its standard
    /// input, acted on the screen it prints, with the servers on a content folder of two sign-language
    /// publications (a book with a lesson) and three videos.
    /// </summary>
    [Collection("Device")]
    public class DeviceInputTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty root and
        /// content folders.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly string _content = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Set only by StartAsync, so a test that never starts the device leaves it null, which is
        /// why Dispose uses the null-conditional call.
        /// </summary>
        private ContentServer _server;

        public void Dispose()
        {
            _server?.Dispose();
            // The server is disposed first, so it is no longer serving from the content folder
            // when that folder is deleted.
            Directory.Delete(_root, true);
            Directory.Delete(_content, true);
        }

        [Fact]
        public async Task TheUserChoosesTabsCreatesAPlaylistAndSavesABackupByTouches()
        {
            // The backup is kept under the root folder, so Dispose removes it with everything
            // else.
            var backup = Path.Combine(_root, "backup.renrerix");

            using var device = await StartAsync();
            // Waits for the first Home screen, whose toolbar shows that startup has finished.
            await device.SendAsync(null, s => s.Contains("Toolbar: Refresh | Settings"));
            await device.SendAsync("tab Publications", s => s.Contains("[Publications]") && s.Contains("  Books"));
            await device.SendAsync("tab Playlists", s => s.Contains("CREATE A PLAYLIST"));
            await device.SendAsync("tap CREATE A PLAYLIST", s => s.Contains("  Playlist name"));
            // The name has to be on screen before Create is tapped, or the playlist would be
            // created without it.
            await device.SendAsync("type Playlist_name Morning", s => s.Contains("  Morning"));
            await device.SendAsync("tap Create", s => s.Contains("Page: Morning"));
            await device.SendAsync("tab Home", s => s.Contains("[Home]") && s.Contains("Toolbar: Refresh | Settings"));
            await device.SendAsync("tap Settings", s => s.Contains("Page: Settings"));
            // The predicate accepts any screen, so this only hands the path to the device before
            // the backup button is tapped.
            await device.SendAsync("save " + backup, _ => true);
            // IsBackup is false while the file is missing or is not yet a complete zip, so this
            // waits until both required entries can be read.
            await device.SendAsync("tap Backup create", _ => IsBackup(backup));
            await device.SendAsync("back", s => s.Contains("Page: Home"));
        }

        [Fact]
        public async Task ThePlayersOwnButtonsPauseAndResumeAndATouchOnTheVideoBringsBackItsControls()
        {
            using var device = await StartAsync();
            await PlayStoryWithHiddenControlsAsync(device);
            // The controls hid during playback, and a touch on the video must bring the play/pause
            // button back.
            await device.SendAsync("tap playerSurface", s => s.Contains("  [playPauseButton]"));
            await device.SendAsync("tap playPauseButton", _ => true);
            // The one-second pause lets the pause take effect before the position is read.
            await Task.Delay(1000);
            var paused = Elapsed(device.Shown);
            await Task.Delay(2000);
            Assert.NotNull(paused);
            // Elapsed has a resolution of one second, so an unchanged value two seconds later
            // shows that playback stopped.
            Assert.Equal(paused, Elapsed(device.Shown));
            // If no time is on screen, Elapsed returns null and the lifted comparison is false, so
            // this waits until the position moves past the paused one.
            await device.SendAsync("tap playPauseButton", s => Elapsed(s) > paused);
        }

        [Fact]
        public async Task ADragAlongThePlayersSeekBarMovesItsPosition()
        {
            using var device = await StartAsync();
            await PlayStoryWithHiddenControlsAsync(device);
            await device.SendAsync("tap playerSurface", s => s.Contains("  [playPauseButton]"));
            // Half of the 30-second video.
            await device.SendAsync("drag seekBar 0 50", s => Elapsed(s) >= TimeSpan.FromSeconds(14) && Elapsed(s) <= TimeSpan.FromSeconds(20));
        }

        [Fact]
        public async Task ThePlayersSettingsPickASpeedThatItsLabelShowsAndBackClosesThem()
        {
            using var device = await StartAsync();
            await PlayStoryWithHiddenControlsAsync(device);
            await device.SendAsync("tap playerSurface", s => s.Contains("  [settingsButton]"));
            await device.SendAsync("tap settingsButton", s => s.Contains("  Playback speed"));
            // Waits until the "Playback speed" menu entry is no longer shown before the rate
            // slider is dragged.
            await device.SendAsync("tap Playback speed", s => !s.Contains("  Playback speed"));
            // The slider's end is the fastest of the player's rates.
            await device.SendAsync("drag playbackRateSeekBar 0 100", s => Regex.IsMatch(s, @"\[settingsButton\]\r?\n  2\.0x"));
            // The controls hide again only once the settings are closed.
            await device.SendAsync("back", s => s.Contains("Page: Streaming Story") && !s.Contains("[settingsButton]"));
        }

        [Fact]
        public async Task AContentsTileHeldOpensItsMenu()
        {
            using var device = await StartAsync();
            await device.SendAsync("tab Publications", s => s.Contains("  Books"));
            await device.SendAsync("tap Books", s => s.Contains("  [coaching_tip_done.png]"));
            // Back closes the coaching tip, and the Books page then lists the book with its size,
            // which shows it is not downloaded yet.
            await device.SendAsync("back", s => s.Contains("  Title lv\n  3.1 KB"));
            // Touched, the book downloads; once installed, it opens at its contents from Downloaded.
            await device.SendAsync("tap Title lv", s => s.Contains("  Title lv\n  [more.png]"));
            // Leaves the book's row and returns to the list that holds the Downloaded entry.
            await device.SendAsync("back", s => s.Contains("  Downloaded"));
            await device.SendAsync("tap Downloaded", s => s.Contains("  Title lv"));
            // An installed book opens at its contents, which list the lesson written into the
            // publication by MakeContent.
            await device.SendAsync("tap Title lv", s => s.Contains("Toolbar: Download all") && s.Contains("  Lesson 1"));
            // A long press rather than a tap is what brings up the item's menu.
            await device.SendAsync("hold Lesson 1", s => s.Contains("  Add to playlist"));
        }

        [Fact]
        public async Task AHomeCardTouchedPlaysItsVideoOnceSoBackReturnsHome()
        {
            using var device = await StartAsync();
            await device.SendAsync(null, s => s.Contains("  New video"));
            // Touching a Home card opens the streaming page for that video.
            await device.SendAsync("tap New video", s => s.Contains("Page: Streaming New video"));
            // A second player under the first would hold the screen until its 30-second video ends.
            var back = Stopwatch.StartNew();
            await device.SendAsync("back", s => s.Contains("Page: Home"));
            // The limit is half of the 30-second video, so passing it shows that a second playback
            // would not have held the screen.
            Assert.True(back.Elapsed < TimeSpan.FromSeconds(15), "The video played twice.");
        }

        [Fact]
        public async Task ACoachingTipsButtonTouchedClosesTheTip()
        {
            using var device = await StartAsync();
            await device.SendAsync("tab Publications", s => s.Contains("  Books"));
            await device.SendAsync("tap Books", s => s.Contains("  [coaching_tip_done.png]"));
            // The tip's own button closes it and leaves the Books page open underneath.
            await device.SendAsync("tap coaching_tip_done.png", s => s.Contains("Page: Books") && !s.Contains("coaching_tip_done.png"));
        }

        [Fact]
        public async Task BackOverThePlaylistChoiceClosesIt()
        {
            using var device = await StartAsync();
            await device.SendAsync("tab Media", s => s.Contains("  Stories"));
            await device.SendAsync("tap Stories", s => s.Contains("  Story"));
            // The shadowed "more" image opens the item's menu.
            await device.SendAsync("tap more_shadow.png", s => s.Contains("  Add to playlist"));
            await device.SendAsync("tap Add to playlist", s => s.Contains("  Choose a playlist."));
            // Back has to close only the playlist choice and leave the Stories page.
            await device.SendAsync("back", s => s.Contains("Page: Stories") && !s.Contains("Choose a playlist."));
        }

        [Fact]
        public async Task OnACellularNetworkAVideoAsksBeforeStreamingWhenStreamingOverCellularIsOff()
        {
            using var device = await StartAsync();
            await device.SendAsync("tap Settings", s => s.Contains("  Stream over cellular"));
            // The test relies on this toggle switching streaming over cellular off. The predicate
            // accepts any screen because the setting is checked only later, when a video is
            // opened.
            await device.SendAsync("toggle Stream over cellular", _ => true);
            await device.SendAsync("back", s => s.Contains("Page: Home"));
            // Switches the device's network to cellular before a video is opened, so the setting
            // turned off above applies.
            await device.SendAsync("network cellular", _ => true);
            await device.SendAsync("tab Media", s => s.Contains("  Stories"));
            await device.SendAsync("tap Stories", s => s.Contains("  Story"));
            // Instead of playing, the video asks first and offers both a permanent choice and a
            // one-time choice.
            await device.SendAsync("tap Story", s => s.Contains("  Stream over cellular") && s.Contains("  Just once"));
        }

        [Fact]
        public async Task AnOnlineLinkOpensOutsideTheApp()
        {
            using var device = await StartAsync();
            // No page changes when the link opens outside the app, so the predicate reads the
            // device's output text instead of the screen.
            await device.SendAsync("tap Official website", _ => device.Said.Contains("(opened: https://www.publisher.example"));
        }

        /// <summary>The servers on the content folder and the device, started with the arguments.</summary>
        private async Task<PlatformTests.Device> StartAsync(params string[] args)
        {
            // The content is written before the server starts, so the server serves it from the
            // first request. The device is started last, with the server's port.
            var port = PlatformTests.FreePort();
            MakeContent(_content);
            _server = new ContentServer(_content, port);
            return await PlatformTests.Device.StartAsync(_root, port, args);
        }

        /// <summary>The story played until its controls hide.</summary>
        private static async Task PlayStoryWithHiddenControlsAsync(PlatformTests.Device device)
        {
            await device.SendAsync("tab Media", s => s.Contains("  Stories"));
            await device.SendAsync("tap Stories", s => s.Contains("  Story"));
            await device.SendAsync("tap Story", s => s.Contains("Page: Streaming Story") && s.Contains("  [playPauseButton]"));
            // Sends nothing and waits until the player hides its controls on its own.
            await device.SendAsync(null, s => s.Contains("Page: Streaming Story") && !s.Contains("[playPauseButton]"));
        }

        /// <summary>The player's position: the first time shown.</summary>
        private static TimeSpan? Elapsed(string shown) =>
            Regex.Match(shown, @"^  (\d\d):(\d\d)$", RegexOptions.Multiline) is { Success: true } time
                ? new TimeSpan(0, int.Parse(time.Groups[1].Value), int.Parse(time.Groups[2].Value)) : null;

        /// <summary>
        /// Returns false while the file does not exist, which raises an IOException, or is not a
        /// complete zip, which raises InvalidDataException. It returns true only when both the
        /// manifest and the user database entries are present.
        /// </summary>
        private static bool IsBackup(string file)
        {
            try
            {
                using var zip = ZipFile.OpenRead(file);
                return zip.GetEntry("manifest.json") != null && zip.GetEntry("userData.db") != null;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Two sign-language publications (a book, whose contents list a lesson with its video, and a
        /// brochure) and three videos, in a content folder.
        /// </summary>
        internal static void MakeContent(string content)
        {
            // Both publications are built. Only "lv", of type 2, gets the extra rows for the
            // lesson; "hf", of type 4, gets none of them.
            foreach (var (symbol, type) in new[] { ("lv", 2), ("hf", 4) })
            {
                // Both files go into the publications folder, named after their symbol.
                var file = Path.Combine(Directory.CreateDirectory(Path.Combine(content, "publications")).FullName, symbol + "_ASL.jwpub");
                // The added rows create the lesson document and its video file, link the two, and
                // build a "Lessons" view item whose child is "Lesson 1", along with a schema row
                // for that view.
                File.Copy(MepsLayerTests.MakeJwpub(symbol, type, "Book", DateTimeOffset.UtcNow, symbol != "lv" ? "" :
                    "INSERT INTO Document VALUES (1, 1102099401, 420, 13, 'Lesson 1', 'Lesson 1', NULL, NULL);" +
                    "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsLanguageIndex) VALUES (1, 2, 3, 'lv_ASL_01.mp4', 'Lesson 1', 'lv', 1, 420);" +
                    "INSERT INTO DocumentMultimedia VALUES (1, 1, NULL, NULL);" +
                    "INSERT INTO PublicationViewItem VALUES (1, -1, 'Lessons', -1, 1, 1), (2, 1, 'Lesson 1', 1, 2, 0);" +
                    "INSERT INTO PublicationViewSchema VALUES (1, 1);"), file);
                // The copied file is reopened in Update mode so its manifest can be rewritten.
                using var zip = ZipFile.Open(file, ZipArchiveMode.Update);
                JObject manifest;
                using (var reader = new StreamReader(zip.GetEntry("manifest.json").Open()))
                {
                    manifest = JObject.Parse(reader.ReadToEnd());
                }

                // This sets the manifest's language to 420, the same value as the
                // MepsLanguageIndex given in the inserted Multimedia row.
                manifest["publication"]["language"] = 420;
                // The entry is deleted and created again instead of being overwritten, so none of
                // the old, possibly longer, text is left behind the new JSON.
                zip.GetEntry("manifest.json").Delete();
                // Using declarations are disposed in reverse order. The writer is therefore
                // flushed into the entry before the archive is disposed at the end of each loop
                // pass.
                using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                writer.Write(manifest.ToString());
            }

            // These are the three videos the server serves: the story and the new video last 30
            // seconds each, and the lesson video lasts 5.
            foreach (var (relative, title, seconds) in new[] { ("media/VideoOnDemand/Stories/Animals/mv_ASL_1_r240P.mp4", "Story", 30u),
                ("media/LatestAudioVideo/hnv_ASL_1_r240P.mp4", "New video", 30u), ("media/Books/lv_ASL_01_r240P.mp4", "Lesson 1", 5u) })
            {
                var path = Path.Combine(content, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The duration is given in units of 600 per second, so 30 seconds gives 18000. The
                // width uses integer arithmetic, so 240 * 16 / 9 gives 426.
                File.WriteAllBytes(path, MediaMetadataTests.Mp4("isom", 600, 600u * seconds, 240 * 16 / 9, 240, title));
            }
        }
    }
}
