/*
 * Tests the HTTP client chains against local servers. MapHost adds a random .example host to the
 * device's host map, pointed at a server, so https URLs to that host reach it. The tests cover
 * retry limits, clients that keep the handlers they were built with, caching, how the plugin
 * client reports a failed status, network activity, and user-agent joining. The collection keeps
 * these tests from running at the same time as others that use the device's network services.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Android.App;
using Bradano.Meps.XPlat.Http;
using Xunit;
using CoreHttp = Bradano.Meps.XPlat.Core.Http;
using Plugins = Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Tests
{
    // One at a time with DownloadTests: both use the device's download service and network activity.
    [Collection("Network")]
    public class HttpTests
    {
        /// <summary>
        /// Each call adds a new random host, so tests running at the same time never share a
        /// mapping.
        /// </summary>
        internal static string MapHost(Uri server)
        {
            var host = $"h{Guid.NewGuid():N}.example";
            AndroidDevice.HostMap[host] = server;
            return host;
        }

        [Fact]
        public async Task RequestThroughTheClientChainIsRetriedAfterADroppedConnection()
        {
            // The first connection gets null and is dropped, and the second answers; one retry is
            // therefore expected, so Connections ends at 2.
            using var server = new DroppingServer(n => n == 1 ? null : DroppingServer.Ok("year text"));
            var client = new HttpClientBuilder().AddHandler(new ConnectivityRetryHandler()).Build();

            var result = await client.GetAsyncEx<string>($"https://{MapHost(server.BaseUri)}/yeartext");

            Assert.Null(result.Error);
            Assert.Equal("year text", result.Payload);
            Assert.Equal(2, server.Connections);
        }

        [Fact]
        public async Task RetryHandlersGiveUpAfterFiveAttempts()
        {
            using var server = new DroppingServer(n => null);
            var host = MapHost(server.BaseUri);

            // Every connection is dropped, so the retry handler stops after five attempts and
            // reports NotConnected.
            var result = await new HttpClientBuilder().AddHandler(new ConnectivityRetryHandler()).Build().GetAsyncEx<string>($"https://{host}/a");
            Assert.True(result.Error.NotConnected);
            Assert.Equal(5, server.Connections);

            var coreResult = await new CoreHttp.HttpClientBuilder().AddHandler(new CoreHttp.RecoverableErrorRetryHandler()).Build().GetAsyncEx<string>($"https://{host}/b");
            Assert.True(coreResult.Error.NotConnected);
            // Connections counts across both clients on the same server: 10 means the core retry
            // handler also made exactly five attempts.
            Assert.Equal(10, server.Connections);
        }

        [Fact]
        public async Task ClientsBuiltFromOneBuilderKeepTheirOwnHandlers()
        {
            using var server = new LocalServer((context, n) =>
            {
                context.Response.Headers["Cache-Control"] = "max-age=60";
                return LocalServer.WriteAsync(context, n.ToString());
            });
            var uri = $"https://{MapHost(server.BaseUri)}/catalog";
            var builder = new HttpClientBuilder().AddHandler(new ConnectivityRetryHandler());
            var plain = builder.Build();
            // AddHandler after Build adds the handler only to clients built later, so plain has no
            // cache.
            var caching = builder.AddHandler(new CachingHandler()).Build();

            // n counts requests to the server: caching gets 1 and then the cached copy while
            // max-age=60 holds; plain goes to the server for 2; the POST is not served from cache
            // and gets 3.
            Assert.Equal("1", (await caching.GetAsyncEx<string>(uri)).Payload);
            Assert.Equal("1", (await caching.GetAsyncEx<string>(uri)).Payload);
            Assert.Equal("2", (await plain.GetAsyncEx<string>(uri)).Payload);
            var posted = await caching.SendAsyncEx(new HttpRequestMessage(HttpMethod.Post, uri));
            Assert.Equal("3", await posted.Payload.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PluginClientGivesAFailedStatusAtOnceAndShowsActivityWhileSending()
        {
            // Holds /slow open until the test has seen the network activity.
            var release = new TaskCompletionSource<bool>();
            using var server = new LocalServer(async (context, n) =>
            {
                if (context.Request.Url.AbsolutePath == "/slow")
                    await release.Task;
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                await LocalServer.WriteAsync(context, "x");
            });
            var host = MapHost(server.BaseUri);

            var missing = await Plugins.HttpClient.GetAsync<string>($"https://{host}/missing");
            Assert.Equal(HttpStatusCode.NotFound, missing.Error.StatusCode);
            // A 404 comes back as Error.StatusCode after a single request, with no retry.
            Assert.Equal(1, server.Requests);

            var slow = Plugins.HttpClient.GetAsync<string>($"https://{host}/slow");
            // Active has to emit true while /slow is still waiting; Timeout fails the test if it
            // doesn't within five seconds.
            Assert.True(await Plugins.NetworkActivity.Active.FirstAsync(active => active).Timeout(TimeSpan.FromSeconds(5)));
            release.SetResult(true);
            Assert.Equal("x", (await slow).Payload);
        }

        [Fact]
        public void AUserAgentWithACommentIsJoinedWhole()
        {
            var headers = new HttpRequestMessage().Headers;
            headers.UserAgent.ParseAdd("RenreRix/1.0 (Android 11)");

            // The product and its parenthesised comment come back as one string, exactly as they
            // were added.
            Assert.Equal("RenreRix/1.0 (Android 11)", Plugins.HttpRequestHeadersExtensions.ConcatUserAgentProductsHeaderValue(headers));
        }
    }
}
