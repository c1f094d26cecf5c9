/*
 * Describes one download's state as a report whose properties can only be set inside the class.
 * The three factories build a report for a download in progress, finished or cancelled, and each
 * sets only the fields that state needs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Subjects;

namespace Bradano.Meps.XPlat.Plugins
{
    public class DownloadProgressReport : IDownloadProgressReport
    {
        public Uri RequestUri { get; private set; }

        public double Progress { get; private set; }

        public Uri DownloadedFile { get; private set; }

        public bool WasCancelled { get; private set; }

        /// <summary>
        /// Progress is stored as given, with no range check; DownloadedFile stays null and
        /// WasCancelled stays false.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
        internal static DownloadProgressReport Downloading(Uri requestUri, double progress) => new DownloadProgressReport
        {
            RequestUri = requestUri,
            Progress = progress
        };

        internal static DownloadProgressReport Completed(Uri requestUri, Uri downloadedFile) => new DownloadProgressReport
        {
            RequestUri = requestUri,
            Progress = 1,
            DownloadedFile = downloadedFile
        };

        /// <summary>
        /// A cancelled report sets Progress to 0 and DownloadedFile to null, whatever progress was
        /// reported before.
        /// </summary>
        internal static DownloadProgressReport Cancelled(Uri requestUri) => new DownloadProgressReport
        {
            RequestUri = requestUri,
            Progress = 0,
            DownloadedFile = null,
            WasCancelled = true
        };
    }
}
