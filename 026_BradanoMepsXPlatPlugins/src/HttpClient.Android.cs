/*
 * Runs HTTP requests through a swappable System.Net.Http.HttpClient and file downloads through the
 * Android DownloadManager, and publishes download progress, completion, failure and cancellation
 * on one synchronized subject. Each public member forwards to TestInstance when one is set for the
 * current async flow, and otherwise to a Platform method. Download requests live in the static
 * CurrentRequests list, guarded by CurrentRequestsSync. Dispatch adds an entry and hands it to
 * DownloadManager only when no entry already holds a DownloadId; a 500 ms poller per job reports
 * progress. The completion broadcast receiver then dispatches the next queued entry, removes the
 * finished one and reports its outcome, while the static constructor seeds the list from jobs
 * DownloadManager still lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Net;
using File = Java.IO.File;
using Uri = System.Uri;

namespace Bradano.Meps.XPlat.Plugins
{
    /// <summary>
    /// Static facade: the static constructor runs on first use of any member, so the first call
    /// registers the broadcast receiver and queries DownloadManager before doing anything else.
    /// </summary>
    public static class HttpClient
    {
        /// <summary>
        /// Android System.Net.Http.HttpClient now wraps OkHttp, and all OkHttp failures throw IOException, forcing us
        /// to interrogate the string message to handle device network changes. So we use Android.App.DownloadManager,
        /// which has more direct need for "well known status codes" so the underlying network stack is not able to obfuscate
        /// thoroughly enough that it smothers this information
        /// </summary>
        private const DownloadStatus AwaitingCompletion = (DownloadStatus) 7; // Not in Xamarin.Android, only Java.Android

        /// <summary>
        /// Download notifications are technically distinctly identifiable and sent over the application broadcast
        /// channel, via a special intent action.
        /// </summary>
        static HttpClient()
        {
            // By the time this body runs, every static field initializer has already run,
            // including CurrentRequests, CurrentRequestsSync and DownloadProgressReportsSubject,
            // so the seeding below can use them.
            Application.Context.RegisterReceiver(new DownloadCompletedBroadcastReceiver(), new IntentFilter("android.intent.action.DOWNLOAD_COMPLETE"));
            DownloadManager = (DownloadManager) Application.Context.GetSystemService(Context.DownloadService);

            // Seed the current requests list with in-progress DownloadManager jobs, which might be running across app restarts too.
            ICursor? cursor = null;
            try
            {
                var query = new DownloadManager.Query();

                // Only DownloadManager jobs matching the AwaitingCompletion status filter are read
                // back. Each row becomes a tracked CurrentRequest that already holds its
                // DownloadId, so later dispatches treat it as running and queue behind it.
                query.SetFilterByStatus(AwaitingCompletion);
                cursor = DownloadManager.InvokeQuery(query);
                if (cursor.MoveToFirst())
                {
                    do
                    {
                        var downloadId = cursor.GetLong(cursor.GetColumnIndex("_id"));
                        var uri = new Uri(cursor.GetString(cursor.GetColumnIndex("uri")));
                        var uriLocalAsString = cursor.GetString(cursor.GetColumnIndex("local_uri"));
                        var localUri = new Uri(uriLocalAsString);

                        CurrentRequests.Add(new CurrentRequest
                        {
                            RequestUri = uri,
                            DestinationFile = localUri,
                            DownloadId = downloadId
                        });

                        // Seed any awaiting completions with a nominal zero-progress downloading result.
                        DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(uri, DownloadProgressReport.Downloading(uri, 0)));

                        // Each seeded job gets its own poller, so several seeded jobs can be
                        // polled at once.
                        StartPollingForProgress(cursor.GetLong(cursor.GetColumnIndex("_id")));
                    } while (cursor.MoveToNext());
                }
            }
            finally
            {
                // The cursor is closed even when a column read or a Uri constructor throws partway
                // through the rows.
                cursor?.Close();
            }
        }

        /// <summary>
        /// AsObservable hides the subject, so callers can subscribe but cannot push results into
        /// it.
        /// </summary>
        private static IObservable<INetworkRequestResult<IDownloadProgressReport>> PlatformDownloadProgressReports => DownloadProgressReportsSubject.AsObservable();

        private static Task<INetworkRequestResult<HttpResponseMessage>> PlatformSendAsync(HttpRequestMessage requestMessage, HttpCompletionOption completionOption) =>
                SharedSendAsync(requestMessage, completionOption);

        private static Task<INetworkRequestResult<TPayload>> PlatformGetAsync<TPayload>(HttpRequestMessage requestMessage) =>
                SharedGetAsync<TPayload>(requestMessage);

        private static async Task<IReadOnlyList<Uri>> PlatformGetPendingDownloadsAsync()
        {
            // The snapshot is taken under the lock, so the returned list is a copy that later
            // dispatches and removals do not change. It includes queued entries with no DownloadId
            // as well as dispatched ones.
            await CurrentRequestsSync.WaitAsync().ConfigureAwait(false);
            try
            {
                return CurrentRequests.Select(x => x.RequestUri).ToList();
            }
            finally
            {
                CurrentRequestsSync.Release();
            }
        }

        private static async Task<INetworkRequestResult> PlatformDispatchDownloadAsync(Uri requestUri, Uri destinationFile)
        {
            if (requestUri == null)
                throw new ArgumentNullException(nameof(requestUri));
            if (destinationFile == null)
                throw new ArgumentNullException(nameof(destinationFile));

            // The duplicate check and the add happen in one hold of the lock, so two concurrent
            // calls for the same Uri produce one entry and one NoOp. Duplicates are matched by
            // RequestUri only, so a second call with a different destinationFile still returns
            // NoOp and the first destination is kept.
            await CurrentRequestsSync.WaitAsync().ConfigureAwait(false);
            try
            {
                // Verify a single instance of the request exists in process
                if (CurrentRequests.FirstOrDefault(q => q.RequestUri.Equals(requestUri)) is not null)
                    return NetworkRequestResult.NoOp(requestUri);

                // Clean up any previous copy of the file locally (otherwise State==Paused, Reason=1000, "Waiting for network")
                var downloadedPreviously = new File(destinationFile.LocalPath);
                if (downloadedPreviously.Exists())
                    downloadedPreviously.Delete();

                // Ensure the local CurrentRequest registry contains the request details
                var currentRequest = new CurrentRequest { RequestUri = requestUri, DestinationFile = destinationFile };
                // The entry is added before the submitted check, but its DownloadId is still
                // UndispatchedDownloadNoAssignedId, so it never counts as already submitted.
                CurrentRequests.Add(currentRequest);

                // Ensure only one download at a time is dispatched to OS download manager
                var anyDownloadAlreadySubmitted = CurrentRequests.FirstOrDefault(q => q.DownloadId != UndispatchedDownloadNoAssignedId) is not null;
                // Example: with an empty list, the new entry is enqueued at once. With one entry
                // already holding DownloadId 42, the new entry stays at -1 and the completion
                // receiver enqueues it later, in list order.
                if (!anyDownloadAlreadySubmitted)
                {
                    // Certain to be the first instance. Dispatch and assign the DownloadId so we can track progress of the download
                    var downloadId = DownloadManager.Enqueue(BuildRequest(requestUri, destinationFile));
                    StartPollingForProgress(downloadId);
                    // Both steps happen under the lock, so other methods see the entry either with
                    // no id or with its final id.
                    currentRequest.DownloadId = downloadId;
                }
                else
                {
                    // Queued locally until the running download completes; report it as downloading meanwhile.
                    DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(requestUri, DownloadProgressReport.Downloading(requestUri, 0)));
                }
            }
            finally
            {
                CurrentRequestsSync.Release();
            }

            // Advise of a new request having been queued
            return new NetworkRequestResult<Uri>(requestUri);
        }

        private static async Task PlatformCancelDownloadAsync(Uri requestUri)
        {
            if (requestUri == null)
                throw new ArgumentNullException(nameof(requestUri));

            var dispatchedDownloadId = 0L;
            await CurrentRequestsSync.WaitAsync().ConfigureAwait(false);
            try
            {
                // Verify a single instance of the request exists
                if (CurrentRequests.FirstOrDefault(q => q.RequestUri.Equals(requestUri)) is { } currentRequest)
                {
                    // The entry leaves the list before DownloadManager is told. A completion
                    // broadcast that arrives meanwhile therefore no longer finds it by DownloadId.
                    CurrentRequests.Remove(currentRequest);
                    // Proceed to dispatch cancellation to OS download manager only if an existing dispatch has been registered
                    if (currentRequest.DownloadId == UndispatchedDownloadNoAssignedId)
                    {
                        // A queued entry was never handed to DownloadManager, so dropping it from
                        // the list is the whole cancellation, and Cancelled is reported straight
                        // away.
                        DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(requestUri, DownloadProgressReport.Cancelled(requestUri)));
                        return;
                    }

                    dispatchedDownloadId = currentRequest.DownloadId;
                }
            }
            finally
            {
                CurrentRequestsSync.Release();
            }

            // Tell the OS download manager to discontinue dispatching this download, then advise the local UX and downloader of the same.
            var wasDownloadCancelled = DownloadManager.Remove(dispatchedDownloadId) > 0;
            // Cancelled is reported only when DownloadManager says it removed at least one job.
            // The DownloadManager call is made after the lock is released.
            if (wasDownloadCancelled)
                DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(requestUri, DownloadProgressReport.Cancelled(requestUri)));
        }

        private static async Task PlatformCancelAllDownloadsAsync()
        {
            await CurrentRequestsSync.WaitAsync().ConfigureAwait(false);
            try
            {
                foreach (var currentRequest in CurrentRequests)
                {
                    // Short-circuit: entries without a DownloadId skip DownloadManager and are
                    // reported as Cancelled directly. Dispatched entries are reported only if
                    // Remove reports at least one removed job.
                    if (currentRequest.DownloadId == UndispatchedDownloadNoAssignedId ||
                        DownloadManager.Remove(currentRequest.DownloadId) >= 1)
                    {
                        var requestUri = currentRequest.RequestUri;
                        DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(requestUri, DownloadProgressReport.Cancelled(requestUri)));
                    }
                }
                // Every entry is dropped, including dispatched ones whose Remove returned 0 and
                // which were therefore not reported.
                CurrentRequests.Clear();
            }
            finally
            {
                CurrentRequestsSync.Release();
            }
        }

        private static DownloadManager.Request BuildRequest(Uri requestUri, Uri destinationFile)
        {
            // The Android Uri is parsed from AbsoluteUri, so DownloadManager receives the escaped
            // form of the System.Uri.
            var request = new DownloadManager.Request(Android.Net.Uri.Parse(requestUri.AbsoluteUri));
            // Hidden keeps the system notification off for this job, and Mobile | Wifi lets it run
            // on either network type.
            request.SetNotificationVisibility(DownloadVisibility.Hidden);
            request.SetAllowedNetworkTypes(DownloadNetwork.Mobile | DownloadNetwork.Wifi);
            request.SetDestinationUri(Android.Net.Uri.Parse(destinationFile.AbsoluteUri));

            // Copy the System.Http.Http.HttpClient instance Headers as much as we can directly to the DownloadManager
            var remoteDownloadFileUriMatch = DefaultRequestHeaders;
            // Only Authorization and User-Agent are copied; no other DefaultRequestHeaders entry
            // reaches DownloadManager.
            if (remoteDownloadFileUriMatch is not null)
            {
                // The header is rebuilt as scheme, a space, then parameter: Scheme "Bearer" and
                // Parameter "abc" give "Bearer abc".
                if (remoteDownloadFileUriMatch.Authorization is { } systemHttpHeadersAuthorization)
                    request.AddRequestHeader("Authorization", systemHttpHeadersAuthorization.Scheme + " " + systemHttpHeadersAuthorization.Parameter);

                // This is null when there are no products or they join to whitespace, and in that
                // case no User-Agent is added.
                var userAgent = remoteDownloadFileUriMatch.ConcatUserAgentProductsHeaderValue();
                if (userAgent is not null)
                    request.AddRequestHeader("User-Agent", userAgent);
            }

            return request;
        }

        /// <summary>
        /// Starts one poll loop for a DownloadManager job. The loop ends itself when the job no
        /// longer matches the AwaitingCompletion filter or all its bytes have arrived.
        /// </summary>
        private static void StartPollingForProgress(long downloadId)
        {
            // Each call registers activity, and the completion receiver unregisters once per
            // broadcast.
            NetworkActivityRegistrar.RegisterActivity();

            // Per-loop state captured by the tick lambda: the last byte count reported, so
            // progress is sent only when it grows, and the request Uri for the log message.
            var bytesDownloadedReported = 0L;
            Uri? requestUri = null;

            var compositeDisposable = new System.Reactive.Disposables.CompositeDisposable();

            // Ticks every 500 ms on the default scheduler, and each tick opens and closes its own
            // cursor.
            Observable.Interval(TimeSpan.FromMilliseconds(500), Scheduler.Default)
                .ObserveOn(Scheduler.Default)
                .Subscribe(tick =>
                {
                    ICursor? cursor = null;
                    try
                    {
                        var query = new DownloadManager.Query();

                        query.SetFilterByStatus(AwaitingCompletion);
                        // Because the query filters by both id and AwaitingCompletion, a job
                        // outside that status, or one removed from DownloadManager, yields no row.
                        query.SetFilterById(downloadId);

                        cursor = DownloadManager.InvokeQuery(query);
                        if (!cursor.MoveToFirst())
                        {
                            // No row means stop: disposing the composite that holds this
                            // subscription ends the interval.
                            compositeDisposable.Dispose();
                            return;
                        }

                        var totalDownloaded = cursor.GetLong(cursor.GetColumnIndex("bytes_so_far"));
                        var totalBytes = cursor.GetLong(cursor.GetColumnIndex("total_size"));
                        requestUri = new Uri(cursor.GetString(cursor.GetColumnIndex("uri")));

                        // The download is complete; the completion broadcast reports it, so stop polling.
                        if (totalDownloaded == totalBytes)
                        {
                            // When all bytes have arrived, polling stops without a final progress
                            // report; the broadcast receiver reports completion.
                            compositeDisposable.Dispose();
                            return;
                        }

                        // total_size is -1 while the length is unknown, and no progress is
                        // reported until it is known.
                        var haveInformedAboutDownloadLength = totalBytes != -1;
                        // Example: after reporting 300 bytes, a tick that sees 300 again sends
                        // nothing, while one that sees 450 sends a new report.
                        var haveNewProgressToReportAsANumericPercentage = totalDownloaded > bytesDownloadedReported;
                        if (haveInformedAboutDownloadLength && haveNewProgressToReportAsANumericPercentage)
                        {
                            // Progress is a fraction from 0 to 1, not 0 to 100: 250 of 1000 bytes
                            // gives 0.25. The guard yields 0 before any bytes arrive.
                            var percentageDownloaded = totalDownloaded > 0 ? (double) totalDownloaded / totalBytes : 0d;

                            DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(requestUri, DownloadProgressReport.Downloading(requestUri, percentageDownloaded)));
                            bytesDownloadedReported = totalDownloaded;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing tick is only logged, and the subscription keeps polling on the
                        // next tick. requestUri is still null if the failure came before the uri
                        // column was read.
                        Console.WriteLine($"Exception while polling for download progress of {requestUri}: {ex}");
                    }
                    finally
                    {
                        cursor?.Close();
                    }
                })
                .DisposeWith(compositeDisposable);
        }

        /// <summary>
        /// Listens for broadcast messages bearing the <see cref="Android.App.DownloadManager.ActionDownloadComplete"/> action, and then advises all client
        /// observers that a given request was completed.
        /// </summary>
        internal class DownloadCompletedBroadcastReceiver : BroadcastReceiver
        {
            /// <summary>
            /// Dispatches the next locally queued, undispatched download to the OS download manager, then removes
            /// the completed download from the local queue and reports its outcome.
            /// </summary>
            /// <param name="context">Android context details</param>
            /// <param name="intent">Android marshalled request message details</param>
            public override void OnReceive(Context context, Intent intent)
            {
                // Runs once per completion broadcast and is paired with the RegisterActivity done
                // when polling started.
                NetworkActivityRegistrar.UnregisterActivity();

                // Dispatch in the order in which requests were queued up.
                CurrentRequestsSync.Wait();
                try
                {
                    // List order is insertion order, so FirstOrDefault picks the oldest queued
                    // entry. It is enqueued before the completed job is examined, whatever that
                    // job's outcome.
                    var videoBucketThatHasntBeenDispatchedYet = CurrentRequests.FirstOrDefault(q => q.DownloadId == UndispatchedDownloadNoAssignedId);
                    if (videoBucketThatHasntBeenDispatchedYet is not null)
                    {
                        var newId = DownloadManager.Enqueue(BuildRequest(videoBucketThatHasntBeenDispatchedYet.RequestUri, videoBucketThatHasntBeenDispatchedYet.DestinationFile));
                        StartPollingForProgress(newId);
                        videoBucketThatHasntBeenDispatchedYet.DownloadId = newId;
                    }
                }
                finally
                {
                    CurrentRequestsSync.Release();
                }

                // Cursor has to be created after the above Enqueue, otherwise the real completed download won't be found in the DownloadManager
                var completedDownloadId = intent.GetLongExtra(DownloadManager.ExtraDownloadId, UndispatchedDownloadNoAssignedId);

                // Remove the completed download from the local queue, before its outcome is reported, so
                // that a failed download can be dispatched again.
                CurrentRequestsSync.Wait();
                try
                {
                    // No match is expected when the job was cancelled first, because cancellation
                    // removes the entry; the outcome is still looked up below.
                    var currentRequest = CurrentRequests.FirstOrDefault(q => q.DownloadId == completedDownloadId);
                    if (currentRequest is not null)
                    {
                        CurrentRequests.Remove(currentRequest);
                    }
                }
                finally
                {
                    CurrentRequestsSync.Release();
                }

                Uri? requestUri = null;
                ICursor? cursor = null;
                try
                {
                    var query = new DownloadManager.Query();
                    query.SetFilterById(completedDownloadId);

                    // The query filters by id only, with no status filter, so both finished and
                    // failed jobs are found.
                    cursor = DownloadManager.InvokeQuery(query);
                    if (!cursor.MoveToFirst())
                        return;

                    // Status is compared with the Android STATUS_FAILED value, and every other
                    // status reaching this point is reported as Completed.
                    var status = cursor.GetInt(cursor.GetColumnIndex("status"));
                    requestUri = new Uri(cursor.GetString(cursor.GetColumnIndex("uri")));
                    if (status == 16 /*STATUS_FAILED*/)
                    {
                        if (requestUri is not null)
                        {
                            // The reason column is read as text, with null falling back to
                            // "Download failed". It becomes the message of an Exception wrapped in
                            // NetworkError.
                            var reasonForFailure = cursor.GetString(cursor.GetColumnIndex("reason")) ?? "Download failed";
                            DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(requestUri, new NetworkError(new Exception(reasonForFailure))));
                        }

                        return;
                    }

                    // local_uri is where DownloadManager stored the file, and it is reported
                    // alongside the original request Uri.
                    var localUri = new Uri(cursor.GetString(cursor.GetColumnIndex("local_uri")));

                    DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(requestUri, DownloadProgressReport.Completed(requestUri, localUri)));
                }
                catch (Exception ex)
                {
                    // If the failure came before the uri column was read, there is no Uri to key a
                    // result on, so nothing is reported.
                    if (requestUri is not null)
                        DownloadProgressReportsSubject.OnNext(new NetworkRequestResult<IDownloadProgressReport>(requestUri, new NetworkError(ex)));
                }
                finally
                {
                    cursor?.Close();
                }
            }
        }


        #region Fields and dependency injection

        /// <summary>
        /// Used whenever UserDefinedInstance is unset for the current async flow.
        /// </summary>
        private static readonly System.Net.Http.HttpClient DefaultSystemHttpClient = new SystemHttpClientImpl();
        /// <summary>
        /// AsyncLocal: a value set in one async flow is seen by that flow and the tasks it starts
        /// afterwards, but not by unrelated flows. Parallel tests can therefore each set their own
        /// instance.
        /// </summary>
        private static readonly AsyncLocal<IHttpClient?> LocalTestInstance = new();
        /// <summary>
        /// These are the headers of whichever client CurrentSystemHttpClient resolves to at call
        /// time; BuildRequest reads them each time a download is enqueued.
        /// </summary>
        public static HttpRequestHeaders DefaultRequestHeaders => CurrentSystemHttpClient.DefaultRequestHeaders;
        /// <summary>
        /// Forwards to the current client, so setting it while UserDefinedInstance is active
        /// changes that instance rather than the default.
        /// </summary>
        public static TimeSpan Timeout
        {
            get => CurrentSystemHttpClient.Timeout;
            set => CurrentSystemHttpClient.Timeout = value;
        }

        /// <summary>
        /// A set TestInstance replaces the platform stream entirely; otherwise the
        /// DownloadManager-backed subject is used.
        /// </summary>
        public static IObservable<INetworkRequestResult<IDownloadProgressReport>> DownloadProgressReports => TestInstance?.DownloadProgressReports ?? PlatformDownloadProgressReports;

        public static IHttpClient TestInstance
        {
            get => LocalTestInstance.Value;
            set => LocalTestInstance.Value = value;
        }

        /// <summary>
        /// Same AsyncLocal scoping as LocalTestInstance, but it swaps the underlying
        /// System.Net.Http.HttpClient rather than the whole facade.
        /// </summary>
        private static readonly AsyncLocal<System.Net.Http.HttpClient?> LocalSystemHttpClientTestInstance = new();

        public static System.Net.Http.HttpClient UserDefinedInstance
        {
            get => LocalSystemHttpClientTestInstance.Value;
            set => LocalSystemHttpClientTestInstance.Value = value;
        }

        private static System.Net.Http.HttpClient CurrentSystemHttpClient => UserDefinedInstance ?? DefaultSystemHttpClient;

        /// <summary>
        /// Every public member follows this pattern: the TestInstance call when one is set,
        /// otherwise the Platform method. Because of ??, a TestInstance that returns a null Task
        /// also falls through to the platform path.
        /// </summary>
        public static Task<INetworkRequestResult<HttpResponseMessage>> SendAsync(HttpRequestMessage requestMessage) =>
            TestInstance?.SendAsync(requestMessage) ??
            PlatformSendAsync(requestMessage, HttpCompletionOption.ResponseContentRead);

        public static Task<INetworkRequestResult<HttpResponseMessage>> SendAsync(HttpRequestMessage requestMessage, HttpCompletionOption completionOption) =>
            TestInstance?.SendAsync(requestMessage, completionOption) ??
            PlatformSendAsync(requestMessage, completionOption);

        public static Task<INetworkRequestResult<TPayload>> GetAsync<TPayload>(HttpRequestMessage requestMessage) =>
            TestInstance?.GetAsync<TPayload>(requestMessage) ??
            PlatformGetAsync<TPayload>(requestMessage);

        public static Task<INetworkRequestResult<TPayload>> GetAsync<TPayload>(Uri requestUri) =>
            TestInstance?.GetAsync<TPayload>(new HttpRequestMessage { Method = HttpMethod.Get, RequestUri = requestUri }) ??
            PlatformGetAsync<TPayload>(new HttpRequestMessage { Method = HttpMethod.Get, RequestUri = requestUri });

        /// <summary>
        /// The test path goes through the Uri overload of TestInstance.GetAsync, while the platform
        /// path builds the GET message directly. On either path, a malformed string throws from new
        /// Uri before any request is made.
        /// </summary>
        public static Task<INetworkRequestResult<TPayload>> GetAsync<TPayload>(string requestUriString) =>
            TestInstance?.GetAsync<TPayload>(new Uri(requestUriString)) ??
            PlatformGetAsync<TPayload>(new HttpRequestMessage { Method = HttpMethod.Get, RequestUri = new Uri(requestUriString) });

        public static Task<IReadOnlyList<Uri>> GetPendingDownloadsAsync() => TestInstance?.GetPendingDownloadsAsync() ?? PlatformGetPendingDownloadsAsync();

        public static Task<INetworkRequestResult> DispatchDownloadAsync(Uri requestUri, Uri destinationFile) =>
            TestInstance?.DispatchDownloadAsync(requestUri, destinationFile) ??
            PlatformDispatchDownloadAsync(requestUri, destinationFile);

        public static Task CancelDownloadAsync(Uri requestUri) => TestInstance?.CancelDownloadAsync(requestUri) ?? PlatformCancelDownloadAsync(requestUri);

        public static Task CancelAllDownloadsAsync() => TestInstance?.CancelAllDownloadsAsync() ?? PlatformCancelAllDownloadsAsync();

        /// <summary>
        /// Argument problems throw, while send and read failures come back as a NetworkError result
        /// instead of an exception.
        /// </summary>
        private static async Task<INetworkRequestResult<TPayload>> SharedGetAsync<TPayload>(HttpRequestMessage requestMessage)
        {
            if (requestMessage == null)
                throw new ArgumentNullException(nameof(requestMessage));
            var uri = requestMessage.RequestUri;
            if (uri == null)
                throw new ArgumentNullException(nameof(requestMessage.RequestUri));
            // Only GET is accepted here; any other method is a caller error and throws rather than
            // returning a result.
            if (requestMessage.Method != HttpMethod.Get)
                throw new InvalidOperationException("Method is not supported using the GetAsync methods");

            HttpResponseMessage? response = null;
            try
            {
                response = await CurrentSystemHttpClient.SendAsync(requestMessage).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new NetworkRequestResult<TPayload>(uri, new NetworkError(ex));
            }

            // A non-success status becomes a NetworkError carrying the status code, and no payload
            // is read.
            if (!response.IsSuccessStatusCode)
                return new NetworkRequestResult<TPayload>(uri, new NetworkError(response!.StatusCode));

            var untypedPayload = default(object);
            try
            {
                // TPayload selects the read: byte[], string or Stream. Any other type throws
                // inside this try, so the caller gets a NetworkError result rather than the
                // exception.
                if (typeof(TPayload) == typeof(byte[]))
                    untypedPayload = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                else if (typeof(TPayload) == typeof(string))
                    untypedPayload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                else if (typeof(TPayload) == typeof(Stream))
                    untypedPayload = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                else
                    throw new ArgumentOutOfRangeException("TPayload must be byte[], string, or Stream");
            }
            catch (Exception ex)
            {
                return new NetworkRequestResult<TPayload>(uri, new NetworkError(ex));
            }

            // The cast cannot fail, because untypedPayload was read to match TPayload exactly.
            var payload = (TPayload)untypedPayload;
            return new NetworkRequestResult<TPayload>(uri, payload);
        }

        /// <summary>
        /// Unlike SharedGetAsync, a non-success status is not turned into an error. The response is
        /// returned as it is, and only exceptions from sending become a NetworkError.
        /// </summary>
        private static async Task<INetworkRequestResult<HttpResponseMessage>> SharedSendAsync(HttpRequestMessage requestMessage, HttpCompletionOption completionOption)
        {
            if (requestMessage == null)
                throw new ArgumentNullException(nameof(requestMessage));
            var uri = requestMessage.RequestUri;
            if (uri == null)
                throw new ArgumentNullException(nameof(requestMessage));

            HttpResponseMessage response;
            try
            {
                response = await CurrentSystemHttpClient.SendAsync(requestMessage, completionOption).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new NetworkRequestResult<HttpResponseMessage>(uri, new NetworkError(ex));
            }

            return new NetworkRequestResult<HttpResponseMessage>(uri, response);
        }

        #endregion

        #region Xamarin.Android specifics

        /// <summary>
        /// Marks a CurrentRequest that has not yet been handed to DownloadManager. Dispatch,
        /// cancellation and the receiver all test DownloadId against it.
        /// </summary>
        private const long UndispatchedDownloadNoAssignedId = -1;
        private static readonly DownloadManager DownloadManager;
        /// <summary>
        /// Holds both queued and dispatched requests in insertion order. Every access in this file
        /// except the static constructor's seeding goes through CurrentRequestsSync.
        /// </summary>
        private static readonly List<CurrentRequest> CurrentRequests = new();
        /// <summary>
        /// A one-slot SemaphoreSlim used as a lock: the async methods await WaitAsync, while the
        /// broadcast receiver blocks on Wait.
        /// </summary>
        private static readonly SemaphoreSlim CurrentRequestsSync = new(1, 1);

        /// <summary>
        /// Equality and hash use RequestUri alone, so List.Remove on CurrentRequests drops the
        /// first entry with the same Uri, whatever its DownloadId or destination.
        /// </summary>
        internal sealed class CurrentRequest : IEquatable<CurrentRequest>
        {
            public Uri RequestUri { get; set; } = null!;
            public Uri DestinationFile { get; set; } = null!;

            public override bool Equals(object obj) =>
                obj is CurrentRequest other && Equals(other);

            public bool Equals(CurrentRequest other) =>
                other.RequestUri.Equals(RequestUri);

            public override int GetHashCode() =>
                RequestUri.GetHashCode();

            /// <summary>
            /// Starts undispatched and is set once DownloadManager.Enqueue returns an id.
            /// </summary>
            public long DownloadId { get; set; } = HttpClient.UndispatchedDownloadNoAssignedId;
        }

        /// <summary>
        /// Subject.Synchronize serializes OnNext calls from poll ticks on the default scheduler,
        /// the broadcast receiver and the async methods, so observers never see overlapping
        /// notifications.
        /// </summary>
        private static readonly ISubject<INetworkRequestResult<IDownloadProgressReport>> DownloadProgressReportsSubject =
            Subject.Synchronize(new Subject<INetworkRequestResult<IDownloadProgressReport>>());

        #endregion
    }
}
