/*
 * Downloads files from a LocalServer reached through the host that HttpTests.MapHost gives for its
 * address. The first test watches DownloadManager's update stream for a known-length file, from
 * Queued to Completed, and checks the bytes and the User-Agent the server saw. The second test
 * checks that a chunked response of unknown length keeps every progress value within 0 to 1, and
 * that a 404 is reported through the HttpClient plugin's progress reports on every attempt. Each
 * server writes its body in two parts with a pause in between, so a partial progress value can be
 * observed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Http;
using Xunit;
using Plugins = Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// Classes in the "Network" collection are run one after another by xUnit.
    /// </summary>
    [Collection("Network")]
    public class DownloadTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        [Fact]
        public async Task FileIsDownloadedWithProgressAndCompletion()
        {
            var content = new byte[300_000];
            // The fixed seed makes the content the same on every run.
            new Random(1).NextBytes(content);
            string userAgent = null;
            using var server = new LocalServer(async (context, n) =>
            {
                userAgent = context.Request.UserAgent;
                // Because the length is known, progress can be computed. After the first 100000 of
                // 300000 bytes it is about 0.33, which the test expects to see while the server
                // pauses.
                context.Response.ContentLength64 = content.Length;
                await context.Response.OutputStream.WriteAsync(content, 0, 100_000);
                await Task.Delay(1500);
                await context.Response.OutputStream.WriteAsync(content, 100_000, 200_000);
                context.Response.Close();
            });
            var source = new Uri($"https://{HttpTests.MapHost(server.BaseUri)}/media/a.mp4");
            var destination = new Uri(Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.mp4"));
            var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("RenreRix/1.0 (Android 11)");

            // The subscription is made before Enqueue, so the Queued update is not missed.
            // TakeUntil with a predicate passes on the Completed update and then ends the list.
            var updates = DownloadManager.Current.WhenUpdated(source).TakeUntil(p => p.State == DownloadState.Completed).ToList().ToTask();
            await DownloadManager.Current.Enqueue(source, destination, "a.mp4", true, client.DefaultRequestHeaders.UserAgent);
            var states = await updates.WaitAsync(Wait);

            Assert.Equal(DownloadState.Queued, states[0].State);
            Assert.Contains(states, p => p.State == DownloadState.Downloading && p.Progress > 0 && p.Progress < 1);
            Assert.Equal(destination, states.Last().Destination);
            Assert.Equal(content, File.ReadAllBytes(destination.LocalPath));
            // The handler records the header it received, so this shows the client's User-Agent
            // reached the server.
            Assert.Equal("RenreRix/1.0 (Android 11)", userAgent);
        }

        [Fact]
        public async Task UnsizedAndFailedDownloadsReportSaneStates()
        {
            using var server = new LocalServer(async (context, n) =>
            {
                // Only this path fails. Every other path gets the chunked body.
                if (context.Request.Url.AbsolutePath == "/missing")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }

                // A chunked response has no length, so the download cannot learn the total size
                // from the response.
                context.Response.SendChunked = true;
                await context.Response.OutputStream.WriteAsync(new byte[1000]);
                await Task.Delay(1500);
                await context.Response.OutputStream.WriteAsync(new byte[1000]);
                context.Response.Close();
            });
            var host = HttpTests.MapHost(server.BaseUri);
            var folder = Directory.CreateTempSubdirectory().FullName;

            var unsized = new Uri($"https://{host}/unsized.mp3");
            var updates = DownloadManager.Current.WhenUpdated(unsized).TakeUntil(p => p.State == DownloadState.Completed).ToList().ToTask();
            await DownloadManager.Current.Enqueue(unsized, new Uri(Path.Combine(folder, "unsized.mp3")), canUseMeteredConnection: true);
            // Without a total, the only rule checked is that no progress report falls outside 0 to
            // 1.
            Assert.All(await updates.WaitAsync(Wait), p => Assert.InRange(p.Progress, 0, 1));

            var missing = new Uri($"https://{host}/missing");
            var destination = new Uri(Path.Combine(folder, "missing.mp4"));
            // The missing file is requested twice, to show that a failed address can be dispatched
            // again and fails the same way the second time.
            foreach (var attempt in new[] { 1, 2 })
            {
                // The failure is subscribed to before the dispatch, so the report cannot be
                // missed. Only reports for this address that carry an error are taken.
                var failed = Plugins.HttpClient.DownloadProgressReports.FirstAsync(r => r.OriginalRequestUri == missing && r.Error != null).ToTask();
                await Plugins.HttpClient.DispatchDownloadAsync(missing, destination);
                Assert.Equal("404", (await failed.WaitAsync(Wait)).Error.Exception.Message);
            }
        }
    }
}
