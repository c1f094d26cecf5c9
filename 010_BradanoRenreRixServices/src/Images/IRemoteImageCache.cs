/*
 * Declares a remote image fetcher that maps a URI to an observable string.
 */
using System;
using System.Net.Http.Headers;
using System.Reactive;

namespace Bradano.RenreRix.Services.Images
{
    public interface IRemoteImageCache
    {
        IObservable<string> FetchImage(Uri remoteUri, AuthenticationHeaderValue authentication = null);
    }
}
