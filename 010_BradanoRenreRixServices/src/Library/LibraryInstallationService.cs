/*
 * Downloads, installs, uninstalls and cancels publications and media items, and reports each step
 * as an InstallationStatusUpdate on one shared synchronized subject. EnqueueInstallationAsync
 * probes the remote file with a HEAD request and checks disk space. It then hands the file to the
 * download manager with the whole request serialized as JSON in the download description. Download
 * manager reports come back through OnDownloadProgressReportAsync, which reads that JSON back and
 * installs the finished file. A task started in the constructor processes leftover Pending files
 * from an earlier session, and nearly every public method awaits it first. A one-slot semaphore
 * marks a cancel-all in progress, and enqueue attempts during that time report Canceled instead of
 * starting.
 */
namespace Bradano.RenreRix.Services.Library
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Threading.Tasks;
    using DynamicData;
    using Newtonsoft.Json;
    using Bradano.RenreRix.Services.DataTransfer.Library;
    using Bradano.RenreRix.Services.Gatekeeper;
    using Bradano.RenreRix.IO;
    using Bradano.RenreRix.Services.Meps.JWMedia;
    using Bradano.RenreRix.Services.Meps.JWPub;
    using Bradano.RenreRix.Services.Userdata;
    using Bradano.RenreRix.Core.IO;
    using Bradano.RenreRix.Meps.JWMedia;
    using Bradano.RenreRix.Meps.JWPub;
    using Bradano.RenreRix.Meps.Unit;
    using Bradano.Meps.FilenameParsing;
    using Bradano.Meps.Jwpub;
    using Bradano.Meps.Jwpub.Extraction;
    using Bradano.Meps.PubMedia;
    using Bradano.Meps.XPlat.Core.Utils;
    using Bradano.Meps.XPlat.Core.Gatekeeper;
    using Bradano.Meps.XPlat.Http;
    using Bradano.Meps.XPlat.IO;
    using Bradano.Meps.XPlat.Media.Models;
    using Xamarin.Essentials;
    using Xamarin.Essentials.Interfaces;
    using Splat;
    using System.Threading;
    using System.Net.Http;
    using System.Reactive.Subjects;
    using CommonServiceLocator;
    using HttpRequestError = Bradano.Meps.XPlat.Http.HttpRequestError;
    using IFile = Bradano.Meps.XPlat.IO.IFile;
    using IFileStorage = Bradano.Meps.XPlat.IO.IFileStorage;
    using IFolder = Bradano.Meps.XPlat.IO.IFolder;
    using CollisionOption = Bradano.Meps.XPlat.IO.CollisionOption;

    public sealed class LibraryInstallationService :
        ILibraryInstallationService,
        IEnableLogger,
        IGatekeeperClient
    {
        /// <summary>
        /// One slot: while TryCancelAllDownloadsAsync holds it, CurrentCount is 0 and
        /// CurrentlyCancelingAll reads true.
        /// </summary>
        private readonly SemaphoreSlim _currentlyCancelingAll = new SemaphoreSlim(1, 1);

        /* Injected dependencies */
        private readonly IJwpubInstallerService _jwpubInstallerService;
        private readonly IMediaInstallerService _mediaInstallerService;
        private readonly IConnectivity _connectivity;
        private readonly IMepsUnit _mepsUnit;
        private readonly IDownloadManager _downloadManager;
        private readonly IJwpubExtractor _jwpubExtractor;
        private readonly IFileStorage _fileStorage;
        private readonly IPreferences _preferences;
        /// <summary>
        /// Used for the HEAD probe before each download, and its default User-Agent headers are
        /// passed to the download manager with every enqueued download.
        /// </summary>
        private readonly HttpClient _httpClient;

        /* Exposed observables and services */
        private readonly ISubject<InstallationStatusUpdate> _installationStatusUpdatesSubject = Subject.Synchronize(new Subject<InstallationStatusUpdate>());
        /// <summary>
        /// Subject.Synchronize serializes OnNext calls, as for the status subject, so pushes from
        /// concurrently running report handlers and async methods reach observers one at a time.
        /// Tuple element names are not part of the type, so this (URL, Error) tuple converts to the
        /// (itemKey, error) tuple of HttpRequestErrors.
        /// </summary>
        private readonly ISubject<(string URL, IHttpRequestError Error)> _httpRequestErrors = Subject.Synchronize(new Subject<(string, IHttpRequestError)>());
        /// <summary>
        /// Not synchronized; it is pushed once at the start of each TryCancelAllDownloadsAsync
        /// call.
        /// </summary>
        private readonly ISubject<Unit> _userCanceledAll = new Subject<Unit>();

        /// <summary>
        /// Every dependency except httpClient falls back to the service locator when null; the
        /// extractor falls back to Jwpub.GetExtractor(). mediaSideloadNotifier is used only inside
        /// the constructor and is not kept in a field.
        /// </summary>
        public LibraryInstallationService(
            HttpClient httpClient,
            IDownloadManager downloadManager = default,
            IMepsUnit mepsUnit = default,
            IJwpubInstallerService jwpubInstallerService = default,
            IMediaInstallerService mediaInstallerService = default,
            IMediaSideloadNotifier mediaSideloadNotifier = default,
            IConnectivity connectivity = default,
            IJwpubExtractor jwpubExtractor = default,
            IFileStorage fileStorage = default,
            IPreferences preferences = default)
        {
            this._httpClient = httpClient;
            this._mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            this._jwpubInstallerService = jwpubInstallerService ?? ServiceLocator.Current.GetInstance<IJwpubInstallerService>();
            this._mediaInstallerService = mediaInstallerService ?? ServiceLocator.Current.GetInstance<IMediaInstallerService>();
            mediaSideloadNotifier = mediaSideloadNotifier ?? ServiceLocator.Current.GetInstance<IMediaSideloadNotifier>();
            this._connectivity = connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>();
            this._downloadManager = downloadManager ?? ServiceLocator.Current.GetInstance<IDownloadManager>();
            this._jwpubExtractor = jwpubExtractor ?? Jwpub.GetExtractor();
            this._fileStorage = fileStorage ?? ServiceLocator.Current.GetInstance<IFileStorage>();
            this._preferences = preferences ?? ServiceLocator.Current.GetInstance<IPreferences>();

            // AsObservable hides the subjects, so callers can subscribe but cannot push updates
            // themselves.
            this.InstallationStatusUpdates = this._installationStatusUpdatesSubject.AsObservable();
            this.HttpRequestErrors = this._httpRequestErrors.AsObservable();
            this.UserCanceledAll = this._userCanceledAll.AsObservable();

            // The previous-session handling starts right here, before the download subscription
            // below, and runs alongside construction; the stored task is what the other methods
            // await.
            this.DiscoveringInstallationArtifactsFromPreviousSession = this.HandleDownloadedArtifactsFromPreviousSessionAsync();

            // Calling OnDownloadProgressReportAsync starts its work at once. The observable that
            // wraps the returned task is discarded, so reports are handled concurrently, and
            // nothing here waits for them or reacts to their failures.
            this._downloadManager
                .WhenAnyUpdated()
                .Where(report => report != default)
                .Do(report => this.OnDownloadProgressReportAsync(report).ToObservable())
                .Subscribe();

            // hook up to the library's media sideload notifier
            mediaSideloadNotifier
                .MediaSideloadInstallations
                .Subscribe(sideload => {
                    // Sideloaded media was not downloaded, so only an Installed update is sent,
                    // keyed by the media key string with the sideloaded card and file.
                    var installed = InstallationStatusUpdate.Installed(new InstallationRequest(sideload.mediaCard.MediaKey.ToString(), InstallationItem.Media), sideload.mediaCard, sideload.file);
                    this._installationStatusUpdatesSubject.OnNext(installed);
                });
        }

        /* Public Properties */

        public IObservable<InstallationStatusUpdate> InstallationStatusUpdates { get; }
        public IObservable<(string itemKey, IHttpRequestError error)> HttpRequestErrors { get; }
        /// <summary>
        /// Completes once leftover Pending files have been handled; awaiting it orders later calls
        /// after that work.
        /// </summary>
        public Task DiscoveringInstallationArtifactsFromPreviousSession { get; }
        public IObservable<Unit> UserCanceledAll { get; }

        /// <summary>
        /// True for the whole CancelAll call plus the one-second delay after it, because the
        /// semaphore is released only after that delay.
        /// </summary>
        private bool CurrentlyCancelingAll => this._currentlyCancelingAll.CurrentCount == 0;


        /// <summary>
        /// Requires a 100,000,000 byte margin above the download size, compared with strict
        /// less-than. A 50,000,000 byte publication needs more than 150,000,000 bytes free. A
        /// 1,000,000,000 byte video whose media library sits on the same volume as the data files
        /// needs more than 2,100,000,000 bytes free, because the file exists twice during
        /// installation.
        /// </summary>
        internal static async Task<bool> GetHasAvailableSpaceForInstallationAsync(InstallationRequest installationRequest, ulong contentLength, IFileStorage fileStorage, IPreferences preferences)
        {
            // This lookup and the next are outside the try, so an IOException here reaches the
            // caller instead of being turned into true.
            var dataFilesRootDir = await fileStorage.GetFolder(RenviniaFileStorage.PublicationsFolderPath).ConfigureAwait(false);
            var filesystemNeededAvailableSpace = await fileStorage.CheckAvailableSpace(dataFilesRootDir).ConfigureAwait(false);

            if (installationRequest.ItemType == InstallationItem.Publication)
            {
                return (contentLength + 100_000_000) < filesystemNeededAvailableSpace;
            }

            // Any request without VideoMetadata counts as audio, including one that has neither
            // metadata set.
            var isVideoInstallation = !(installationRequest.VideoMetadata is null);

            // [2022-04-27] measurements showed that a second copy of the data file is first copied over to the media library, and that the file on the client side is not deleted immediatly afterwards,
            // so that additional storage is requried at download time, have a look at support/installation-file-operations-timed.png for the details
            var locationType = isVideoInstallation ? FileStorageLibrary.VideosFolder : FileStorageLibrary.AudioFolder;

            // Determine if the system is going to copy the file over to a different volume
            IFolder mediaLibraryRootDir = null;
            try
            {
                // The first location emitted by the preferred-storage observable is used.
                // mediaLibraryRootDir is declared before the try so that the catch can name its
                // path once it has been assigned.
                var preferredMediaRootDir = await fileStorage.GetPreferredStorageLocation(locationType, preferences).FirstAsync();
                mediaLibraryRootDir = preferredMediaRootDir;
                // Volumes are compared by directory root, such as "C:\". Where every path shares
                // the root "/", this always counts as the same volume and takes the stricter
                // doubled check.
                var dataFilesVolume = Directory.GetDirectoryRoot(dataFilesRootDir.Path);
                var mediaFilesVolume = Directory.GetDirectoryRoot(mediaLibraryRootDir.Path);

                var areDataFilesOnSameVolumeAsMedia = dataFilesVolume == mediaFilesVolume;

                // Queried before the branch, although only the two-volume check uses it; a failure
                // here still lands in the catch below.
                var mediaLibraryAvailableSpace = await fileStorage.CheckAvailableSpace(preferredMediaRootDir).ConfigureAwait(false);

                if (areDataFilesOnSameVolumeAsMedia)
                {
                    // Worked example: with 500,000,000 bytes of content, the data volume needs
                    // more than 1,100,000,000 bytes free.
                    return (contentLength * 2 + 100_000_000) < filesystemNeededAvailableSpace;
                }

                // overly cautious double check to compute total storage space needed on two volumes
                return contentLength + 100_000_000 < filesystemNeededAvailableSpace && (contentLength + 100_000_000) < mediaLibraryAvailableSpace;
            }
            catch (IOException ex)
            {
                // If the failure happened before mediaLibraryRootDir was assigned, the message
                // falls back to "the media library".
                LogHost.Default.Error(ex, $"Error checking the available space of the volume where {mediaLibraryRootDir?.Path ?? "the media library"} is located", nameof(GetHasAvailableSpaceForInstallationAsync));

                // Proceed with the download. We were only here to check we would not do not download maybe several GBs of data and at the end deal with an insufficient disk space exception
                return true;
            }
        }

        /// <summary>
        /// Handles one download manager report. It first waits for the previous-session task, so no
        /// report is handled before the Pending folders have been processed.
        /// </summary>
        internal async Task OnDownloadProgressReportAsync(DownloadProgress update)
        {
            // wait until the artifacts from the previous session have been handled
            await this.DiscoveringInstallationArtifactsFromPreviousSession.ConfigureAwait(false);

            // Description holds the JSON written by EnqueueInstallationAsync, so every status
            // update here refers to the same request that was enqueued.
            var installationRequest = JsonConvert.DeserializeObject<InstallationRequest>(update.Description);

            // Only these four states produce updates; any other state is ignored.
            switch (update.State)
            {
                case DownloadState.ErrorEncountered:
                    // The error carries no exception here, because the report gives none.
                    this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.ErrorEncountered(installationRequest, default));
                    break;
                case DownloadState.Canceled:
                    this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Canceled(installationRequest));
                    break;
                case DownloadState.Downloading:
                    // notify about download status progress updates
                    this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.InProgress(installationRequest, InstallationStatus.Downloading, update.Progress));
                    break;
                case DownloadState.Completed:
                    // notify installing has begun

                    this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.InProgress(installationRequest, InstallationStatus.Installing, update.Progress));
                    IFile localFile = null;
                    try
                    {
                        var itemType = installationRequest.ItemType;
                        var localPath = update.Destination.LocalPath;
                        // GetFile may yield null, which is reported as a FileNotFoundException for
                        // the path. The break leaves the whole report switch.
                        localFile = await this._fileStorage.GetFile(localPath).ConfigureAwait(false);

                        if (localFile is null)
                        {
                            this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.ErrorEncountered(installationRequest, new FileNotFoundException(localPath)));
                            break;
                        }

                        switch (itemType)
                        {
                            case InstallationItem.Publication:

                                // The downloaded file is deleted after installation whatever
                                // status comes back; if InstallAsync throws, the catch below
                                // attempts the deletion instead.
                                var jwpubInstallationResult = await this._jwpubInstallerService
                                    .InstallAsync(localFile)
                                    .ConfigureAwait(false);

                                await localFile.Delete().ConfigureAwait(false);

                                var jwpubStatus = jwpubInstallationResult.InstallationStatus;
                                // Install, Upgrade and AlreadyInstalled count as success. Any
                                // other status is logged at info level and reported as
                                // ErrorEncountered with a PlatformNotSupportedException naming the
                                // status.
                                if (!(
                                    jwpubStatus == JwpubInstallationStatus.Install || jwpubStatus == JwpubInstallationStatus.Upgrade ||
                                    jwpubStatus == JwpubInstallationStatus.AlreadyInstalled))
                                {
                                    var skippedBecauseOf = new PlatformNotSupportedException($"JWPub not eligible for installation. Reason: {jwpubStatus}");
                                    this.Log().Info(skippedBecauseOf, "Installation aborted");
                                    this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.ErrorEncountered(installationRequest, new PlatformNotSupportedException($"JWPub not eligible for installation. Reason: {jwpubStatus}")));
                                    break;
                                }

                                this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Installed(installationRequest, jwpubInstallationResult.PublicationCard));
                                break;
                            case InstallationItem.Media:
                                // If the item key does not parse as a MediaKey, no update is sent
                                // and nothing here deletes the downloaded file.
                                if (!MediaKey.TryParse(installationRequest.ItemKey, out var mediaKeyDownload))
                                {
                                    break;
                                }

                                IMediaCard mediaCard;
                                // AudioMetadata wins when both metadata are set. When neither is
                                // set, the case ends without any update.
                                if (!(installationRequest.AudioMetadata is null))
                                {
                                    // ModifiedDateTime is cleared on the request's own metadata
                                    // object before it is passed to the installer.
                                    installationRequest.AudioMetadata.ModifiedDateTime = null;
                                    mediaCard = await this._mediaInstallerService
                                        .InstallAsync(mediaKeyDownload, installationRequest.AudioMetadata, localFile)
                                        .ConfigureAwait(false);
                                    // The installed file is looked up again from the card's
                                    // FilePath, so the Installed update carries the library copy
                                    // rather than the downloaded file.
                                    var audioFile = await this._fileStorage.GetFile(mediaCard.FilePath).ConfigureAwait(false);

                                    this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Installed(installationRequest, mediaCard, audioFile));
                                }
                                else if (!(installationRequest.VideoMetadata is null))
                                {
                                    mediaCard = await this._mediaInstallerService
                                        .InstallAsync(mediaKeyDownload, installationRequest.VideoMetadata, localFile)
                                        .ConfigureAwait(false);
                                    var videoFile = await this._fileStorage.GetFile(mediaCard.FilePath).ConfigureAwait(false);

                                    this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Installed(installationRequest, mediaCard, videoFile));
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the Completed path is reported first, then deletion of
                        // the downloaded file is attempted. localFile is still null if GetFile
                        // itself threw, and a failed deletion is swallowed.
                        this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.ErrorEncountered(installationRequest, ex));
                        try
                        {
                            await (localFile?.Delete() ?? Task.CompletedTask).ConfigureAwait(false);
                        }
                        catch
                        {
                            /* cleanup failure */
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Determines whether an item with the given key is currently handled by the download manager
        /// </summary>
        /// <param name="itemKey">The key to look for in the descriptions of the current downloads</param>
        public Task<bool> IsWithDownloadServiceAsync(string itemKey) => this._downloadManager
            .IsWithDownloadManager(userDescription =>
            JsonConvert.DeserializeObject<InstallationRequest>(userDescription)?.ItemKey == itemKey);

        /// <summary>
        /// Each outcome maps to one result. An item already downloading returns success with no new
        /// update. A cancel-all in progress yields Canceled, and a null gatekeeper result returns
        /// success. A failed HEAD request returns an error result, and too little disk space yields
        /// Canceled plus a faulted task. Otherwise the download is enqueued and Downloading is
        /// reported.
        /// </summary>
        public async Task<IHttpRequestResult<InstallationRequest>> EnqueueInstallationAsync(InstallationRequest installationRequest)
        {
            // back up for fubar activitites
            installationRequest = installationRequest ?? throw new ArgumentNullException(nameof(installationRequest));
            // These checks run before the try, so a null RemoteUri or ItemKey throws
            // ArgumentNullException straight to the caller without being logged.
            var remoteUri = installationRequest.RemoteUri ?? throw new ArgumentNullException(nameof(installationRequest.RemoteUri));
            _ = installationRequest.ItemKey ?? throw new ArgumentNullException(nameof(installationRequest.ItemKey));

            // wait until the artifacts from the previous session have been handled
            await this.DiscoveringInstallationArtifactsFromPreviousSession.ConfigureAwait(false);

            try
            {
                // skip if the file is already being downloaded
                if (await this._downloadManager.IsWithDownloadManager(remoteUri).ConfigureAwait(false))
                {
                    // The match is by remote URI, so no Pinging or other update is sent for a
                    // duplicate request.
                    return HttpRequestResult.FromSuccess(remoteUri, installationRequest);
                }

                // notify starting status
                this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.InProgress(installationRequest, InstallationStatus.Pinging, 0));
                // First cancel-all check: a request arriving during a cancel-all is reported
                // Canceled and still returns success.
                if (this.CurrentlyCancelingAll)
                {
                    var canceled = InstallationStatusUpdate.Canceled(installationRequest);
                    this._installationStatusUpdatesSubject.OnNext(canceled);
                    return HttpRequestResult.FromSuccess(remoteUri, installationRequest);
                }

                // get remote file information
                var response = await this.GatekeeperAsync().GetResultOrDefaultAsync(() => this._httpClient.SendAsyncEx(new HttpRequestMessage(HttpMethod.Head, remoteUri)), this.GetRelevantGates(NetworkAction.Download, this._connectivity)).ConfigureAwait(false);

                // The gatekeeper returned no result. Success is returned, and the last update
                // observers saw for this request stays Pinging.
                if (response is null)
                {
                    return HttpRequestResult.FromSuccess(remoteUri, installationRequest);
                }

                if (response.Payload is null)
                {
                    // With a status code the error is built from it. Otherwise it uses the stored
                    // exception, or a generic "Could not connect" exception when there is none.
                    return HttpRequestResult.FromError<InstallationRequest>(
                        remoteUri,
                        (response.Error?.StatusCode.HasValue == true) switch
                        {
                            true => HttpRequestError.FromStatus(response.Error.StatusCode.Value),
                            _ => HttpRequestError.FromException(response.Error?.Exception ?? new Exception("Could not connect"))
                        });
                }

                if (!response.Payload.IsSuccessStatusCode)
                {
                    return HttpRequestResult.FromError<InstallationRequest>(remoteUri, HttpRequestError.FromStatus(response.Payload.StatusCode));
                }

                // disk space checks
                var hasDiskSpace = await GetHasAvailableSpaceForInstallationAsync(installationRequest, (ulong)(response.Payload.Content?.Headers.ContentLength ?? 0), this._fileStorage, this._preferences).ConfigureAwait(false);

                // A missing Content-Length counts as 0, so only the 100,000,000 byte margin is
                // checked. On failure, Canceled is sent and the InsufficientDiskSpaceException
                // thrown by the await is logged and rethrown by the catch below.
                if (!hasDiskSpace)
                {
                    this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Canceled(installationRequest));

                    return await Task.FromException<IHttpRequestResult<InstallationRequest>>(new Bradano.RenreRix.Core.IO.InsufficientDiskSpaceException()).ConfigureAwait(false);
                }

                // start download of file
                var pendingDir = installationRequest.ItemType == InstallationItem.Publication ? Path.Combine(RenviniaFileStorage.PublicationsFolderPath, "Pending") : Path.Combine(RenviniaFileStorage.MediaFolderPath, "Pending");
                // The download keeps the remote file name in Publications/Pending or
                // Media/Pending. Startup handling matches leftover files against current requests
                // by this name.
                var remoteFileName = Path.GetFileName(remoteUri.ToString());

                // note: no notification needed, since this is the flow on ordinary installations

                if (this.CurrentlyCancelingAll)
                {
                    // Second cancel-all check, just before enqueueing, since a cancel-all may have
                    // started during the HEAD request and disk check.
                    var canceled1 = InstallationStatusUpdate.Canceled(installationRequest);
                    this._installationStatusUpdatesSubject.OnNext(canceled1);
                    return HttpRequestResult.FromSuccess(remoteUri, installationRequest);
                }

                // The full request travels as JSON in the description;
                // OnDownloadProgressReportAsync and both cancel predicates deserialize it back.
                await this._downloadManager.Enqueue(installationRequest.RemoteUri, new Uri(Path.Combine(pendingDir, remoteFileName)), JsonConvert.SerializeObject(installationRequest), true, this._httpClient.DefaultRequestHeaders.UserAgent).ConfigureAwait(false);

                // notify downloading has started
                this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.InProgress(installationRequest, InstallationStatus.Downloading, 0));
                return HttpRequestResult.FromSuccess(remoteUri, installationRequest);
            }
            catch (Exception ex)
            {
                // Every exception inside the try is logged and then rethrown through a faulted
                // task, so the caller's await throws the original exception.
                this.Log().Error(ex.Message, ex);
                return await Task.FromException<IHttpRequestResult<InstallationRequest>>(ex).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Installs a local JWPub file with no download. The manifest name is parsed into language
        /// code, symbol and issue tag to build the publication key for status updates. A name that
        /// does not parse throws ArgumentException, and installer exceptions also reach the caller,
        /// since there is no try here. The file is not deleted.
        /// </summary>
        public async Task<JwpubInstallationResult> TryInstallSideloadedAsync(IFile jwpubFile)
        {
            jwpubFile = jwpubFile ?? throw new ArgumentNullException(nameof(jwpubFile));

            // wait until the artifacts from the previous session have been handled
            await this.DiscoveringInstallationArtifactsFromPreviousSession.ConfigureAwait(false);

            var extractionPackage = await this._jwpubExtractor.CreateExtractionPackageAsync(() => jwpubFile.OpenRead()).ConfigureAwait(false);
            if (!FilenameParser.TryParse(extractionPackage.Manifest.Name, out var sideloadFilenameInfo))
            {
                throw new ArgumentException($"filename {extractionPackage.Manifest.Name} not to spec");
            }

            // The language's Id is cast to int for the PublicationKey, so the key string matches
            // those built elsewhere from publication cards.
            var pubLanguage = this._mepsUnit.GetLanguage(sideloadFilenameInfo.LangCode);
            var publicationKey = new PublicationKey((int)pubLanguage.Id, sideloadFilenameInfo.PubSymbol, sideloadFilenameInfo.IssueTagNumber);
            var sideloadInstallationRequest = new InstallationRequest(publicationKey.ToString(), InstallationItem.Publication);

            // notify installing has begun
            this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.InProgress(sideloadInstallationRequest, InstallationStatus.Installing, 0));
            var jwpubResult = await this._jwpubInstallerService.InstallAsync(jwpubFile).ConfigureAwait(false);

            var jwpubInstallerServiceStatus = jwpubResult.InstallationStatus;
            // Same success rule as for downloaded publications. A failing status is reported as an
            // Exception carrying the status name, and the result is returned either way, so
            // callers should inspect InstallationStatus.
            if (!(
                jwpubInstallerServiceStatus == JwpubInstallationStatus.Install || jwpubInstallerServiceStatus == JwpubInstallationStatus.Upgrade ||
                jwpubInstallerServiceStatus == JwpubInstallationStatus.AlreadyInstalled))
            {
                this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.ErrorEncountered(sideloadInstallationRequest, new Exception(jwpubInstallerServiceStatus.ToString())));

                return jwpubResult;
            }

            // notify installing has finished
            this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Installed(sideloadInstallationRequest, jwpubResult.PublicationCard));
            return jwpubResult;
        }

        /// <summary>
        /// Cancels every download whose description deserializes to a request with this key string.
        /// No status update is sent here; a Canceled update comes only from a report whose state is
        /// DownloadState.Canceled.
        /// </summary>
        public async Task TryCancelInstallationAsync(IPublicationKey pubKey)
        {
            pubKey = pubKey ?? throw new ArgumentNullException(nameof(pubKey));

            // wait until the artifacts from the previous session have been handled
            await this.DiscoveringInstallationArtifactsFromPreviousSession.ConfigureAwait(false);

            await this._downloadManager.Cancel(userDescription =>
            {
                try
                {
                    // A description that fails to deserialize, or deserializes to null, throws
                    // into the catch and counts as no match.
                    return JsonConvert.DeserializeObject<InstallationRequest>(userDescription).ItemKey == pubKey.ToString();
                }
                catch
                {
                    return false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as the publication overload, but matches by parsing each item key back into a
        /// MediaKey and comparing with Equals, so a key string that does not parse counts as no
        /// match.
        /// </summary>
        public async Task TryCancelInstallationAsync(MediaKey mediaKey)
        {
            mediaKey = mediaKey ?? throw new ArgumentNullException(nameof(mediaKey));

            // wait until the artifacts from the previous session have been handled
            await this.DiscoveringInstallationArtifactsFromPreviousSession.ConfigureAwait(false);

            await this._downloadManager.Cancel(userDescription =>
            {
                try
                {
                    return MediaKey.TryParse(JsonConvert.DeserializeObject<InstallationRequest>(userDescription).ItemKey, out var mk) && mk.Equals(mediaKey);
                }
                catch
                {
                    return false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the other public methods, this does not wait for the previous-session task.
        /// </summary>
        public Task<bool> CheckForLocalAssociatedMediaAsync(IPublicationCard pubCard)
        {
            pubCard = pubCard ?? throw new ArgumentNullException(nameof(pubCard));

            return this._mediaInstallerService.CheckLocalMediaExistsAsync(pubCard.PublicationKey);
        }

        /// <summary>
        /// Sends Uninstalling, then either Uninstalled or ErrorEncountered; exceptions are
        /// reported, not rethrown.
        /// </summary>
        public async Task UninstallAsync(IPublicationCard pubCard, bool associatedMediaExists)
        {
            pubCard = pubCard ?? throw new ArgumentNullException(nameof(pubCard));

            // wait until the artifacts from the previous session have been handled
            await this.DiscoveringInstallationArtifactsFromPreviousSession.ConfigureAwait(false);

            var publicationKey = pubCard.PublicationKey;
            var request = new InstallationRequest(publicationKey.ToString(), InstallationItem.Publication);
            this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Uninstalling(request));
            try
            {
                if (associatedMediaExists)
                {
                    // The publication and its associated media are removed concurrently; if either
                    // fails, the awaited WhenAll throws and ErrorEncountered is sent instead of
                    // Uninstalled.
                    await Task.WhenAll(
                        this._jwpubInstallerService.UninstallAsync(pubCard),
                        this._mediaInstallerService.UninstallAssociatedMediaAsync(publicationKey)
                        ).ConfigureAwait(false);
                }
                else
                {
                    await this._jwpubInstallerService.UninstallAsync(pubCard).ConfigureAwait(false);
                }

                this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Uninstalled(request));
            }
            catch (Exception ex)
            {
                this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.ErrorEncountered(request, ex));
            }
        }

        /// <summary>
        /// Same reporting sequence as the publication overload, for a single media item.
        /// </summary>
        public async Task UninstallAsync(IMediaCard mediaCard)
        {
            mediaCard = mediaCard ?? throw new ArgumentNullException(nameof(mediaCard));

            // wait until the artifacts from the previous session have been handled
            await this.DiscoveringInstallationArtifactsFromPreviousSession.ConfigureAwait(false);

            var mediaKey = mediaCard.MediaKey;
            var request = new InstallationRequest(mediaKey.ToString(), InstallationItem.Media);
            this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Uninstalling(request));
            try
            {
                await this._mediaInstallerService.UninstallAsync(mediaCard).ConfigureAwait(false);

                this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.Uninstalled(request));
            }
            catch (Exception ex)
            {
                this._installationStatusUpdatesSubject.OnNext(InstallationStatusUpdate.ErrorEncountered(request, ex));
            }
        }

        /// <summary>
        /// Signals UserCanceledAll, then holds the semaphore during CancelAll and for one more
        /// second. During that whole time EnqueueInstallationAsync reports new requests as Canceled
        /// instead of starting them.
        /// </summary>
        public async Task TryCancelAllDownloadsAsync()
        {
            // wait until the artifacts from the previous session have been handled
            await this.DiscoveringInstallationArtifactsFromPreviousSession.ConfigureAwait(false);

            // Sent before the semaphore is acquired, so observers hear of every call even if it
            // has to wait behind another cancel-all.
            this._userCanceledAll.OnNext(Unit.Default);

            await this._currentlyCancelingAll.WaitAsync().ConfigureAwait(false);
            try
            {
                await this._downloadManager.CancelAll().ConfigureAwait(false);
            }
            finally
            {
                // The delay sits in finally, so the semaphore is released even when CancelAll
                // throws; that exception then reaches the caller after the delay.
                await Task.Delay(1000).ConfigureAwait(false);
                this._currentlyCancelingAll.Release();
            }
        }

        /// <summary>
        /// Runs once, from the constructor. It takes a snapshot of current downloads and makes sure
        /// both Pending folders exist. Leftover publication files are installed, and leftover media
        /// files are deleted. A final pass then deletes every remaining Pending file not tied to a
        /// current download. Files whose name matches the local path of a current request are
        /// skipped throughout.
        /// </summary>
        private async Task HandleDownloadedArtifactsFromPreviousSessionAsync()
        {
            var currentlyDownloading = (await this._downloadManager.GetCurrentRequests().ConfigureAwait(false)).ToList();
            var publicationsFolder = await this._fileStorage.GetFolder(RenviniaFileStorage.PublicationsFolderPath).ConfigureAwait(false);
            var pendingPubs = await publicationsFolder.CreateFolder("Pending", CollisionOption.OpenIfExists).ConfigureAwait(false);
            var mediaFolder = await this._fileStorage.GetFolder(RenviniaFileStorage.MediaFolderPath).ConfigureAwait(false);
            var pendingMedia = await mediaFolder.CreateFolder("Pending", CollisionOption.OpenIfExists).ConfigureAwait(false);

            // Installations start as the sequence is enumerated, and Concat awaits their results
            // in order. Catch ends the sequence with a default result on the first failure, so
            // this step never faults the startup task.
            await Observable.ToObservable(
                            (await pendingPubs
                                .GetFiles().ConfigureAwait(false))
                                .Where(file => !(file is null))
                                .Where(file => !currentlyDownloading.Select(req => Path.GetFileName(req.Uri.LocalPath)).Contains(file.Name))
                                .Select(async file => await this._jwpubInstallerService.InstallAsync(file).ConfigureAwait(false)))
                            .Concat()
                            .Catch(Observable.Return((JwpubInstallationResult)default))
                            .LastOrDefaultAsync();

            // Each deletion starts as the sequence is enumerated. The awaited value is the last
            // deletion task, which is itself not awaited, so these deletions may still be running
            // when the next step begins.
            await (await pendingMedia.GetFiles().ConfigureAwait(false))
                        .Where(file => !(file is null))
                        .Where(file => !currentlyDownloading.Select(req => Path.GetFileName(req.Uri.LocalPath)).Contains(file.Name))
                        .Select(async file => await file.Delete().ConfigureAwait(false))
                        .ToObservable()
                        .Catch(Observable.Return(Task.CompletedTask))
                        .LastOrDefaultAsync();

            // will continue
            await Observable
                .Start(async () =>
                {
                    // Observable.Start yields this lambda's task without awaiting it, so this
                    // deletion pass keeps running after the startup task has completed. It also
                    // removes the publication files installed above, unless they belong to a
                    // current download.
                    var pubFiles = await pendingPubs.GetFiles().ConfigureAwait(false);
                    var mediaFiles = await pendingMedia.GetFiles().ConfigureAwait(false);
                    return Task.WhenAll(pubFiles.Concat(mediaFiles)
                        .Where(file => !currentlyDownloading.Select(req => Path.GetFileName(req.Uri.LocalPath)).Contains(file.Name))
                        .Select(file => file.Delete()));
                })
                .Catch(Observable.Return(Task.CompletedTask));
        }
    }
}
