/*
 * Connects file picking and incoming-file import to Android activities. Picking builds an intent
 * for FilePickingActivity with MIME types derived from the filter, hands the activity a fresh view
 * model through a static property, starts it, and returns that view model's notifications. The
 * multi-file and anchored picking variants all route to the single-file path. Importing starts
 * ImportedFilesActivity with its own view model and waits for its activation task. It then
 * registers one file view model per URI and validates, copies and installs each file in filename
 * order, reporting state as it goes. The static CurrentViewModel and CurrentActivation properties
 * are shared state, so each call overwrites what the previous call set.
 */
namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    using Android.Content;
    using Android.OS;
    using DynamicData;
    using Splat;
    using Bradano.Meps.XPlat.Core.FileBrokerage.Internal;
    using Bradano.Meps.XPlat.Core.IO;
    using static Splat.LogHost;

    internal sealed class FileBrokerDroid : IFileBroker, IEnableLogger
    {
        public FileBrokerUIOptions UIOptions { get; } = new FileBrokerUIOptions();

        public Task OfferFileAsync(Uri sourceFile) => throw new NotImplementedException("TODO");

        public Task OfferFileAsync<TAnchorView>(Uri sourceFile) => throw new NotImplementedException("TODO");

        public IObservable<BrokeredFileStatePayload> PickSingleFileAsync(
            FileTypeFilter fileTypeFilter,
            Func<string, Task<Stream>> createDestinationFile,
            Func<string, bool>? validateFilename = null
        )
        {
            var pickFileIntent = new Intent(Android.App.Application.Context, typeof(FilePickingActivity));
            // Starting an activity from the application context rather than from an Activity
            // requires the NewTask flag on Android.
            pickFileIntent.SetFlags(ActivityFlags.NewTask);
            // The intent type is left fully open; the allowed types are narrowed by the
            // ExtraMimeTypes list on the next line.
            pickFileIntent.SetType("*/*");
            pickFileIntent.PutExtra(Intent.ExtraMimeTypes, BuildMimeTypesFrom(fileTypeFilter, Build.VERSION.SdkInt));

            var viewModel = new BrokeredFileViewModel();
            IPickedFileViewModel pickedFileViewModel = viewModel;
            // Both callbacks are attached through IPickedFileViewModel before the activity is
            // started.
            pickedFileViewModel.ValidateFilename = validateFilename;
            pickedFileViewModel.CreateDestinationFileAsync = createDestinationFile;

            // The view model travels to the activity through a static property rather than through
            // the intent, so it must be assigned before StartActivity.
            FilePickingActivity.CurrentViewModel = viewModel;
            Android.App.Application.Context.StartActivity(pickFileIntent);

            // StartActivity does not wait for the picker, so the caller gets the notification
            // stream immediately and learns about the result from it.
            return pickedFileViewModel.Notifications;
        }

        public IObservable<BrokeredFileStatePayload> PickSingleFileAsync<TAnchorView>(
            TAnchorView anchorView,
            FileTypeFilter fileTypeFilter,
            Func<string, Task<Stream>> createDestinationFile,
            Func<string, bool>? validateFilename = null
        )
        {
            // Not sure how to anchor pickers to a view - it seems the native pickers take it over as the context
            Default.Warn("Anchoring the file picker to a view is not currently supported in XPlat.Core.Droid. anchorView will be ignored");
            // anchorView is dropped; the call behaves exactly like the unanchored overload.
            return PickSingleFileAsync(fileTypeFilter, createDestinationFile, validateFilename);
        }

        #pragma warning disable CS0168 // Variable is declared but never used

        public IObservable<IReadOnlyList<BrokeredFileStatePayload>> PickMultipleFilesAsync(
            FileTypeFilter fileTypeFilter,
            Func<string, Task<Stream>> createDestinationFile,
            Func<string, bool>? validateFilename = null
        )
        {
            // Droid picking implementation does not currently do multi-file picking
            Default.Warn("Multiple file picking is not currently supported in XPlat.Core.Droid.");
            // Each single-file payload is wrapped in a one-element array, so subscribers only ever
            // see lists of length one.
            return PickSingleFileAsync(fileTypeFilter, createDestinationFile, validateFilename).Select(file => new[] { file });
        }

        public IObservable<IReadOnlyList<BrokeredFileStatePayload>> PickMultipleFilesAsync<TAnchorView>(
            TAnchorView anchorView,
            FileTypeFilter fileTypeFilter,
            Func<string, Task<Stream>> createDestinationFile,
            Func<string, bool>? validateFilename = null
        )
        {
            Default.Warn("Anchoring the file picker to a view is not currently supported in XPlat.Core.Droid. anchorView will be ignored");
            Default.Warn("Multiple file picking is not currently supported in XPlat.Core.Droid.");
            return PickSingleFileAsync(fileTypeFilter, createDestinationFile, validateFilename).Select(file => new[] { file });
        }
        #pragma warning restore CS0168 // Variable is declared but never used

        public async Task ReceiveFilesAsync<TFilePayload>(
            TFilePayload payload, 
            IImportedFileValidator importedFileValidator, 
            IImportedFileInstaller importedFileInstaller
        )
        {
            // Only an Intent payload is accepted; any other type, or null, ends the call with an
            // exception before any activity is started.
            if (payload as Intent is not Intent intent) throw new ArgumentNullException("TFilePayload must be an Android Intent");

            var viewModel = new ImportedFilesViewModel();
            ImportedFilesActivity.CurrentViewModel = viewModel;
            // A new TaskCompletionSource is created on every call, and it is assigned before the
            // activity starts so the activation await below uses this call's instance.
            ImportedFilesActivity.CurrentActivation = new TaskCompletionSource<Unit>();

            var showIntent = new Intent(Android.App.Application.Context, typeof(ImportedFilesActivity));
            showIntent.SetFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(showIntent);

            // URIs are pulled from the incoming intent while the activity is starting up.
            var uris = intent.ExtractUris();

            this.Log().Debug($"Uri count is {uris.Count()}");
            // No file is processed until the activity's activation task completes.
            await ImportedFilesActivity.CurrentActivation.Task;

            // Entries are keyed by filename. If two URIs share a name, TryAdd keeps the first URI
            // and its length, and that name is processed only once.
            var uriScanInfo = new Dictionary<string, (Android.Net.Uri Uri, long Length)>();
            // Preassign the ImportedFilesViewModels so that we can manipulate them in order
            foreach (var uri in uris)
            {
                var info = uri.ExtractFileProperties(Android.App.Application.Context);
                var filename = info.Filename;
                var length = info.Length;
                this.Log().Debug($"Filename: {filename} Size: {length}");

                IImportedFileViewModel fileViewModel = new BrokeredFileViewModel();
                // The filename is set first because the second loop finds each view model by
                // matching CurrentState.Filename.
                await fileViewModel.UpdateAsync(BrokeredFileStateTrigger.SetFilename, filename);
                viewModel.ImportedFiles.AddOrUpdate(fileViewModel);
                uriScanInfo.TryAdd(filename, (uri, length));
                this.Log().Debug($"Added {filename} to all files vm");
            }

            // Files are processed in the order of the string comparer's sort of their names; for
            // example, "b.mp3" and "a.jpg" are handled as a.jpg first.
            foreach (var entry in uriScanInfo.OrderBy(x => x.Key))
            {
                var filename = entry.Key;
                var uri = entry.Value.Uri;
                var length = entry.Value.Length;
                var fileViewModel = viewModel.ImportedFiles.Items.FirstOrDefault(vm => vm.CurrentState.Filename == filename);

                if (fileViewModel is not null)
                {
                    this.Log().Debug($"Found fileViewModel");
                }

                var destinationFileName = await importedFileValidator.ValidateAsync(filename);
                // Cancellation is checked after each validation, and break leaves the remaining
                // files without any further state update.
                if (viewModel.CancellationToken.IsCancellationRequested) break;

                // The validator result carries either a destination Uri in This or a rejection
                // message in That.
                if (destinationFileName.This is Uri validatorDestination)
                {
                    // Indirect access is okay to have the validator clean up the final destination file name as needed.
                    var finalDest = destinationFileName.This.LocalPath;
                    // The parent directory is created first, because File.Delete throws when the
                    // directory is missing but does nothing when only the file is absent.
                    Directory.CreateDirectory(Path.GetDirectoryName(finalDest));
                    // Replace the output file first - MediaScanner will probably locked it and process it via search
                    // indexing if we delay the deletion of the original.
                    File.Delete(finalDest);
                    using (var inputFile = Android.App.Application.Context.ContentResolver.OpenInputStream(uri))
                    using (var outputFile = File.Create(finalDest))
                    {
                        // Awaiting the observable waits until the copy sequence ends. Sample
                        // limits view model updates to at most one per 250 ms, about four per
                        // second, however often the copy reports progress.
                        await inputFile.CopyToWithProgress(outputFile, length, viewModel.CancellationToken)
                            .ObserveOn(System.Reactive.Concurrency.Scheduler.Default)
                            .Sample(TimeSpan.FromMilliseconds(250)) // Cap updates to this interval for Android
                            .SelectMany(copyProgress => fileViewModel.UpdateAsync(BrokeredFileStateTrigger.ReportCopyProgress, filename, copyProgress: copyProgress));

                        // After a cancelled copy the partly written file is removed and no further
                        // files are processed.
                        if (viewModel.CancellationToken.IsCancellationRequested)
                        {
                            File.Delete(finalDest);
                            break;
                        }
                    }

                    try
                    {
                        // The installer gets the local path of the copied file. A non-null That is
                        // the failure message, and null means the install succeeded.
                        var installResult = await importedFileInstaller.InstallAsync(new FileDataDroid { Path = finalDest });
                        if (installResult.That is { } failMessage)
                        {
                            await fileViewModel.UpdateAsync(BrokeredFileStateTrigger.Fail, filename, failureReason: failMessage);
                        }
                        else
                        {
                            await fileViewModel.UpdateAsync(BrokeredFileStateTrigger.CompleteSuccessfully, filename);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Installer exceptions are logged and turned into a failed state with the
                        // configured UI message instead of being rethrown, so the loop moves on to
                        // the next file.
                        this.Log().Error(ex, "Error encountered during installation");
                        await fileViewModel.UpdateAsync(BrokeredFileStateTrigger.Fail, filename, failureReason: FileBroker.Current.UIOptions.InstallationFailedMessage);
                        viewModel.ImportedFiles.AddOrUpdate(fileViewModel);
                    }

                    // Add the update to the overall item in case the installer is swapping out the underlying status vm
                    viewModel.ImportedFiles.AddOrUpdate(fileViewModel);
                }
                else
                {
                    // On rejection nothing is written to disk, and the validator's message becomes
                    // the failure reason.
                    var rejectionMessage = destinationFileName.That;
                    await fileViewModel.UpdateAsync(BrokeredFileStateTrigger.Fail, filename, failureReason: rejectionMessage);
                    viewModel.ImportedFiles.AddOrUpdate(fileViewModel);
                }
            }
        }

        internal static string[] BuildMimeTypesFrom(
            FileTypeFilter fileTypeFilter,
            BuildVersionCodes buildVersion)
        {
            // API levels below 19 get coarser wildcard types, and a combined filter on those
            // levels falls back to accepting everything.
            var hasBuggyIntentFilterChecking = (int) buildVersion < 19;
            var desiredMimes = new HashSet<string>();

            if (fileTypeFilter.HasFlag(FileTypeFilter.Jpeg))
            {
                if (hasBuggyIntentFilterChecking)
                {
                    if (fileTypeFilter.HasFlag(FileTypeFilter.Png))
                    {
                        desiredMimes.Add("image/*");
                    }
                    else
                    {
                        desiredMimes.Add("image/jpeg");
                    }
                }
                else
                {
                    desiredMimes.Add("image/jpeg");
                }
            }

            if (fileTypeFilter.HasFlag(FileTypeFilter.Png))
            {
                if (hasBuggyIntentFilterChecking)
                {
                    if (fileTypeFilter.HasFlag(FileTypeFilter.Jpeg))
                    {
                        desiredMimes.Add("image/*");
                    }
                    else
                    {
                        desiredMimes.Add("image/png");
                    }
                }
                else
                {
                    desiredMimes.Add("image/png");
                }
            }

            if (fileTypeFilter.HasFlag(FileTypeFilter.Mp3))
            {
                if (hasBuggyIntentFilterChecking)
                {
                    desiredMimes.Add("audio/*");
                }
                else
                {
                    // Newer levels list both MP3 spellings, so the picker matches files reported
                    // under either type.
                    desiredMimes.Add("audio/mp3");
                    desiredMimes.Add("audio/mpeg");
                }
            }

            if (fileTypeFilter.HasFlag(FileTypeFilter.Mpeg4))
            {
                if (hasBuggyIntentFilterChecking)
                {
                    desiredMimes.Add("video/*");
                }
                else
                {
                    desiredMimes.Add("video/m4v");
                    desiredMimes.Add("video/mp4");
                }
            }

            // Bail out as early as possible since we know these are buggy
            if (hasBuggyIntentFilterChecking && desiredMimes.Count > 1) return new[] { "*/*" };

            // When no flag matches, the result is an empty array on any API level.
            return desiredMimes.ToArray();
        }
    }
}
