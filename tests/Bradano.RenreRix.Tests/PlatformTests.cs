/*
 * Drives the device program end to end. Each test writes media into its own temporary content
 * folder and, when it streams, serves that folder through a ContentServer on a free port. It then
 * starts the device process on a separate temporary root and sends text commands, waiting for the
 * printed screen to match. Device turns the process's standard output into screens separated by
 * blank lines: it keeps the last complete one in Shown and collects parenthesised lines in Said.
 * The device's ANDROID_HOST_MAP sends requests for hosts ending in ".example" to the local port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Bradano.RenreRix.Servers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// What the platform does with the app's pages, as the device starts MainActivity (README "Start
    /// the app") and its user touches the screen: pages appear, renderers are made, gestures fire.
    /// </summary>
    [Collection("Device")]
    public class PlatformTests : IDisposable
    {
        /// <summary>
        /// xunit makes a new instance for every test, so each test gets fresh root and content
        /// folders; the device's own root is kept apart from the content it is served.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly string _content = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // Deleted recursively after the test method's using declarations have already disposed
            // the device and the server.
            Directory.Delete(_root, true);
            Directory.Delete(_content, true);
        }

        [Fact]
        public async Task APushedPageAppearsAndLoadsItsItems()
        {
            AddVideo();
            // The server is listening before the device starts, so the host map points at a live
            // port from the device's first request.
            var port = FreePort();
            using var server = new ContentServer(_content, port);
            using var device = await Device.StartAsync(_root, port);

            // Rows on the printed screen are matched with their two-space indent, so a title shown
            // elsewhere, such as in "Page: Stories", does not end the wait.
            await device.SendAsync("tab Media", shown => shown.Contains("  Stories"));
            // The category's page, pushed, loads its videos when it appears.
            await device.SendAsync("tap Stories", shown => shown.Contains("Page: Stories") && shown.Contains("  Animals") && shown.Contains("  Story"));
        }

        [Fact]
        public async Task APlayedVideosPositionAdvancesToItsEnd()
        {
            AddVideo();
            var port = FreePort();
            using var server = new ContentServer(_content, port);
            using var device = await Device.StartAsync(_root, port);

            await device.SendAsync("tab Media", shown => shown.Contains("  Stories"));
            await device.SendAsync("tap Stories", shown => shown.Contains("  Story"));
            // The page loads the streamed video into the renderer's player, whose controls show the position as it plays.
            await device.SendAsync("tap Story", shown => shown.Contains("Page: Streaming Story") && shown.Contains("  00:01\n  -00:0"));
            // At its end the page closes.
            await device.SendAsync(null, shown => shown.Contains("Page: Stories"));
        }

        [Fact]
        public async Task APlaylistGoesOnToItsNextItem()
        {
            // The two titles become One.mp4 and Two.mp4, each written with its title as metadata.
            // Their duration argument is twice the 600 passed before it, where AddVideo's
            // five-second video uses five times it.
            var files = new[] { "One", "Two" }.Select(title => Path.Combine(_content, title + ".mp4")).ToList();
            files.ForEach(file => File.WriteAllBytes(file, MediaMetadataTests.Mp4("isom", 600, 600 * 2, 1280, 720, Path.GetFileNameWithoutExtension(file))));
            // Port 0 because this test creates no ContentServer; the items come from local files.
            using var device = await Device.StartAsync(_root, 0);

            await device.SendAsync("tab Playlists", shown => shown.Contains("  CREATE A PLAYLIST"));
            await device.SendAsync("tap CREATE A PLAYLIST", shown => shown.Contains("  Playlist name"));
            await device.SendAsync("type Playlist_name Morning", shown => shown.Contains("  Morning"));
            await device.SendAsync("tap Create", shown => shown.Contains("Page: Morning"));
            // Hands the file paths to the device's picker before the button that opens it; the
            // always-true wait returns at once on the current screen.
            await device.SendAsync("pick " + string.Join(" ", files), shown => true);
            // The first tap opens a choice that lists "Add from photos"; the second tap picks its
            // Add from files option, and the wait is for both items to be listed.
            await device.SendAsync("tap Add from files", shown => shown.Contains("  Add from photos"));
            await device.SendAsync("tap Add from files", shown => shown.Contains("2 items"));
            // Shuffle plays every item: the player shows one, then at its end the other.
            await device.SendAsync("tap Shuffle", shown => shown.Contains("Page: One") || shown.Contains("Page: Two"));
            // Shuffle decides which item opens first, so the expected second page is whichever one
            // did not.
            var second = device.Shown.Contains("Page: One") ? "Page: Two" : "Page: One";
            // The wait also needs the position "00:01", so the second item must actually be
            // playing and not just shown.
            await device.SendAsync(null, shown => shown.Contains(second) && shown.Contains("  00:01"));
        }

        [Fact]
        public async Task ADownloadedPublicationTouchedOpensIt()
        {
            // One Document row and its BibleBook row give the publication the Psalms entry that
            // the last step looks for.
            var bible = MepsLayerTests.MakeJwpub("nwt", 1, "Bible", new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero),
                "INSERT INTO Document VALUES (1, 1001061019, 420, 1, 'Psalms', NULL, NULL, NULL); INSERT INTO BibleBook VALUES (19, 1);");
            // In Update mode the manifest entry is deleted and created anew, so the JSON written
            // is the entry's whole content.
            using (var zip = ZipFile.Open(bible, ZipArchiveMode.Update))
            {
                // A sign-language Bible, in the app's content language.
                JObject manifest;
                // The reader is disposed before the entry is deleted.
                using (var reader = new StreamReader(zip.GetEntry("manifest.json").Open()))
                {
                    manifest = JObject.Parse(reader.ReadToEnd());
                }

                manifest["publication"]["language"] = 420;
                zip.GetEntry("manifest.json").Delete();
                // The writer is disposed at the end of the block before the archive, so its text
                // is flushed into the entry before the zip is written out.
                using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                writer.Write(manifest.ToString());
            }

            // --share passes the publication file to the device at start, so the test can find it
            // under Downloaded.
            using var device = await Device.StartAsync(_root, 0, "--share", bible);
            await device.SendAsync("tab Publications", shown => shown.Contains("  Downloaded"));
            await device.SendAsync("tap Downloaded", shown => shown.Contains("Page: Downloaded") && shown.Contains("  Title nwt"));
            // The card's gestures effect turns the touch on its view into the card's tap, which opens the Bible.
            await device.SendAsync("tap Title nwt", shown => shown.StartsWith("Tabs: Home | [Bible]") && shown.Contains("  Psalms"));
        }

        /// <summary>A five-second video of the Stories category.</summary>
        private void AddVideo()
        {
            // The folders below VideoOnDemand give the Stories category and the Animals row that
            // the tests wait for.
            var video = Path.Combine(_content, "media", "VideoOnDemand", "Stories", "Animals", "mv_ASL_1_r720P.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(video));
            File.WriteAllBytes(video, MediaMetadataTests.Mp4("isom", 600, 600 * 5, 1280, 720, "Story"));
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port; it is read back and the listener
        /// is stopped so the server can bind to it.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The device program on its own root, taking commands and printing its screens.</summary>
        internal sealed class Device : IDisposable
        {
            /// <summary>
            /// _screen collects lines until a blank line moves it into _shown; _said keeps growing
            /// for the whole run.
            /// </summary>
            private readonly Process _process;
            private readonly Task<string> _errors;
            private string _shown = string.Empty;
            private string _screen = string.Empty;
            private string _said = string.Empty;

            private Device(Process process)
            {
                _process = process;
                // Standard error is read to its end in the background; it is awaited only in a
                // failure message, once the process has exited.
                _errors = process.StandardError.ReadToEndAsync();
                process.OutputDataReceived += (sender, e) =>
                {
                    // Lines starting with "(" go to Said, a blank line completes the screen, and
                    // any other line is appended to the screen being built. When the stream ends,
                    // Data is null, takes the last branch, and only adds a separator.
                    if (e.Data?.StartsWith("(") == true)
                    {
                        _said += e.Data + "\n";
                    }
                    else if (e.Data == string.Empty)
                    {
                        // Shown changes only when a screen is complete, so waiters never test a
                        // screen that is only half printed.
                        _shown = _screen;
                        _screen = string.Empty;
                    }
                    else
                    {
                        _screen += (_screen.Length > 0 ? "\n" : string.Empty) + e.Data;
                    }
                };
                // Reading starts only after the handler is attached, so no early line is lost.
                process.BeginOutputReadLine();
            }

            /// <summary>The last screen printed.</summary>
            public string Shown => _shown;

            /// <summary>The device's own lines printed between the screens ("(opened: …)", "(nothing on the screen shows …)").</summary>
            public string Said => _said;

            public static async Task<Device> StartAsync(string root, int port, params string[] args)
            {
                // Runs "dotnet Device.dll <root> <args>" with all three streams redirected;
                // ArgumentList quotes each argument separately.
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Device.dll"), root }.Concat(args))
                {
                    start.ArgumentList.Add(arg);
                }

                // Every host ending in ".example" goes to the local port given.
                start.Environment["ANDROID_HOST_MAP"] = $"*.example=http://127.0.0.1:{port}";
                var device = new Device(Process.Start(start));
                // StartAsync returns only once the first screen with the tab bar has printed, so
                // callers start from a loaded app.
                await device.SendAsync(null, shown => shown.StartsWith("Tabs:"));
                return device;
            }

            /// <summary>Gives the command, then waits until the screen printed is the one looked for.</summary>
            public async Task SendAsync(string command, Func<string, bool> lookedFor)
            {
                if (command != null)
                {
                    await _process.StandardInput.WriteLineAsync(command);
                    await _process.StandardInput.FlushAsync();
                }

                // Checks Shown every 100 ms for up to 60 seconds, and stops early if the process
                // has exited.
                for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !_process.HasExited; await Task.Delay(100))
                {
                    if (lookedFor(_shown))
                    {
                        return;
                    }
                }

                // The message holds the last screen and every Said line. Standard error is added
                // only after exit, because awaiting it earlier would block until the process ends.
                throw new Xunit.Sdk.XunitException($"Not shown after {command}; last screen:\n{_shown}\n{_said}{(_process.HasExited ? await _errors : string.Empty)}");
            }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree, including any child processes.
                _process.Kill(true);
                _process.Dispose();
            }
        }
    }
}
