/*
 * Wraps a library installation service so view models can start, cancel, uninstall and watch
 * downloads of videos and publications. The constructor takes each dependency from its arguments
 * or, when one is null, from the service locator. Every other member delegates to the installer,
 * the two card collections or the publication media queries. Download methods run the enqueue
 * through a caller-supplied guard, turn failures into dialogs on the supplied interactions object,
 * and report a single boolean. Tracking methods filter the installer's shared status-update stream
 * by status and key, and also by item type for installed cards, so a download started with one key
 * string is followed by passing that same string back.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.DataTransfer.Library;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Core.IO;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;

namespace Bradano.RenreRix.App.Services.Library
{
    public sealed class InstallationTracker : IInstallationTracker
    {

        /// <summary>
        /// All four are assigned once in the constructor and never reassigned.
        /// </summary>
        private readonly ILibraryInstallationService _installer;
        private readonly IPubMediaLibraryQueries _pubMedia;
        private readonly IMediaCollection _mediaCollection;
        private readonly IPublicationCollection _pubCollection;

        /// <summary>
        /// Any argument left null is fetched from ServiceLocator.Current here, so the locator must
        /// already be configured unless all four dependencies are supplied.
        /// </summary>
        public InstallationTracker(ILibraryInstallationService installer = null, 
            IPubMediaLibraryQueries pubMedia = null,
            IMediaCollection mediaCollection = null,
            IPublicationCollection pubCollection = null)
        {
            _installer = installer ??
               ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            _pubMedia = pubMedia ??
                ServiceLocator.Current.GetInstance<IPubMediaLibraryQueries>();
            _mediaCollection = mediaCollection ??
                ServiceLocator.Current.GetInstance<IMediaCollection>();
            _pubCollection = pubCollection ??
                ServiceLocator.Current.GetInstance<IPublicationCollection>();
        }

        public async Task<bool> IsDownloading(string key)
        {
            return await _installer.IsWithDownloadServiceAsync( key);
        }

        public Task CancelInstallation( MediaKey mediaKey) =>
            _installer.TryCancelInstallationAsync(mediaKey);

        public Task CancelInstallation( IPublicationKey pubKey) =>
            _installer.TryCancelInstallationAsync(pubKey);

        public Task Uninstall( IMediaCard mediaCard) =>
            _installer.UninstallAsync(mediaCard);

        /// <summary>
        /// The user is asked only when local associated media exist, and then passing true is the
        /// only path. Any answer other than Yes leaves the publication installed.
        /// </summary>
        public async Task Uninstall( IPublicationCard pub, IDialogInteractionViewModel interactions)
        {
            if (await _installer.CheckForLocalAssociatedMediaAsync(pub))
            {
                var result = await interactions.Prompt
                    .Handle(PromptDialog.AssociatedMedia);
                
                if (result == PromptOption.Yes)
                    await _installer.UninstallAsync(pub, true);
            }
            else
            {
                await _installer.UninstallAsync(pub, false);
            }
        }

        /// <summary>
        /// Concat first emits the card currently in the collection. Only after that lookup
        /// completes does it subscribe to status updates. From then on it emits the update's card
        /// for each Installed or Uninstalled media update whose key parses and equals mediaKey.
        /// Keys that fail to parse are skipped.
        /// </summary>
        public IObservable<IMediaCard> TrackInstallation( MediaKey mediaKey) =>
            Observable.Concat(
                Observable.FromAsync(() =>
                    _mediaCollection.GetMediaCardAsync(mediaKey)),

                _installer.InstallationStatusUpdates
                    .Where(update => 
                        (update.Status is InstallationStatus.Installed || update.Status is InstallationStatus.Uninstalled)
                        && update.Request.ItemType == InstallationItem.Media
                        && MediaKey.TryParse(update.Request.ItemKey, out var key)
                        && key.Equals(mediaKey))
                    .Select(update => update.MediaCard));

        /// <summary>
        /// Same two-stage sequence as the media overload, matched on Publication items and parsed
        /// publication keys.
        /// </summary>
        public IObservable<IPublicationCard> TrackInstallation( IPublicationKey pubKey) =>
            Observable.Concat(
                Observable.FromAsync(() =>
                    _pubCollection.GetPublicationCardAsync(pubKey)),

                _installer.InstallationStatusUpdates
                    .Where(update =>
                        (update.Status is InstallationStatus.Installed || update.Status is InstallationStatus.Uninstalled)
                        && update.Request.ItemType == InstallationItem.Publication
                        && PublicationKey.TryParse(update.Request.ItemKey, out var key)
                        && key.Equals(pubKey))
                    .Select(update => update.PublicationCard));

        /// <summary>
        /// A null from the guarded call is dropped by the Where, leaving the sequence empty so
        /// DefaultIfEmpty emits a single false. A caught exception also yields null, after its
        /// dialog has been shown.
        /// </summary>
        public IObservable<bool> DownloadVideo( string downloadKey, 
            VideoMetadata download, IConditionalExecutor guard, IDialogInteractionViewModel interactions) =>
            Observable.Where(guard.GetResultOrDefaultAsync(async () =>
                {

                    // Disk-space failures get their own dialog. Any other exception is reported as
                    // a server error and does not reach the subscriber.
                    try
                    {
                        return await _installer.EnqueueInstallationAsync(
                            new InstallationRequest(downloadKey, download));
                    }
                    catch (InsufficientDiskSpaceException)
                    {
                        await interactions.Inform
                            .Handle(InformDialog.InstallationFailedInsufficientSpace);
                    }
                    catch (Exception)
                    {
                        await interactions.Inform
                            .Handle(InformDialog.ServerError);
                    }

                    return null;
                }).ToObservable(), 
                result => result != null)
                .SelectMany( async enqueueDownload =>
                {

                    // The status code picks the dialog. For example, 408, 503 or 504 shows the
                    // timed-out dialog, 404 (any other code present) shows content not found, and
                    // no code at all shows the server error. True is still emitted after the
                    // dialog closes.
                    var error = enqueueDownload?.Error;

                    if (error != null)
                    {
                        var status = error.StatusCode;

                        if (status == System.Net.HttpStatusCode.RequestTimeout ||
                            status == System.Net.HttpStatusCode.ServiceUnavailable ||
                            status == System.Net.HttpStatusCode.GatewayTimeout)
                        {
                            await interactions.Inform
                                .Handle(InformDialog.RequestTimedOut);
                        }
                        else if (status.HasValue)
                        {
                            await interactions.Inform
                                .Handle(InformDialog.ContentNotFound);
                        }
                        else
                        {
                            await interactions.Inform
                                .Handle(InformDialog.ServerError);
                        }
                    }

                    // Returning an observable from an async lambda makes SelectMany produce a
                    // sequence of sequences, which the following Concat flattens to plain
                    // booleans.
                    return Observable.Return(true);
                })
                .Concat()
                .DefaultIfEmpty(false);

        public IObservable<bool> DownloadPublication(ICatalogPublication catalogItem,
            IConditionalExecutor guard, IDialogInteractionViewModel interactions)
        {
            var pubKey = catalogItem.GetPublicationKey();
            // A null download URI ends the sequence empty, giving false. The request key is
            // pubKey.ToString(), the string TrackDownload must be given to follow it. Unlike
            // DownloadVideo, a null result from the guarded enqueue is not filtered out. It
            // reaches the error handling with a null error, so true is emitted.
            return Observable.FromAsync(() => _pubMedia.QueryJwpub(pubKey, interactions, guard))
                .Where(downloadUri => downloadUri != null)
                .Select(downloadUri =>
                    new InstallationRequest(pubKey.ToString(), InstallationItem.Publication, downloadUri))
                .SelectMany(request =>
                    guard.GetResultOrDefaultAsync(() =>
                        _installer.EnqueueInstallationAsync(request)))
                .SelectMany(async enqueueResult =>
                {
                    // Same status-to-dialog mapping as DownloadVideo. For example, 503 shows the
                    // timed-out dialog and a missing code shows the server error.
                    var error = enqueueResult?.Error;

                    if (error != null)
                    {
                        var status = error.StatusCode;

                        if (status == System.Net.HttpStatusCode.RequestTimeout ||
                            status == System.Net.HttpStatusCode.ServiceUnavailable ||
                            status == System.Net.HttpStatusCode.GatewayTimeout)
                        {
                            await interactions.Inform
                                .Handle(InformDialog.RequestTimedOut);
                        }
                        else if (status.HasValue)
                        {
                            await interactions.Inform
                                .Handle(InformDialog.ContentNotFound);
                        }
                        else
                        {
                            await interactions.Inform
                                .Handle(InformDialog.ServerError);
                        }
                    }

                    return Observable.Return(true);
                })
                .Concat()
                .Catch((InsufficientDiskSpaceException ex) =>
                {

                    // An InsufficientDiskSpaceException from any earlier stage, including the
                    // enqueue, replaces the sequence with this dialog followed by false. Other
                    // exceptions are not caught and propagate to the subscriber.
                    return interactions.Inform.Handle(InformDialog.InstallationFailedInsufficientSpace)
                        .Select(_ => false);
                })
                .DefaultIfEmpty(false);
        }

        public IObservable<InstallationStatusUpdate> TrackDownload(string itemKey)
        {

            // Only in-progress and failure statuses pass. Installed and Uninstalled are left to
            // TrackInstallation. The match is an exact string comparison on ItemKey with no type
            // check, so a video and a publication sharing a key string would both match.
            return _installer.InstallationStatusUpdates
                .Where(update => (update.Status is InstallationStatus.Downloading ||
                    update.Status is InstallationStatus.Canceled ||
                    update.Status is InstallationStatus.Failed ||
                    update.Status is InstallationStatus.Installing) &&
                    update.Request.ItemKey == itemKey);
        }

    }

}
