using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Plugins
{
    /// <summary>
    /// Describes one state of a background download: in progress, completed with a file, or
    /// cancelled.
    /// </summary>
    public interface IDownloadProgressReport
    {
        Uri RequestUri { get; }

        /// <summary>
        /// A fraction where 1 means completed; a cancelled report carries 0.
        /// </summary>
        double Progress { get; }

        /// <summary>
        /// Set only on completion; null while downloading or after cancellation.
        /// </summary>
        Uri DownloadedFile { get; }

        bool WasCancelled { get; }
    }

    /// <summary>
    /// Every operation returns a result wrapper, so callers inspect Error rather than catch
    /// exceptions for request failures.
    /// </summary>
    public interface IHttpClient
    {
        /// <summary>
        /// Reports on the download progress of files dispatched by <see cref="DispatchDownloadAsync"/>.
        /// </summary>
        IObservable<INetworkRequestResult<IDownloadProgressReport>> DownloadProgressReports { get; }

        /// <summary>
        /// Asynchronously sends a <paramref name="requestMessage"/>.
        /// </summary>
        /// <param name="requestMessage">The <see cref="HttpRequestMessage"/> to send.</param>
        /// <returns>A task which will result in a <see cref="INetworkRequestResult{TResult}"/> encapsulating an <see cref="HttpResponseMessage"/> on success.</returns>
        Task<INetworkRequestResult<HttpResponseMessage>> SendAsync(HttpRequestMessage requestMessage);

        /// <summary>
        /// Asynchronously sends a <paramref name="requestMessage"/>.
        /// </summary>
        /// <param name="requestMessage">A prepared <see cref="HttpRequestMessage"/> for the request.</param>
        /// <param name="completionOption">Indicate whether the request should return if just response headers are available.</param>
        /// <returns>A task which will result in a <see cref="INetworkRequestResult{TResult}"/> encapsulating an <see cref="HttpResponseMessage"/> on success.</returns>
        /// <remarks>
        /// This method does not dispose the <paramref name="requestMessage"/> nor the result. Maintaining the lifecycle of an implementing instance is the caller's responsibility.
        /// </remarks>
        Task<INetworkRequestResult<HttpResponseMessage>> SendAsync(HttpRequestMessage requestMessage, HttpCompletionOption completionOption);

        /// <summary>
        /// Issues an asynchronous HTTP GET request, deserializing the response payload according to a known content type.
        /// </summary>
        /// <typeparam name="TPayload">The type of the response payload</typeparam>
        /// <param name="requestMessage">A prepared <see cref="HttpRequestMessage"/> for the request.</param>
        /// <returns>A task which will result in a <see cref="INetworkRequestResult{TResult}"/> encapsulating a deserialized payload on success.</returns>
        /// <remarks>This method does not dispose the <paramref name="requestMessage"/>. Maintaining the lifecycle of an implementing instance is the caller's responsibility.</remarks>
        Task<INetworkRequestResult<TPayload>> GetAsync<TPayload>(HttpRequestMessage requestMessage);

        /// <summary>
        /// Issues an asynchronous HTTP GET request, deserializing the response payload according to a known content type.
        /// </summary>
        /// <typeparam name="TPayload">The expected type of the response payload.</typeparam>
        /// <param name="requestUriString">The URI with which to the request should be made.</param>
        /// <returns>A task which will result in a <see cref="INetworkRequestResult{TResult}"/> encapsulating a deserialized payload on success.</returns>
        Task<INetworkRequestResult<TPayload>> GetAsync<TPayload>(string requestUriString);

        /// <summary>
        /// Issues an asynchronous HTTP GET request, deserializing the response payload according to a known content type.
        /// </summary>
        /// <typeparam name="TPayload">The expected type of the response payload.</typeparam>
        /// <param name="requestUri">The <see cref="Uri"/> with which to make the request.</param>
        /// <returns>A task which will result in a <see cref="INetworkRequestResult{TResult}"/> encapsulating a deserialized payload on success.</returns>
        Task<INetworkRequestResult<TPayload>> GetAsync<TPayload>(Uri requestUri);

        /// <summary>
        /// Gets a list of the destination files of all active downloads.
        /// </summary>
        Task<IReadOnlyList<Uri>> GetPendingDownloadsAsync();

        /// <summary>
        /// Download a <paramref name="requestUri"/> to a destination <paramref name="destinationFile"/> in the background, facilitating interruption and eventual resumption of the process.
        /// </summary>
        /// <param name="requestUri">The URI from which the file should be downloaded.</param>
        /// <param name="destinationFile">A unique file reference to which the download should be directed.</param>
        /// <returns>An <see cref="INetworkRequestResult"/> describing whether the download request has been accepted.</returns>
        /// <remarks>Use <see cref="DownloadProgressReports"/> to subscribe to progress notification events from pending downloads. For real-time blocking progress monitoring, use <see cref="GetAsync{TPayload}(HttpRequestMessage)"/> for all but large files.</remarks>
        Task<INetworkRequestResult> DispatchDownloadAsync(Uri requestUri, Uri destinationFile);

        /// <summary>
        /// Cancels an already-dispatched download.
        /// </summary>
        /// <param name="requestUri">The <see cref="Uri"/> associated with the download to be cancelled.</param>
        /// <returns>A task that represents the cancellation attempt, but not necessarily the completion of the cancellation operation.</returns>
        Task CancelDownloadAsync(Uri requestUri);

        /// <summary>
        /// Cancels all downloads.
        /// </summary>
        /// <returns>A task that represents the cancellation attempt, but not necessarily the completion of the cancellation operation.</returns>
        /// <remarks>Unlike other cancellation methods, this method is not thread-blocking. However, the cancellations may continue after the returned task has completed.</remarks>
        Task CancelAllDownloadsAsync();
    }
}
