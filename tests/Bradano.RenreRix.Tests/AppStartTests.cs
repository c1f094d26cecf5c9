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
    /// The app as the device program starts it (README "Start the app"): MainActivity in a process of
    /// its own, with the servers on a content folder behind the placeholder hosts.
    /// </summary>
    [Collection("Device")]
    public class AppStartTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly string _content = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_content, true);
        }

        [Fact]
        public async Task TheDeviceStartsTheAppOnItsTabsInstallsASharedBibleAndOpensALinkIntoIt()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Path.Combine(_content, "publications"));
            using var server = new ContentServer(_content, port);
            var bible = MepsLayerTests.MakeJwpub("nwt", 1, "Bible", new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero),
                "INSERT INTO Document VALUES (1, 1001061019, 0, 1, 'Psalms', NULL, NULL, NULL);" +
                "INSERT INTO BibleBook VALUES (19, 1); INSERT INTO BibleChapter VALUES (19, 23, 1);");
            using (var zip = ZipFile.Open(bible, ZipArchiveMode.Update))
            {
                // The English symbol that Bible book links name.
                JObject manifest;
                using (var reader = new StreamReader(zip.GetEntry("manifest.json").Open()))
                {
                    manifest = JObject.Parse(reader.ReadToEnd());
                }

                manifest["publication"]["uniqueEnglishSymbol"] = "nwt";
                zip.GetEntry("manifest.json").Delete();
                using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                writer.Write(manifest.ToString());
            }

            var files = Path.Combine(_root, "data", "data", "bradano.renrerix", "files", "RenreRix");

            // Shared at launch: the tabs; the Bible installed from its temporary copy, which is then deleted.
            var screen = await RunDeviceAsync(port, shown => shown.StartsWith("Tabs:")
                && Directory.Exists(Path.Combine(files, "Publications", "nwt_E")) && !File.Exists(Path.Combine(files, "Temp", "nwt_E.jwpub")), "--share", bible);
            Assert.StartsWith("Tabs: [Home] | Bible | Publications | Media | Playlists", screen);
            // The catalog update at start reached the servers.
            Assert.True(Directory.Exists(Path.Combine(_content, ".state", "catalog")));

            // A link into the installed Bible, followed once the app is onboarded, opens its book over the current tab.
            screen = await RunDeviceAsync(port, shown => shown.Contains("Page: Psalms"), "--link", "https://www.publisher.example/finder?wtlocale=E&pub=nwt&book=19");
            Assert.StartsWith("Tabs: [Home] | Bible | Publications | Media | Playlists", screen);
        }

        /// <summary>Runs the device until the screen it last printed is the one looked for, then stops it.</summary>
        private async Task<string> RunDeviceAsync(int port, Func<string, bool> lookedFor, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Device.dll"), _root }.Concat(args))
            {
                start.ArgumentList.Add(arg);
            }

            start.Environment["ANDROID_HOST_MAP"] = $"*.example=http://127.0.0.1:{port}";
            using var device = Process.Start(start);
            var errors = device.StandardError.ReadToEndAsync();
            string shown = null, screen = string.Empty;
            device.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == string.Empty)
                {
                    shown = screen;
                    screen = string.Empty;
                }
                else
                {
                    screen += (screen.Length > 0 ? "\n" : string.Empty) + e.Data;
                }
            };
            device.BeginOutputReadLine();
            try
            {
                for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !device.HasExited; await Task.Delay(250))
                {
                    var last = shown;
                    if (last != null && lookedFor(last))
                    {
                        return last;
                    }
                }
            }
            finally
            {
                device.Kill(true);
            }

            throw new Xunit.Sdk.XunitException("Not shown; last screen:\n" + shown + "\n" + await errors);
        }
    }
}
