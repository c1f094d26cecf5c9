// Stand-in for Android.App.DownloadManager (Mono.Android): the system download service. It really
// downloads over HTTP (hosts mapped as AndroidDevice.HostMap says) into the destination file,
// reports status and bytes through its query cursor and broadcasts completion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Database;

namespace Android.App
{
    [Flags]
    public enum DownloadStatus
    {
        Pending = 1,
        Running = 2,
        Paused = 4,
        Successful = 8,
        Failed = 16
    }

    public enum DownloadVisibility
    {
        Visible = 0,
        VisibleNotifyCompleted = 1,
        Hidden = 2
    }

    [Flags]
    public enum DownloadNetwork
    {
        Mobile = 1,
        Wifi = 2
    }

    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";
        public const string ColumnId = "_id";
        public const string ColumnUri = "uri";
        public const string ColumnLocalUri = "local_uri";
        public const string ColumnDescription = "description";
        public const string ColumnStatus = "status";
        public const string ColumnReason = "reason";
        public const string ColumnTotalSizeBytes = "total_size";
        public const string ColumnBytesDownloadedSoFar = "bytes_so_far";

        // Reasons given for failures that are no HTTP status.
        private const int ErrorUnknown = 1000;
        private const int ErrorFileError = 1001;
        private const int ErrorHttpDataError = 1004;

        private static readonly DownloadManager Service = new DownloadManager();
        private static readonly HttpClient Client = new HttpClient(new Xamarin.Android.Net.AndroidClientHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly List<Row> _rows = new List<Row>();
        private long _nextId;

        public static DownloadManager FromContext(Context context) => Service;

        public long Enqueue(Request request)
        {
            var row = new Row { Id = Interlocked.Increment(ref _nextId), Request = request };
            lock (_rows)
            {
                _rows.Add(row);
            }

            Task.Run(() => DownloadAsync(row));
            return row.Id;
        }

        /// <summary>Stops and forgets the downloads, deleting files not completed; returns how many.</summary>
        public int Remove(params long[] ids)
        {
            List<Row> removed;
            lock (_rows)
            {
                removed = _rows.Where(r => ids.Contains(r.Id)).ToList();
                _rows.RemoveAll(removed.Contains);
            }

            // Cancelling deletes only a file whose download is still in flight; a completed file
            // stays on disk in this stub. Android instead deletes the downloaded file whether it
            // is partial or complete.
            foreach (var row in removed)
            {
                row.Cancellation.Cancel();
            }

            return removed.Count;
        }

        public ICursor InvokeQuery(Query query)
        {
            var cursor = new MatrixCursor(new[] { ColumnId, ColumnUri, ColumnLocalUri, ColumnDescription, ColumnStatus, ColumnReason, ColumnTotalSizeBytes, ColumnBytesDownloadedSoFar });
            lock (_rows)
            {
                foreach (var row in _rows.Where(r => (query.Ids == null || query.Ids.Contains(r.Id)) && (query.Status == null || (query.Status & r.Status) != 0)))
                {
                    cursor.AddRow(new object[]
                    {
                        row.Id, row.Request.Source.ToString(), row.Request.Destination.ToString(),
                        row.Request.Description, (int)row.Status, row.Reason, row.TotalBytes, row.BytesSoFar
                    });
                }
            }

            return cursor;
        }

        private async Task DownloadAsync(Row row)
        {
            var destination = row.Request.Destination.Path;
            try
            {
                using (var message = new HttpRequestMessage(HttpMethod.Get, row.Request.Source.ToString()))
                {
                    foreach (var header in row.Request.Headers)
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }

                    row.Status = DownloadStatus.Running;
                    using (var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, row.Cancellation.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Finish(row, DownloadStatus.Failed, (int)response.StatusCode);
                            return;
                        }

                        row.TotalBytes = response.Content.Headers.ContentLength ?? -1;
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write))
                        {
                            var buffer = new byte[16384];
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, row.Cancellation.Token).ConfigureAwait(false)) > 0)
                            {
                                await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                                row.BytesSoFar += read;
                            }
                        }
                    }
                }

                Finish(row, DownloadStatus.Successful, 0);
            }
            catch (OperationCanceledException) when (row.Cancellation.IsCancellationRequested)
            {
                File.Delete(destination);
            }
            catch (Exception ex)
            {
                // Any failure ends the download at once as Failed, and Paused is never set.
                // Android instead pauses and retries a download on network errors.
                Finish(row, DownloadStatus.Failed, ex is IOException ? ErrorFileError : ex is Java.IO.IOException ? ErrorHttpDataError : ErrorUnknown);
            }
        }

        private void Finish(Row row, DownloadStatus status, int reason)
        {
            if (status == DownloadStatus.Failed)
            {
                File.Delete(row.Request.Destination.Path);
            }

            row.Reason = reason;
            row.Status = status;
            Application.Context.SendBroadcast(new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, row.Id));
        }

        private sealed class Row
        {
            public long Id;
            public Request Request;
            public volatile DownloadStatus Status = DownloadStatus.Pending;
            public int Reason;
            public long TotalBytes = -1;
            public long BytesSoFar;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        }

        public class Query : Java.Lang.Object
        {
            internal long[] Ids { get; private set; }

            internal DownloadStatus? Status { get; private set; }

            public Query SetFilterById(params long[] ids)
            {
                Ids = ids;
                return this;
            }

            public Query SetFilterByStatus(DownloadStatus flags)
            {
                Status = flags;
                return this;
            }
        }

        /// <summary>
        /// A download from source to a file:// destination. Network types and notification
        /// visibility are kept; this machine's network counts as Wi-Fi and shows no notifications.
        /// </summary>
        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri)
            {
                Source = uri;
            }

            internal Android.Net.Uri Source { get; }

            internal Android.Net.Uri Destination { get; private set; }

            internal string Description { get; private set; }

            internal DownloadNetwork AllowedNetworks { get; private set; } = DownloadNetwork.Mobile | DownloadNetwork.Wifi;

            internal DownloadVisibility Visibility { get; private set; }

            internal List<KeyValuePair<string, string>> Headers { get; } = new List<KeyValuePair<string, string>>();

            public Request SetDestinationUri(Android.Net.Uri uri)
            {
                Destination = uri;
                return this;
            }

            public Request SetDescription(string description)
            {
                Description = description;
                return this;
            }

            public Request SetAllowedNetworkTypes(DownloadNetwork flags)
            {
                AllowedNetworks = flags;
                return this;
            }

            public Request SetNotificationVisibility(DownloadVisibility visibility)
            {
                Visibility = visibility;
                return this;
            }

            public Request AddRequestHeader(string header, string value)
            {
                Headers.Add(new KeyValuePair<string, string>(header, value));
                return this;
            }
        }
    }
}
