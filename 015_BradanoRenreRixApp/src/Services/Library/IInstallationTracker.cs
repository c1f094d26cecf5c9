/*
 * Covers downloading, tracking, cancelling and uninstalling media and publications. Download state
 * is looked up and tracked by a string item key, while installations are cancelled and tracked by
 * media or publication key. Uninstalling a publication needs dialog interactions, but uninstalling
 * media does not.
 */
using System.Threading.Tasks;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Library;
using System;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.Services.Library
{
    public interface IInstallationTracker
    {
        Task<bool> IsDownloading(string itemKey);
        Task CancelInstallation(MediaKey mediaKey);
        Task CancelInstallation(IPublicationKey publicationKey);
        /// <summary>
        /// Each download runs behind the caller's IConditionalExecutor guard and reports its
        /// outcome as an observable bool rather than a Task.
        /// </summary>
        IObservable<bool> DownloadPublication(ICatalogPublication catalogItem, IConditionalExecutor guard, IDialogInteractionViewModel interactions);
        IObservable<bool> DownloadVideo(string itemKey, VideoMetadata download, IConditionalExecutor guard, IDialogInteractionViewModel interactions);
        /// <summary>
        /// Tracking returns a stream per key: status updates for a download, or the resulting card
        /// once installed.
        /// </summary>
        IObservable<InstallationStatusUpdate> TrackDownload(string itemKey);
        IObservable<IMediaCard> TrackInstallation(MediaKey mediaKey);
        IObservable<IPublicationCard> TrackInstallation(IPublicationKey publicationKey);
        Task Uninstall(IMediaCard mediaCard);
        Task Uninstall(IPublicationCard publicationCard, IDialogInteractionViewModel interactions);
    }
}
