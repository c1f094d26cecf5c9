/*
 * Declares remote helpers: observable downloads into a directory, root URL resolution, raw stream
 * fetches, and text reading from gzip or zip streams.
 */
using System;
using System.IO;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal interface IRemoteApi
    {
        /// <summary>
        /// Only the zip download takes a ValidateAsset delegate; the gzip and plain downloads do
        /// not.
        /// </summary>
        IObservable<FileInfo> DownloadZip(string url, DirectoryInfo destination, ValidateAsset validateZippedAsset);

        IObservable<FileInfo> DownloadGZip(string url, DirectoryInfo destination);

        IObservable<FileInfo> DownloadFile(string url, DirectoryInfo destination);

        IObservable<string> ResolveRootUrl(string baseUri);

        IObservable<Stream> Fetch(string url);

        /// <summary>
        /// These two return a string synchronously, not an observable.
        /// </summary>
        string ReadAllGzip(Stream zippedStream);

        string ReadAllZip(Stream zippedStream);
    }
}
