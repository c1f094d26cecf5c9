/*
 * Collects files handed to the app from outside and routes them to installers and dialogs through
 * a TPL Dataflow mesh. Share-sourced lists become SideloadFilesBundle instances held in a
 * BufferBlock until GetAvailableShareFiles drains them. App-sourced lists are turned into bundles
 * by a transform block. That block is linked to a BatchedActionBlock feeding
 * ProcessSideloadedFilesAsync only after the first onboarding-complete signal. Until then,
 * app-sourced bundles wait in the transform block's output buffer. Processing installs publication
 * files, shows media files together, restores backups one at a time, and shows a wrong-file dialog
 * when no file had a known type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using CommonServiceLocator;
using Splat;
using Bradano.RenreRix.Core.Async;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.Services.UserData;
using Validation;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.IO;

namespace Bradano.RenreRix.Services.Core
{
    public class SideloadAggregatorService : ISideloadAggregatorService, IEnableLogger
    {
        private readonly IBackupRestoreService _backupRestoreService;
        private readonly ILibraryInstallationService _libraryInstallerService;
        private readonly IBibleService _bibleService;
        /// <summary>
        /// Not readonly: when no presenter is injected, it is resolved on the first
        /// onboarding-complete signal, just before the processing block is linked.
        /// </summary>
        private IViewPresentationService _viewPresenter;

        /// <summary>
        /// Nothing is linked to this block. Bundles stay here until GetAvailableShareFiles removes
        /// them.
        /// </summary>
        private BufferBlock<SideloadFilesBundle> _shareSourcedFilesBlock;
        /// <summary>
        /// Turns each app-sourced list into a bundle. Output is held until ConnectAppSourcedMesh
        /// links it.
        /// </summary>
        private TransformBlock<IList<IFile>, SideloadFilesBundle> _appSourcedFilesBlock;

        public SideloadAggregatorService(
            IAppLifecycleService appLifecycleService = null,
            IBackupRestoreService backupRestoreService = null,
            ILibraryInstallationService libraryInstallerService = null,
            IBibleService bibleService = null,
            IViewPresentationService viewPresenter = null)
        {
            _backupRestoreService = backupRestoreService ?? ServiceLocator.Current.GetInstance<IBackupRestoreService>();
            _libraryInstallerService = libraryInstallerService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            _bibleService = bibleService ?? ServiceLocator.Current.GetInstance<IBibleService>();
            if (viewPresenter != null)
            {
                _viewPresenter = viewPresenter;
            }

            // We would like to allow an immediate streaming tunnel *directly* to the actual UI, but couldn't get it working.
            // This next best solution collects all share-sourced files until the app is ready.
            // Then, all collected files are received & processed, immediately improving the ux.
            appLifecycleService = appLifecycleService ?? ServiceLocator.Current.GetInstance<IAppLifecycleService>();
            // The blocks must exist before the subscription and before any Post, because both use
            // these fields.
            CreateMesh();
            // Take(1) links the processing block once. If onboarding never completes, app-sourced
            // files stay buffered and are never processed.
            appLifecycleService.OnboardingComplete.Take(1).Subscribe(_ =>
            {
                if (_viewPresenter == null)
                {
                    _viewPresenter = ServiceLocator.Current.GetInstance<IViewPresentationService>();
                }

                ConnectAppSourcedMesh();
            });
        }

        /// <summary>
        /// TryReceiveAll removes every buffered bundle, so a second call returns an empty list
        /// until more share files are posted. Only media files are returned. Publication and backup
        /// files in those bundles are dropped with them. Two bundles that both hold "a.mp4" yield
        /// one entry, the first seen.
        /// </summary>
        public List<IFile> GetAvailableShareFiles()
        {
            if (_shareSourcedFilesBlock.TryReceiveAll(out var bundles))
            {
                return bundles
                    .SelectMany((f) => f.MediaFiles) // Let's not do anything with unsupported types here.
                    .DistinctBy(f => f.Name)
                    .ToList();
            }

            return new List<IFile>();
        }

        /// <summary>
        /// Requires.NotNullOrEmpty throws for a null or empty list. Share lists are bundled here,
        /// on the calling thread. Other sources are bundled inside the transform block, and the
        /// bool result of Post is not checked.
        /// </summary>
        public void Post(IList<IFile> files, SideloadSource source)
        {
            Requires.NotNullOrEmpty(files, nameof(files));

            if (source == SideloadSource.Share)
            {
                _shareSourcedFilesBlock.Post(new SideloadFilesBundle(files));
            }
            else
            {
                _appSourcedFilesBlock.Post(files);
            }
        }

        /// <summary>
        /// Each file category is flattened across all bundles and deduplicated by name, then
        /// handled in a fixed order: publications, media, backups.
        /// </summary>
        internal async Task ProcessSideloadedFilesAsync(SideloadFilesBundle[] bundles)
        {
            var jwPubsToInstall = bundles
                .Select(b => b.JwPubFiles)
                .SelectMany(f => f)
                .DistinctBy(f => f.Name)
                .ToList();

            if (jwPubsToInstall.Count > 0)
            {
                // If just one item sent in a non-batch delviery, we can gracefully alert if the install fails.
                var singleInstallAndFailure = jwPubsToInstall.Count == 1 && bundles.Length == 1;
                if (singleInstallAndFailure)
                {
                    var jwpub = jwPubsToInstall[0];
                    await ProcessJwPubFileAsync(jwpub, false).ConfigureAwait(false);
                }
                else
                {
                    foreach (var jwpub in jwPubsToInstall)
                    {
                        await ProcessJwPubFileAsync(jwpub, true).ConfigureAwait(false);
                    }
                }
            }

            // Handle all media files sent together.
            var mediaFilesToInstall = bundles
                .Select(b => b.MediaFiles)
                .SelectMany(f => f)
                .DistinctBy(f => f.Name)
                .ToList();

            if (mediaFilesToInstall.Count > 0)
            {
                // All media files go to a single dialog call rather than one call per file.
                await ProcessMediaFilesAsync(mediaFilesToInstall).ConfigureAwait(false);
            }

            // Handle .renrerix files. One at a time, to not alarm the user & give coherent alerts.
            var renrerixFilesToInstall = bundles
                .Select(b => b.RenreRixFiles)
                .SelectMany(f => f)
                .DistinctBy(f => f.Name)
                .ToList();

            if (renrerixFilesToInstall.Count > 0)
            {
                foreach (var renrerixFile in renrerixFilesToInstall)
                {
                    await ProcessRenreRixFileAsync(renrerixFile).ConfigureAwait(false);
                }
            }

            // In case the user selected some files we weren't able to handle, let's alert them.
            if (
                renrerixFilesToInstall.Count == 0 &&
                mediaFilesToInstall.Count == 0 &&
                jwPubsToInstall.Count == 0
            )
            {
                await _viewPresenter.ShowWrongFileDialogAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Unbounded parallelism lets several posted lists be sorted into bundles at once.
        /// </summary>
        private void CreateMesh()
        {
            _shareSourcedFilesBlock = new BufferBlock<SideloadFilesBundle>();
            _appSourcedFilesBlock = new TransformBlock<IList<IFile>, SideloadFilesBundle>(
                (batch) => new SideloadFilesBundle(batch),
                new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = DataflowBlockOptions.Unbounded
                }
            );
        }

        private void ConnectAppSourcedMesh()
        {
            // The action block is handed bundle arrays, which match the parameter of
            // ProcessSideloadedFilesAsync.
            var processingBlock = new BatchedActionBlock<SideloadFilesBundle>(ProcessSideloadedFilesAsync);
            // PropagateCompletion passes the transform block's completion or fault on to the
            // processing block.
            _appSourcedFilesBlock.LinkTo(processingBlock, new DataflowLinkOptions { PropagateCompletion = true });
        }

        /// <summary>
        /// An invalid backup leaves restoreResult false, so the result dialog reports a failure. A
        /// declined confirmation returns early with no result dialog and no temp-file deletion.
        /// Exceptions are logged rather than rethrown, so the caller's loop moves on to the next
        /// file.
        /// </summary>
        private async Task ProcessRenreRixFileAsync(IFile renreRixFile)
        {
            try
            {
                var restoreResult = false;
                var validationResponse = await _backupRestoreService.ValidateUserDataBackupAsync(renreRixFile).ConfigureAwait(false);
                if (validationResponse.Valid)
                {
                    var response = await _viewPresenter.ShowRestoreConfirmDialogAsync(validationResponse).ConfigureAwait(false);
                    if (response)
                    {
                        restoreResult = await _backupRestoreService.RestoreUserDataBackupAsync(renreRixFile).ConfigureAwait(false);
                    }
                    else
                    {
                        // Cancel.
                        return;
                    }
                }

                await _viewPresenter.ShowRestoreResultDialogAsync(restoreResult).ConfigureAwait(false);

                // Delete file if it resides in temp storage. We shouldn't delete user media to which we don't hold a copy.
                // Take note of USE_TEMP_STORAGE; if removing references to platforms, don't forget to look at these.
                if (RenviniaFileStorage.IsTempFile(renreRixFile.Path))
                {
                    await renreRixFile.Delete().ConfigureAwait(false);
                }
            }
            catch (System.Exception e)
            {
                this.Log().Error("Sideloading Error (renrerix files)", e);
            }
        }

        /// <summary>
        /// The whole list is handed to one dialog. An exception raised while starting that call is
        /// logged, and a completed task is returned instead.
        /// </summary>
        private Task ProcessMediaFilesAsync(List<IFile> mediaFiles)
        {
            try
            {
                return _viewPresenter.ShowSideloadMediaDialogAsync(mediaFiles);
            }
            catch (System.Exception e)
            {
                this.Log().Error("Sideloading Error (media files)", e);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// A fresh install or an upgrade either silently sets a Bible as current or opens the
        /// publication's table of contents. A file not newer than the installed copy gets a dialog
        /// with its title. Every other status is ignored. The temp copy is deleted after any status
        /// handled without an exception.
        /// </summary>
        private async Task ProcessJwPubFileAsync(IFile jwpub, bool partOfBatch)
        {
            try
            {
                var installationResult = await _libraryInstallerService.TryInstallSideloadedAsync(jwpub).ConfigureAwait(false);
                var pub = installationResult.PublicationCard;

                switch (installationResult.InstallationStatus)
                {
                    case JwpubInstallationStatus.Install:
                    case JwpubInstallationStatus.Upgrade:
                        if (pub.PrimaryCategory == PublicationCategory.Bible)
                        {
                            // Silently set; no alert.
                            await _bibleService.SetCurrentBibleAsync(pub.PublicationKey).ConfigureAwait(false);
                        }
                        else
                        {
                            await _viewPresenter.ShowPublicationTocAsync(pub).ConfigureAwait(false);
                        }
                        break;
                    case JwpubInstallationStatus.NotNewerThanPreviouslyInstalled:
                        await _viewPresenter.ShowNotNewerThanPreviouslyInstalledDialog(installationResult.PublicationCard.Title).ConfigureAwait(false);
                        break;
                    default:
                        break;
                }

                // Delete file if it resides in temp storage. We shouldn't delete user media to which we don't hold a copy.
                // Take note of USE_TEMP_STORAGE; if removing references to platforms, don't forget to look at these.
                if (RenviniaFileStorage.IsTempFile(jwpub.Path))
                {
                    await jwpub.Delete().ConfigureAwait(false);
                }
            }
            catch (System.Exception e)
            {
                this.Log().Error("Sideloading Error (jwpub files)", e);
                
                // Batch installs only log errors. A single install shows the wrong-file dialog
                // when an ArgumentException's message contains "filename", and the
                // installation-failed dialog for any other exception.
                if (!partOfBatch)
                {
                    if (e is System.ArgumentException && e.Message.Contains("filename"))
                    {
                        await _viewPresenter.ShowWrongFileDialogAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        await _viewPresenter.ShowInstallationFailedDialogAsync().ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
