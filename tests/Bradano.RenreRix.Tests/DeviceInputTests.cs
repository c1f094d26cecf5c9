using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Bradano.RenreRix.Servers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// The user's touches on the device program (README "Start the app"): commands on its standard
    /// input, acted on the screen it prints, with the servers on a content folder of two sign-language
    /// publications and two videos.
    /// </summary>
    [Collection("Device")]
    public class DeviceInputTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly string _content = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_content, true);
        }

        [Fact]
        public async Task TheUserChoosesTabsCreatesAPlaylistAndSavesABackupByTouches()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            MakeContent(_content);
            using var server = new ContentServer(_content, port);
            var backup = Path.Combine(_root, "backup.renrerix");

            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Device.dll"));
            start.ArgumentList.Add(_root);
            start.Environment["ANDROID_HOST_MAP"] = $"*.example=http://127.0.0.1:{port}";
            using var device = Process.Start(start);
            var errors = device.StandardError.ReadToEndAsync();
            string shown = string.Empty, screen = string.Empty;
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
            async Task Until(Func<string, bool> lookedFor, string command = null)
            {
                if (command != null)
                {
                    await device.StandardInput.WriteLineAsync(command);
                    await device.StandardInput.FlushAsync();
                }

                for (var until = DateTime.UtcNow.AddSeconds(60); !lookedFor(shown); await Task.Delay(100))
                {
                    if (DateTime.UtcNow > until || device.HasExited)
                    {
                        throw new Xunit.Sdk.XunitException($"Not shown after {command}; last screen:\n{shown}\n{(device.HasExited ? await errors : string.Empty)}");
                    }
                }
            }

            try
            {
                await Until(s => s.Contains("Toolbar: Refresh | Settings"));
                await Until(s => s.Contains("[Publications]") && s.Contains("  Books"), "tab Publications");
                await Until(s => s.Contains("CREATE A PLAYLIST"), "tab Playlists");
                await Until(s => s.Contains("  Playlist name"), "tap CREATE A PLAYLIST");
                await Until(s => s.Contains("  Morning"), "type Playlist_name Morning");
                await Until(s => s.Contains("Page: Morning"), "tap Create");
                await Until(s => s.Contains("[Home]") && s.Contains("Toolbar: Refresh | Settings"), "tab Home");
                await Until(s => s.Contains("Page: Settings"), "tap Settings");
                await device.StandardInput.WriteLineAsync("save " + backup);
                await Until(s => IsBackup(backup), "tap Backup create");
                await Until(s => s.Contains("Page: Home"), "back");
            }
            finally
            {
                device.Kill(true);
            }
        }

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

        /// <summary>Two sign-language publications (a book and a brochure) and two videos, in a content folder.</summary>
        internal static void MakeContent(string content)
        {
            foreach (var (symbol, type) in new[] { ("lv", 2), ("hf", 4) })
            {
                var file = Path.Combine(Directory.CreateDirectory(Path.Combine(content, "publications")).FullName, symbol + "_ASL.jwpub");
                File.Copy(MepsLayerTests.MakeJwpub(symbol, type, "Book", DateTimeOffset.UtcNow, ""), file);
                using var zip = ZipFile.Open(file, ZipArchiveMode.Update);
                JObject manifest;
                using (var reader = new StreamReader(zip.GetEntry("manifest.json").Open()))
                {
                    manifest = JObject.Parse(reader.ReadToEnd());
                }

                manifest["publication"]["language"] = 420;
                zip.GetEntry("manifest.json").Delete();
                using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                writer.Write(manifest.ToString());
            }

            foreach (var (relative, title) in new[] { ("media/VideoOnDemand/Stories/Animals/mv_ASL_1_r240P.mp4", "Story"), ("media/LatestAudioVideo/hnv_ASL_1_r240P.mp4", "New video") })
            {
                var path = Path.Combine(content, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, MediaMetadataTests.Mp4("isom", 600, 600 * 5, 240 * 16 / 9, 240, title));
            }
        }
    }
}
