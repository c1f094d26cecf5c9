/*
 * Declares the library's install pipeline for publications and media. Requests are enqueued over
 * HTTP, and sideloaded jwpub files are installed directly. Progress, per-item HTTP errors keyed by
 * item key, and a cancel-all signal are pushed out as observables. Cancellation is overloaded by
 * publication key or media key, and uninstall is overloaded by card type.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.DataTransfer.Library;
using Bradano.Meps.XPlat.Http;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Library
{
    public interface ILibraryInstallationService
    {
        IObservable<InstallationStatusUpdate> InstallationStatusUpdates { get; }

        IObservable<(string itemKey, IHttpRequestError error)> HttpRequestErrors { get; }

        IObservable<Unit> UserCanceledAll { get; }

        Task<bool> IsWithDownloadServiceAsync(string itemKey);

        Task<IHttpRequestResult<InstallationRequest>> EnqueueInstallationAsync(InstallationRequest installationRequest);

        Task<JwpubInstallationResult> TryInstallSideloadedAsync(IFile jwpubFile);

        Task TryCancelInstallationAsync(IPublicationKey pubKey);

        Task TryCancelInstallationAsync(MediaKey mediaKey);

        Task TryCancelAllDownloadsAsync();

        Task<bool> CheckForLocalAssociatedMediaAsync(IPublicationCard publicationCard);
        /// <summary>
        /// The associatedMediaExists flag is caller-supplied; CheckForLocalAssociatedMediaAsync
        /// returns a bool for the same card type.
        /// </summary>
        Task UninstallAsync(IPublicationCard publicationCard, bool associatedMediaExists);
        Task UninstallAsync(IMediaCard mediaCard);

        Task DiscoveringInstallationArtifactsFromPreviousSession { get; }
    }

    /// <summary>
    /// Numbered explicitly, so stored values stay fixed; Pinging through Installed are 0 to 3 in
    /// declaration order.
    /// </summary>
    public enum InstallationStatus
    {
        Pinging = 0,

        Downloading = 1,

        Installing = 2,

        Installed = 3,
        Uninstalling = 4,
        Uninstalled = 5,
        Canceled = 6,
        Failed = 7,
    }

    public enum InstallationItem
    {
        Publication = 0,
        Media = 1
    }
}
