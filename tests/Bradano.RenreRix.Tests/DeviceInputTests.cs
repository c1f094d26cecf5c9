using System;
using System.IO;
using System.IO.Compression;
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
            var port = PlatformTests.FreePort();
            MakeContent(_content);
            using var server = new ContentServer(_content, port);
            var backup = Path.Combine(_root, "backup.renrerix");

            using var device = await PlatformTests.Device.StartAsync(_root, port);
            await device.SendAsync(null, s => s.Contains("Toolbar: Refresh | Settings"));
            await device.SendAsync("tab Publications", s => s.Contains("[Publications]") && s.Contains("  Books"));
            await device.SendAsync("tab Playlists", s => s.Contains("CREATE A PLAYLIST"));
            await device.SendAsync("tap CREATE A PLAYLIST", s => s.Contains("  Playlist name"));
            await device.SendAsync("type Playlist_name Morning", s => s.Contains("  Morning"));
            await device.SendAsync("tap Create", s => s.Contains("Page: Morning"));
            await device.SendAsync("tab Home", s => s.Contains("[Home]") && s.Contains("Toolbar: Refresh | Settings"));
            await device.SendAsync("tap Settings", s => s.Contains("Page: Settings"));
            await device.SendAsync("save " + backup, _ => true);
            await device.SendAsync("tap Backup create", _ => IsBackup(backup));
            await device.SendAsync("back", s => s.Contains("Page: Home"));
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
