/*
 * Supplies the app's endpoint list as an observable that first emits a cached config file from
 * disk and then a freshly downloaded copy. Downloads go through the gatekeeper and fall back to a
 * second host. A successful, non-empty download overwrites the cache, and a 404 from the first
 * host deletes it. Cached and downloaded bytes are decoded, read as UTF-8 JSON and reduced to the
 * "appEndpoints" list. Cache reads and writes lock on the shared directory object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Bradano.Meps.Jwpub.Cryptography;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Services.Endpoints
{
    internal sealed class EndpointProvider : IGatekeeperClient, IEndpointProvider
    {
        private const string ConfigBaseUrl = "https://app.cdn.example/catalogs/";
        private const string SecondaryConfigBaseUrl = "https://download.cdn.example/meps/app/v1/";
        private const string ConfigFileName = "catalog.53278119";

        private readonly HttpClient _httpClient;
        private readonly DirectoryInfo _configDirectory;
        /// <summary>
        /// A decoder built once from the factory for ConfigFileName, used on both cached and
        /// downloaded bytes before parsing.
        /// </summary>
        private readonly IDeobfuscator _deobfuscator;

        internal EndpointProvider(HttpClient httpClient, DirectoryInfo configCacheDirectory, Func<string, IDeobfuscator> getDeobfuscator)
        {
            _httpClient = httpClient;
            _configDirectory = configCacheDirectory;
            _deobfuscator = getDeobfuscator(ConfigFileName);
            // Defer makes each subscription read the cache anew; a failed fetch ends it after the
            // cached copy, any other failure ends it with an empty list instead of an error, and
            // empty bytes always map to an empty list.
            Endpoints = Observable.Defer(() => Observable.Return(ReadCachedConfigFile()))
                // Concat cache and current result
                .Concat(Observable.FromAsync(FetchEndpointConfigAsync)
                    .Where(httpContent => httpContent != null)
                    .SelectMany(httpContent => httpContent.ReadAsByteArrayAsync())
                    .Where(data => data.Any())
                    .Do(SaveConfigToDisk)
                    .Catch(Observable.Empty<byte[]>()))
                // On failure, fall back to an empty array
                .Catch(Observable.Return(new byte[0]))
                .Select(bytes => bytes.Any() ? ParseEndpoints(bytes) : new List<Endpoint>());
        }

        /// <summary>
        /// Each subscriber first gets the cached list, or an empty list when no cache exists, and
        /// then possibly a second list from the download. The download is saved to disk before it
        /// is parsed.
        /// </summary>
        public IObservable<IReadOnlyList<Endpoint>> Endpoints { get; }

        private byte[] ReadCachedConfigFile()
        {
            // Locking the shared DirectoryInfo keeps this read from overlapping SaveConfigToDisk
            // on the same instance.
            lock (_configDirectory)
            {
                var configFile = _configDirectory.EnumerateFiles().FirstOrDefault(file => file.Name == ConfigFileName);
                if (configFile == null)
                {
                    // The pipeline turns an empty array into an empty endpoint list.
                    return new byte[0];
                }

                using (var fileStream = configFile.OpenRead())
                using (var memory = new MemoryStream())
                {
                    fileStream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// A null result means there is no usable download. A null primary response stops here
        /// without trying the secondary host; only non-success statuses other than 404 fall through
        /// to it.
        /// </summary>
        private async Task<HttpContent> FetchEndpointConfigAsync()
        {
            var response = await HttpGetWithGatekeeperAsync(ConfigBaseUrl + ConfigFileName).ConfigureAwait(false);
            if (response == null)
            {
                return null;
            }

            if (response.IsSuccessStatusCode)
            {
                return response.Content;
            }

            // A 404 removes the cached file, so later subscriptions begin with an empty list
            // rather than the old cached copy.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Search for and delete copy in our cache
                var configFile = _configDirectory.EnumerateFiles().FirstOrDefault(file => file.Name == ConfigFileName);
                if (configFile != null)
                {
                    configFile.Delete();
                }

                return null;
            }

            var secondaryResponse = await HttpGetWithGatekeeperAsync(SecondaryConfigBaseUrl + ConfigFileName).ConfigureAwait(false);
            return secondaryResponse != null && secondaryResponse.IsSuccessStatusCode ? secondaryResponse.Content : null;
        }

        private void SaveConfigToDisk(byte[] bytes)
        {
            var cachePath = Path.Combine(_configDirectory.FullName, ConfigFileName);
            lock (_configDirectory)
            {
                if (File.Exists(cachePath))
                {
                    // OpenWrite does not truncate, so SetLength trims the tail. Writing 300 bytes
                    // over a 500-byte file would otherwise leave bytes 300 to 499 of the old copy.
                    using (var file = File.OpenWrite(cachePath))
                    {
                        file.Write(bytes, 0, bytes.Length);
                        file.SetLength(bytes.Length);
                    }
                }
                else
                {
                    using (var file = File.Create(cachePath))
                    {
                        file.Write(bytes, 0, bytes.Length);
                    }
                }
            }
        }

        /// <summary>
        /// The request passes through the gatekeeper call with a one-element string array. If
        /// building or sending the request throws synchronously, the result is null instead.
        /// </summary>
        private Task<HttpResponseMessage> HttpGetWithGatekeeperAsync(string uri) => this.GatekeeperAsync()
            .GetResultOrDefaultAsync(() =>
            {
                try
                {
                    return _httpClient.SendAsync(new HttpRequestMessage
                    {
                        RequestUri = new Uri(uri),
                        Method = HttpMethod.Get,
                    });
                }
                catch
                {
                    return null;
                }
            }, new[] { "offline_mode_gate_locked" });

        /// <summary>
        /// Decodes the bytes, reads them as UTF-8 JSON and returns only the appEndpoints list. The
        /// other two lists are read but dropped, and a missing key gives null.
        /// </summary>
        private IReadOnlyList<Endpoint> ParseEndpoints(byte[] config) =>
            JsonConvert.DeserializeObject<EndpointsDto>(Encoding.UTF8.GetString(_deobfuscator.Deobfuscate(config))).AppPoints;

        private class EndpointsDto
        {
            [JsonProperty("apiEndpoints")]
            public ReadOnlyCollection<Endpoint> ApiPoints { get; set; }

            [JsonProperty("appEndpoints")]
            public ReadOnlyCollection<Endpoint> AppPoints { get; set; }

            [JsonProperty("downloadEndpoints")]
            public ReadOnlyCollection<Endpoint> DownloadPoints { get; set; }
        }
    }
}
