/*
 * Represents one immutable snapshot of an installation request's state. Callers build it only
 * through the static factory methods, each of which picks a private constructor. Every specialized
 * constructor chains to the base one, which records the request and status and keeps a progress
 * value only while downloading. The installed variants need either a media card together with its
 * local file, or a publication card. The failure variant carries an optional exception, and an
 * extension method singles out installs whose request had no remote URI.
 */
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.DataTransfer.Library;
using Bradano.Meps.XPlat.IO;
using System;

namespace Bradano.RenreRix.Services.Library
{
    public class InstallationStatusUpdate
    {
        private InstallationStatusUpdate(InstallationRequest request, InstallationStatus status, double progressPercentage = default)
        {
            Request = request;
            Status = status;
            // Progress survives only for Downloading and any other status forces 0. For example,
            // InProgress(req, Installed, 42) yields ProgressPercentage 0.
            ProgressPercentage = status == InstallationStatus.Downloading
                ? progressPercentage
                : default;
        }

        private InstallationStatusUpdate(InstallationRequest request, IMediaCard mediaCard, IFile localMediaFile)
            : this(request, status: InstallationStatus.Installed)
        {
            // A null card or file throws ArgumentNullException, so an Installed update built by
            // this constructor always has both set.
            MediaCard = mediaCard
                ?? throw new ArgumentNullException(nameof(mediaCard));

            LocalMediaFile = localMediaFile
                ?? throw new ArgumentNullException(nameof(localMediaFile));
        }

        private InstallationStatusUpdate(InstallationRequest request, IPublicationCard pubCard)
            : this(request, status: InstallationStatus.Installed)
        {
            PublicationCard = pubCard
                ?? throw new ArgumentNullException(nameof(pubCard));
        }

        /// <summary>
        /// The exception is optional, so a Failed update may have a null Exception.
        /// </summary>
        private InstallationStatusUpdate(InstallationRequest request, Exception exception = null)
            : this(request, status: InstallationStatus.Failed)
        {
            Exception = exception;
        }

        public IFile LocalMediaFile { get; }

        public double ProgressPercentage { get; }

        public InstallationRequest Request { get; }

        public InstallationStatus Status { get; }

        public IMediaCard MediaCard { get; }

        public IPublicationCard PublicationCard { get; }

        public Exception Exception { get; }

        /// <summary>
        /// The status is not restricted here, so any InstallationStatus can be passed; the progress
        /// value is kept only when the status is Downloading.
        /// </summary>
        public static InstallationStatusUpdate InProgress(InstallationRequest request, InstallationStatus status, double progressPercentage = default)
        {
            return new InstallationStatusUpdate(request, status, progressPercentage);
        }

        public static InstallationStatusUpdate Installed(InstallationRequest request, IMediaCard mediaCard, IFile localMediaFile)
        {
            return new InstallationStatusUpdate(request, mediaCard, localMediaFile);
        }

        public static InstallationStatusUpdate Installed(InstallationRequest request, IPublicationCard pubCard)
        {
            return new InstallationStatusUpdate(request, pubCard);
        }

        public static InstallationStatusUpdate Uninstalled(InstallationRequest request)
        {
            return new InstallationStatusUpdate(request, InstallationStatus.Uninstalled);
        }

        public static InstallationStatusUpdate Uninstalling(InstallationRequest request)
        {
            return new InstallationStatusUpdate(request, InstallationStatus.Uninstalling);
        }

        public static InstallationStatusUpdate Canceled(InstallationRequest request)
        {
            return new InstallationStatusUpdate(request, InstallationStatus.Canceled);
        }

        public static InstallationStatusUpdate ErrorEncountered(InstallationRequest request, Exception exception = null)
        {
            return new InstallationStatusUpdate(request, exception);
        }
    }

    public static class InstallationStatusUpdateEx
    {
        public static bool IsInstalledFromSideload(this InstallationStatusUpdate update)
        {
            // Any status other than Installed returns false whatever the URI is; an installed
            // request with a null RemoteUri counts as sideloaded.
            return update.Status is InstallationStatus.Installed
                && update.Request.RemoteUri is null;
        }
    }
}
