/*
 * Wraps HTTP access to a catalog server in single-value Rx observables. It resolves a versioned
 * root URL from a manifest, returns raw response streams, decompresses gzip or zip payloads into
 * text, and saves downloads into a directory. Because each request starts inside
 * Observable.FromAsync, the GET is sent only when the observable is subscribed. The three download
 * methods share GetResponse, which turns a non-success status into an error before any body is
 * read. The only state shared between calls is the injected HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog.Reactive;
using System.Linq;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    /// <summary>
    /// Talks to the catalog server through the injected HttpClient and turns each request into a
    /// single-value observable.
    /// </summary>
    internal sealed class RemoteApi: IRemoteApi
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// The client is stored as given and used for every request this class makes.
        /// </summary>
        internal RemoteApi(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public IObservable<string> ResolveRootUrl(string baseUrl)
        {
            // With a base of "x", versionRoot is "x/v4" and the manifest is requested from
            // "x/v4/manifest.json".
            var versionRoot = baseUrl + "/v4";
            return Observable
                .FromAsync(() => _httpClient.GetAsync(versionRoot + "/manifest.json"))
                .Catch((HttpRequestException _) => Observable.Return((HttpResponseMessage)null))
                .WhereNotNull()
                .SelectMany(result =>
                {
                    // A missing or forbidden manifest is not an error; the unversioned root is
                    // used as is.
                    if (result.StatusCode == HttpStatusCode.NotFound || result.StatusCode == HttpStatusCode.Forbidden)
                    {
                        return Observable.Return(versionRoot);
                    }

                    try
                    {
                        // Any other non-success status ends the sequence with a
                        // CatalogUpdateException marked ResolveUrlFailed, carrying the original
                        // exception.
                        result.EnsureSuccessStatusCode();
                    }
                    catch (Exception ex)
                    {
                        throw new CatalogUpdateException(CatalogUpdateError.ResolveUrlFailed, "fetching catalog manifest", ex);
                    }
                    return result.Content.ReadAsStringAsync().ToObservable()
                        .Select(content =>
                        {
                            var versions = JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
                            // A manifest whose JSON is the literal null deserializes to null.
                            if (versions == null)
                            {
                                throw new CatalogUpdateException(CatalogUpdateError.ResolveUrlFailed, "deserializing manifest", null);
                            }

                            // For a manifest of {"current":"7"} the result is "x/v4/7"; if the
                            // "current" key is absent, the dictionary lookup throws and that
                            // exception is not wrapped.
                            return versionRoot + "/" + versions["current"];
                        });
                })
                .DefaultIfEmpty(versionRoot);
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public IObservable<Stream> Fetch(string uri)
        {
            // A non-success status makes EnsureSuccessStatusCode throw inside Do, so the
            // observable errors instead of emitting a stream.
            return Observable
                .FromAsync(() => _httpClient.GetAsync(uri))
                .Do(response => response.EnsureSuccessStatusCode())
                .SelectMany(response => response.Content.ReadAsStreamAsync());
        }

        public string ReadAllGzip(Stream zippedStream)
        {
            // Disposing the GZipStream also closes the stream passed in.
            using (var gzip = new GZipStream(zippedStream, CompressionMode.Decompress))
            {
                using (var reader = new StreamReader(gzip))
                {
                    // The entire decompressed payload is read into memory as one string.
                    return reader.ReadToEnd();
                }
            }
        }

        public string ReadAllZip(Stream zippedStream)
        {
            // Disposing the archive also closes the stream passed in; only the first entry is
            // read.
            using (var archive = new ZipArchive(zippedStream))
            {
                // First() throws when the archive has no entries.
                using (var stream = archive.Entries.First().Open())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        public IObservable<FileInfo> DownloadZip(string uri, DirectoryInfo destination, ValidateAsset validateZippedAsset)
        {
            // A validator that returns false stops the download with InvalidSignatureException
            // before the archive is opened or any file is written.
            return GetResponse(uri)
                .SelectMany(async response =>
                {
                    using (var responseStream = await response.Content.ReadAsStreamAsync())
                    {
                        // The validator receives the raw compressed response stream together with
                        // the uri.
                        if (!validateZippedAsset(responseStream, uri))
                        {
                            throw new InvalidSignatureException(uri);
                        }

                        using (var archive = new ZipArchive(responseStream))
                        {
                            // The saved file drops only the last extension, so "a/data.json.zip"
                            // is written as "data.json". An existing file of that name is
                            // overwritten.
                            var path = Path.Combine(destination.FullName, Path.GetFileNameWithoutExtension(uri));
                            // Only the first entry is extracted, and an archive with no entries
                            // throws.
                            using (var stream = archive.Entries.First().Open())
                            {
                                using (var fs = File.Create(path))
                                {
                                    stream.CopyTo(fs);
                                    return new FileInfo(path);
                                }
                            }
                        }
                    }
                });
        }

        public IObservable<FileInfo> DownloadGZip(string uri, DirectoryInfo destination)
        {
            return GetResponse(uri)
                .SelectMany(async response =>
                {
                    using (var responseStream = await response.Content.ReadAsStreamAsync())
                    {
                        using (var gzip = new GZipStream(responseStream, CompressionMode.Decompress))
                        {
                            // As with zip downloads, only the last extension is dropped, so
                            // "a/data.json.gz" becomes "data.json".
                            var fileInfo = new FileInfo(Path.Combine(destination.FullName, Path.GetFileNameWithoutExtension(uri)));
                            // Create truncates an existing file of the same name, so a repeated
                            // download replaces the earlier copy.
                            using (var fs = fileInfo.Create())
                            {
                                gzip.CopyTo(fs);
                                return fileInfo;
                            }
                        }
                    }
                });
        }

        public IObservable<FileInfo> DownloadFile(string uri, DirectoryInfo destination)
        {
            return GetResponse(uri)
                .SelectMany(async response =>
                {
                    using (var responseStream = await response.Content.ReadAsStreamAsync())
                    {
                        // Unlike the compressed downloads, the full file name is kept.
                        var fileInfo = new FileInfo(Path.Combine(destination.FullName, Path.GetFileName(uri)));
                        // An existing file at this path is overwritten.
                        using (var fs = fileInfo.Create())
                        {
                            responseStream.CopyTo(fs);
                            return fileInfo;
                        }
                    }
                });
        }

        /// <summary>
        /// Unlike Fetch, this returns the whole response message, so each download method decides
        /// how to read and decompress the body.
        /// </summary>
        private IObservable<HttpResponseMessage> GetResponse(string uri)
        {
            return Observable
                .FromAsync(() => _httpClient.GetAsync(uri))
                .Do(response => response.EnsureSuccessStatusCode())
                .Select(response => response);
        }
    }
}
