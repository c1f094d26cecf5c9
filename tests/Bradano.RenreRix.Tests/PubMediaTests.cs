/*
 * Tests the pub-media client against a LocalServer that answers only two publication and language
 * pairs and returns 404 for everything else. Every request's path and query is recorded, so the
 * client's retry in the universal language can be checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Query;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class PubMediaTests
    {
        [Fact]
        public async Task QueriesLinksForAPublicationAndFallsBackToUnivOn404()
        {
            var asked = new List<string>();
            // The handler is called for every request; n is not used.
            using var server = new LocalServer((context, n) =>
            {
                asked.Add(context.Request.Url.PathAndQuery);
                var query = context.Request.QueryString;
                // sjj has English audio with markers; ivt exists only as universal video.
                var json = (query["pub"], query["langwritten"]) switch
                {
                    ("sjj", "E") => "{'files':{'E':{'MP3':[{'title':'Song 1','track':1,'mimetype':'audio/mpeg','file':{'url':'/sjj_E_001.mp3','checksum':'c1'}," +
                                    "'markers':{'markers':[{'label':'v1','startTime':'00:00:01','duration':'00:00:02'}]}}," +
                                    "{'title':'All','mimetype':'application/zip','file':{'url':'/sjj_E.zip'}}]}}}",
                    ("ivt", "univ") => "{'files':{'univ':{'MP4':[{'title':'Intro','mimetype':'video/mp4','file':{'url':'/ivt_univ.mp4'},'markers':null}]}}}",
                    _ => null,
                };
                // The JSON is written with single quotes for readability and switched to double
                // quotes before it is sent.
                if (json != null)
                    return LocalServer.WriteAsync(context, json.Replace('\'', '"'));
                // Any other pair gets 404, which leads the client to retry with univ and to report
                // an error if that misses too.
                context.Response.StatusCode = 404;
                context.Response.Close();
                return Task.CompletedTask;
            });
            // Only the scheme, host and port are given as the base; the client adds the API path
            // itself.
            var client = PubMediaClient.Create(new HttpClient(), () => server.BaseUri.GetLeftPart(UriPartial.Authority));

            var songs = await client.QueryBuilder.BuildForPublication("sjj", "E", "E", null, FileFormat.Audio).GetMediaFilesAsync();
            // Zip files are left out of a publication's links.
            var song = Assert.Single(songs.Payload[FileFormat.Audio]);
            Assert.Equal(("Song 1", "/sjj_E_001.mp3", "v1"), (song.Title, song.File.DownloadUrl, Assert.Single(song.Markers.Markers).Label));

            var video = await client.QueryBuilder.BuildForPublication("ivt", "E", "E", null, FileFormat.Video).GetMediaFilesAsync();
            var intro = Assert.Single(video.Payload[FileFormat.Video]);
            // A JSON null for markers comes through as null.
            Assert.Equal(("/ivt_univ.mp4", null), (intro.File.DownloadUrl, intro.Markers));
            // The retry asks for the universal language with the UI language for the titles.
            Assert.Equal("/apis/pub-media/GETPUBMEDIALINKS?pub=ivt&langwritten=univ&fileformat=mp4%2Cm4v&txtCMSLang=E", asked.Last());

            // xyz is answered in neither E nor univ, so the result carries the 404 status instead
            // of a payload.
            var missing = await client.QueryBuilder.BuildForPublication("xyz", "E", "E").GetMediaFilesAsync();
            Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.Error.StatusCode);
        }
    }
}
