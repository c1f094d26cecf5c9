/*
 * Immutable report on one download: either a progress percentage for a remote URI, or a finished
 * download that fixes progress at 100 and carries the local file.
 */
using System;
using Bradano.RenreRix.Core.IO;

namespace Bradano.RenreRix.Services
{
    public class DownloadProgressUpdate
    {
        public DownloadProgressUpdate(Uri remoteUri, double progressPercentage)
        {
            RemoteUri = remoteUri;
            ProgressPercentage = progressPercentage;
        }
        public DownloadProgressUpdate(Uri remoteUri, IFile localFile)
        {
            RemoteUri = remoteUri;
            ProgressPercentage = 100.0D;
            LocalFile = localFile;
        }

        public Uri RemoteUri { get; }
        public double ProgressPercentage { get; }
        /// <summary>
        /// Null when built with the percentage constructor.
        /// </summary>
        public IFile LocalFile { get; }
    }
}
