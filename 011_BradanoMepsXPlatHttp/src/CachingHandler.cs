/*
 * Caches successful GET responses in memory, keyed by the full request URI, and answers later GETs
 * for the same URI from that cache. On a miss, SendAsync forwards the request down the handler
 * chain. It stores the response only when it succeeded, reports a positive Content-Length and
 * carries a Cache-Control max-age, which becomes the entry's absolute lifetime.
 * CreateCacheEntryAsync snapshots the body bytes, status line and headers into a CacheEntry, and
 * RestoreResponse rebuilds a new HttpResponseMessage from it on each hit. Non-GET requests pass
 * straight through.
 */
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Http
{
    public sealed class CachingHandler : DelegatingHandler
    {
        /// <summary>
        /// Entry sizes are body byte counts, so this default caps cached bodies at about 5,000,000
        /// bytes in total.
        /// </summary>
        private const long FiveMB = 5_000_000;

        private readonly MemoryCache _cache;

        public CachingHandler(
            long sizeLimit = FiveMB,
            double compactionPercentage = 0.5)
        {
            // Because SizeLimit is set, every entry added must declare a Size, or MemoryCache
            // rejects it; compactionPercentage is the fraction of entries removed when the cache
            // compacts.
            _cache = new MemoryCache(new MemoryCacheOptions
            {
                SizeLimit = sizeLimit,

                CompactionPercentage = compactionPercentage,
            });
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;

            string cacheKey = request.RequestUri.ToString();
            // Only GET requests are answered from the cache.
            if (request.Method == HttpMethod.Get && _cache.TryGetValue(cacheKey, out CacheEntry cachedEntry))
            {
                return RestoreResponse(request, cachedEntry);
            }

            // The GET check comes first, so a non-GET request is not sent here and response stays
            // null.
            if (request.Method == HttpMethod.Get &&
                (response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false)) is not null &&
                response.IsSuccessStatusCode &&
                response.Content?.Headers?.ContentLength is long bytes &&
                bytes > 0 &&
                response.Headers.CacheControl?.MaxAge is TimeSpan maxAge)
            {
                CacheEntry entry = await CreateCacheEntryAsync(response).ConfigureAwait(false);
                // The stored Size is the body length, so a 1,200 byte body uses 1,200 of the
                // SizeLimit.
                _cache.Set(cacheKey, await CreateCacheEntryAsync(response).ConfigureAwait(false), new MemoryCacheEntryOptions
                {
                    Size = entry.Data.Length,

                    AbsoluteExpirationRelativeToNow = maxAge,
                });
                return response;
            }

            // A GET that was sent but not cached returns its response here, and a non-GET request
            // is sent only now.
            return response ?? await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        private static HttpResponseMessage RestoreResponse(
            HttpRequestMessage request,
            CacheEntry cachedEntry)
        {
            // A new message is built for every hit so that callers never share or dispose one
            // cached response object.
            HttpResponseMessage newResponse = new HttpResponseMessage
            {
                ReasonPhrase = cachedEntry.ResponseCopy.ReasonPhrase,
                StatusCode = cachedEntry.ResponseCopy.StatusCode,
                Version = cachedEntry.ResponseCopy.Version,
            };
            if (cachedEntry.Headers is not null)
            {
                foreach (KeyValuePair<string, IEnumerable<string>> header in cachedEntry.Headers)
                {
                    if (!string.IsNullOrEmpty(header.Key) && header.Value is not null)
                    {
                        newResponse.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }

            // The body is served from the cached byte array, so no network stream is involved.
            newResponse.Content = new ByteArrayContent(cachedEntry.Data);
            if (cachedEntry.ContentHeaders is not null)
            {
                foreach (KeyValuePair<string, IEnumerable<string>> header in cachedEntry.ContentHeaders)
                {
                    if (!string.IsNullOrEmpty(header.Key) && header.Value is not null)
                    {
                        newResponse.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }

            // This links the restored response to the request that was just made, not to the
            // request that filled the cache.
            newResponse.RequestMessage = request;
            return newResponse;
        }

        /// <summary>
        /// Only headers with at least one value are kept, so RestoreResponse never re-adds empty
        /// headers.
        /// </summary>
        private static async Task<CacheEntry> CreateCacheEntryAsync(HttpResponseMessage response)
            => new(
                Data: await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false),
                ResponseCopy: new HttpResponseMessage()
                {
                    ReasonPhrase = response.ReasonPhrase,
                    StatusCode = response.StatusCode,
                    Version = response.Version
                },
                Headers: response.Headers
                    .Where(h => h.Value is not null && h.Value.Any())
                    .ToDictionary(h => h.Key, h => h.Value),
                ContentHeaders: response.Content.Headers
                    .Where(h => h.Value is not null && h.Value.Any())
                    .ToDictionary(h => h.Key, h => h.Value)
            );

        private record CacheEntry(
            byte[] Data,
            HttpResponseMessage ResponseCopy,
            Dictionary<string, IEnumerable<string>> Headers,
            Dictionary<string, IEnumerable<string>> ContentHeaders);
    }
}
