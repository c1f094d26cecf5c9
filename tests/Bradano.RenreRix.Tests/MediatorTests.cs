/*
 * Runs the mediator client against an in-process HTTP server serving a fake catalog: a languages
 * index pointing to an English catalog of categories and three video items, two of them tagged as
 * convention releases. Catalog builds each file as a gzipped run of concatenated JSON objects,
 * starting with a schema version and a signature entry, and AnySignature accepts every signature
 * so that entry passes. Answer serves those files with a fixed ETag, so a repeated availability
 * check is answered with 304. UpdatedClientAsync carries out the check-then-update steps each test
 * needs before it queries categories, items and convention days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Bradano.Meps.Mediator;
using Bradano.Meps.Mediator.Entity;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class MediatorTests
    {
        private sealed class AnySignature : ISignatureValidator
        {
            public bool IsSignatureValid(Stream stream, string assetName) => true;
        }

        /// <summary>
        /// Single quotes in the object strings become double quotes, so the JSON can be written
        /// inside C# strings without escaping; the objects are joined with no separator.
        /// </summary>
        private static byte[] Catalog(params string[] objects)
        {
            var json = "{\"type\":\"catalogSchemaVersion\",\"o\":1}{\"type\":\"signature\",\"o\":\"-\"}" +
                string.Concat(objects.Select(o => o.Replace('\'', '"')));
            using var zipped = new MemoryStream();
            using (var gzip = new GZipStream(zipped, CompressionMode.Compress))
                gzip.Write(Encoding.UTF8.GetBytes(json));
            return zipped.ToArray();
        }

        /// <summary>
        /// For example, Item("cr", 12, true) gives the natural key pub-cr_E_12_VIDEO, matching the
        /// ConvDay12 entry, and the language-agnostic key pub-cr_12_VIDEO, and tags it
        /// ConventionRelease; with false the tags list is empty.
        /// </summary>
        private static string Item(string pub, int track, bool convention) =>
            $"{{'type':'media-item','o':{{'naturalKey':'pub-{pub}_E_{track}_VIDEO','languageAgnosticNaturalKey':'pub-{pub}_{track}_VIDEO'," +
            $"'keyParts':{{'languageCode':'E','formatCode':'VIDEO','pubSymbol':'{pub}','track':{track}}},'title':'{pub} {track}'," +
            $"'checksums':['c{track}'],'tags':[{(convention ? "'ConventionRelease'" : "")}]}}}}";

        /// <summary>
        /// Files are keyed by request path; the Studio subcategory lists ivt 1 and cr 1, and the
        /// ConvDay categories list the convention items by day number.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>
        {
            ["/catalogs/media/languages.json.gz"] = Catalog("{'type':'languages','o':[{'languageSymbol':'E','catalogFilePath':'E.json.gz'}]}"),
            ["/catalogs/media/E.json.gz"] = Catalog(
                "{'type':'language','o':{'symbol':'E','name':'English','vernacular':'English','locale':'en'}}",
                "{'type':'category','o':{'key':'VideoOnDemand','images':{'cvr':{'sm':'/cvr_sm.jpg','lg':'/cvr_lg.jpg'}},'subcategories':[{'key':'Studio','media':['pub-ivt_E_1_VIDEO','pub-cr_E_1_VIDEO']," +
                "'images':{'lsr':{'xs':'/lsr_xs.jpg','sm':'/lsr_sm.jpg','lg':'/lsr_lg.jpg'}}}]}}",
                "{'type':'category','o':{'key':'ConvReleases','subcategories':[{'key':'ConvDay1','media':['pub-cr_E_1_VIDEO']},{'key':'ConvDay12','media':['pub-cr_E_12_VIDEO']}]}}",
                Item("ivt", 1, false), Item("cr", 1, true), Item("cr", 12, true)),
        };

        /// <summary>
        /// The checks run in order: an unknown path gets 404 before any ETag logic, a request
        /// carrying ETag "v1" gets 304 with no body, and otherwise the ETag is set and the body is
        /// written only for GET, so HEAD gets headers alone; the request number is ignored.
        /// </summary>
        internal static Task Answer(HttpListenerContext context, int _)
        {
            if (!Files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                context.Response.StatusCode = 404;
            else if (context.Request.Headers["If-None-Match"] == "\"v1\"")
                context.Response.StatusCode = 304;
            else
            {
                context.Response.Headers["ETag"] = "\"v1\"";
                if (context.Request.HttpMethod == "GET")
                    context.Response.OutputStream.Write(body);
            }
            context.Response.Close();
            return Task.CompletedTask;
        }

        private static async Task<IMediatorClient> UpdatedClientAsync(LocalServer server)
        {
            // Each client gets a fresh temp folder, so no stored catalog or ETag carries over
            // between tests; the base address passes only the scheme, host and port of BaseUri.
            var client = MediatorClient.Create(new HttpClient(), () => server.BaseUri.GetLeftPart(UriPartial.Authority), Directory.CreateTempSubdirectory().FullName, 1.0, new AnySignature());
            // Nothing is stored yet, so the first check for E finds exactly one content, with
            // status New.
            var found = Assert.Single((await client.GetContentAvailabilityAsync(new HashSet<string> { "E" }, false)).AvailableContents);
            Assert.Equal(ContentAvailabilityStatus.New, found.ContentStatus);
            // Updates from the locator that the check returned, with no addenda.
            var update = await client.UpdateLanguagesAsync(new HashSet<ILanguageDataLocator> { found.Locator }, new HashSet<MediaAddendum>(), false);
            Assert.Equal(UpdateResult.Succeeded, Assert.Single(update).Result);
            return client;
        }

        [Fact]
        public async Task UpdatesALanguageAndQueriesCategoriesAndItems()
        {
            using var server = new LocalServer(Answer);
            var client = await UpdatedClientAsync(server);

            Assert.Equal("English", Assert.Single(client.GetLocallyAvailableLanguages()).Name);
            // A category with only cover images still has a square image.
            Assert.Equal("/cvr_lg.jpg", client.GetRootCategory("E", CategoryType.VideoOnDemand).Images.SquareFullSizeImageUrl);
            var studio = Assert.Single(client.GetRootCategory("E", CategoryType.VideoOnDemand).Subcategories);
            // Wide images come from the lsr set, with sm as the wide image and lg as the full
            // size.
            Assert.Equal(("Studio", "E", "/lsr_sm.jpg", "/lsr_lg.jpg"), (studio.Key, studio.Language.Symbol, studio.Images.WideImageUrl, studio.Images.WideFullSizeImageUrl));
            // Convention releases show only when asked for.
            Assert.Equal(new[] { "ivt 1" }, client.GetMediaItems(studio).Select(i => i.Title));
            Assert.Equal(new[] { "ivt 1", "cr 1" }, client.GetMediaItems(studio, true).Select(i => i.Title));

            // A lookup by the language-agnostic key finds the convention item, whose
            // IsConventionRelease comes from its tag.
            var item = client.FindLocalMediaItem("E", "pub-cr_1_VIDEO");
            Assert.Equal(("cr 1", MediaType.Video, true, "E"), (item.Title, item.Type, item.IsConventionRelease, item.MediatorLanguageSymbol));
            // A lookup by media type, language, symbol and track, with the two middle arguments
            // null.
            Assert.Equal("ivt 1", client.FindLocalMediaItem(MediaType.Video, "E", "ivt", null, null, 1).Title);
        }

        [Fact]
        public async Task ReadsTwoDigitConventionDaysAndSkipsAnUnchangedCatalog()
        {
            using var server = new LocalServer(Answer);
            var client = await UpdatedClientAsync(server);

            // The days come from ConvDay1 and ConvDay12, so 12 must be read as a two-digit number
            // and not as day 1.
            Assert.Equal(new[] { 1, 12 }, client.GetDaysWithConventionReleases("E"));
            Assert.Equal("cr 12", Assert.Single(client.GetConventionReleases("E", 12)).Title);

            // The stored ETag makes the server answer 304.
            var again = Assert.Single((await client.GetContentAvailabilityAsync(new HashSet<string> { "E" }, false)).AvailableContents);
            Assert.Equal(ContentAvailabilityStatus.AlreadyUpToDate, again.ContentStatus);
        }
    }
}
