/*
 * Defines the contract for queueing a download of a source URI to a destination, then cancelling,
 * querying and observing it. A request is picked out either by its source URI or by a predicate
 * over a description string. That is the same string Enqueue can attach, and the one
 * GetCurrentRequests returns beside each URI.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Threading.Tasks;

#nullable enable

namespace Bradano.Meps.XPlat.Http
{
    public interface IDownloadManager
    {
        Task Cancel(Uri source);
        Task Cancel(Func<string, bool> findDescription);
        Task CancelAll();

        Task Enqueue(
            Uri source,
            Uri destination,
            string? description = null,
            bool canUseMeteredConnection = false,
            HttpHeaderValueCollection<ProductInfoHeaderValue>? userAgent = null,
            AuthenticationHeaderValue? authorization = null);

        Task<IEnumerable<(Uri Uri, string Description)>> GetCurrentRequests();

        Task<bool> IsWithDownloadManager(Uri source);
        Task<bool> IsWithDownloadManager(Func<string, bool> findDescription);

        IObservable<DownloadProgress> WhenUpdated(Uri source);
        IObservable<DownloadProgress> WhenUpdated(Func<string, bool> findDescription);
        IObservable<DownloadProgress> WhenAnyUpdated();
    }
}
