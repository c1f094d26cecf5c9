/*
 * Lets the user pick one file through the Android system picker and copies its content to a
 * destination supplied by the view model, shown in a dialog-themed activity. On creation it checks
 * read-storage permission, requesting it at runtime when needed, then launches the picker and
 * builds the view. OnActivityResult handles the picker's answer: it validates the filename,
 * streams the content while sending sampled progress to the view model, and moves the view model's
 * state through UpdateAsync triggers. WireUpView takes ViewModel from the static CurrentViewModel
 * and binds the heading, message, progress bar and dismiss button to its CurrentState. The
 * activity finishes when the outcome is final or when the user taps the dismiss button.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Android;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Graphics;
using ReactiveUI.AndroidX;
using ReactiveUI;
using Splat;
using Bradano.Meps.XPlat.Core.FileBrokerage.Internal;
using Bradano.Meps.XPlat.Core.IO;

namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    [Activity(LaunchMode = LaunchMode.SingleTask,
        MainLauncher = false,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize,
        Theme = "@style/XPlatDialog")]
    internal class FilePickingActivity : ReactiveAppCompatActivity<IPickedFileViewModel>
    {
        /// <summary>
        /// Matched against requestCode in OnRequestPermissionsResult and OnActivityResult so that
        /// each callback only handles its own request.
        /// </summary>
        private const int StoragePermissionsRequestCode = 42;
        private const int PickFileRequestCode = 44;

        // Handling AppCenter crashes due to this being seen as a memory leak
        internal static IPickedFileViewModel? CurrentViewModel { get; set; }

        // Controls set programmatically
        private TextView Heading { get; set; } = null!;
        private TextView Message { get; set; } = null!;
        private ProgressBar Progress { get; set; } = null!;
        /// <summary>
        /// Besides closing the dialog, a tap on this button completes the wait at the end of
        /// OnActivityResult.
        /// </summary>
        private TextView DismissButton { get; set; } = null!;

        /// <summary>
        /// Only the first grant result is checked because only one permission is requested. A
        /// denial or an empty array, as when the request is interrupted, finishes the activity
        /// without any view model update.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode,  string[] permissions,  Permission[] grantResults)
        {
            if (requestCode == StoragePermissionsRequestCode)
            {
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    // The picker is launched before the view is built. A launch failure is
                    // reported through CurrentViewModel because ViewModel is assigned only in
                    // WireUpView.
                    this.StartActivity();
                    this.WireUpView();
                }
                else
                {
                    this.Finish();
                }
            }
        }

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Hacky workaround for checking if we have permission when calling this activity directly whilst maintaining the code
            // anyway to request the permission & restart if we don't have it
            if (Application.Context.PackageManager!.CheckPermission(
                    Manifest.Permission.ReadExternalStorage,
                    Application.Context.PackageName!) == Permission.Granted)
            {
                this.StartActivity();
                this.WireUpView();
            }
            else if ((int)Android.OS.Build.VERSION.SdkInt >= (int)BuildVersionCodes.M)
            {
                ActivityCompat.RequestPermissions(
                    this,
                    new[] { Manifest.Permission.ReadExternalStorage },
                    StoragePermissionsRequestCode
                );                
            }
            else
            {
                // Below API 23, the permission cannot be requested at runtime, so OnCreate throws.
                throw new InvalidOperationException("Android permission READ_EXTERNAL_STORAGE is missing and API level lower than 23, so it can't be requested");
            }
        }

        /// <summary>
        /// Being async void, this method must not let exceptions escape. The inner catch reports
        /// them to the view model, and the outer finally keeps the activity open until finished
        /// completes.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent? data)
        {
            if (requestCode != PickFileRequestCode)
            {
                return;
            }

            // finished completes either on an outcome that needs no acknowledgement or on the
            // first dismiss click (Take(1)). The click subscription is made before any await so
            // that an early tap is not missed.
            var finished = new TaskCompletionSource<Unit>();
            var finishedEvent = Observable.FromEventPattern(
                    handler => this.DismissButton.Click += handler,
                    handler => this.DismissButton.Click -= handler)
                .Take(1)
                .Subscribe(_ => finished.TrySetResult(Unit.Default));

            try
            {
                try
                {
                    if (resultCode != Result.Canceled)
                    {
                        // Only the first extracted URI is used. With no URI, the result is treated
                        // as a cancel.
                        var fileUri = data!.ExtractUris().FirstOrDefault();
                        if (fileUri != null)
                        {
                            // byteSize is later passed to the copy as the total used to compute
                            // progress.
                            var (filename, byteSize) = fileUri.ExtractFileProperties(Application.Context);
                            this.Log().Debug($"Filename is {filename}. Size is {byteSize}");
                            // Only an explicit false from ValidateFilename rejects the file. A
                            // null delegate gives null, and null != false, so the copy proceeds.
                            if (ViewModel.ValidateFilename?.Invoke(filename) != false)
                            {
                                using (var readStream = this.ContentResolver!.OpenInputStream(fileUri))
                                {
                                    // With ConfigureAwait(false), the code after this point may
                                    // resume off the UI thread.
                                    var writeStream = await this.ViewModel.CreateDestinationFileAsync(filename).ConfigureAwait(false);
                                    try
                                    {
                                        // Progress is observed on the default scheduler and
                                        // sampled every 250 ms, so at most about four
                                        // ReportCopyProgress updates reach the view model each
                                        // second. Awaiting the sequence waits until the copy and
                                        // those updates complete.
                                        await readStream!.CopyToWithProgress(writeStream, byteSize)
                                            .ObserveOn(Scheduler.Default)
                                            .Sample(TimeSpan.FromMilliseconds(250))
                                            .SelectMany(copyProgress =>
                                                this.ViewModel.UpdateAsync(BrokeredFileStateTrigger.ReportCopyProgress, filename, copyProgress))
                                            .GetAwaiter();
                                    }
                                    finally
                                    {
                                        // The destination stream is disposed even when the copy
                                        // throws. The source stream is closed by the enclosing
                                        // using.
                                        writeStream?.Dispose();
                                    }
                                }

                                // Success is reported only after both streams are closed.
                                await this.ViewModel.UpdateAsync(BrokeredFileStateTrigger.CompleteSuccessfully, filename, 0.0);
                                finished.TrySetResult(Unit.Default);
                            }
                            else
                            {
                                // finished is not completed here, so the activity stays open with
                                // the invalidated message and the visible dismiss button until the
                                // user taps it.
                                await this.ViewModel.UpdateAsync(BrokeredFileStateTrigger.Invalidate, filename, 0.0);
                            }
                        }
                        else
                        {
                            // Ignore a null Uri from the file picker.
                            await this.ViewModel.UpdateAsync(BrokeredFileStateTrigger.Cancel, null, 0.0);
                            finished.TrySetResult(Unit.Default);
                        }
                    }
                    else
                    {
                        // Ignore a Result.Canceled result from the user cancelling the file picker
                        await this.ViewModel.UpdateAsync(BrokeredFileStateTrigger.Cancel, null, 0.0);
                        finished.TrySetResult(Unit.Default);
                    }
                }
                catch (Exception exception)
                {
                    // Any failure in validation, opening or copying is reported as Fail. As with
                    // Invalidate, the activity then waits for the dismiss tap, because the button
                    // is shown in the Failed state.
                    this.Log().Error(exception,  "Exception from FilePickingActivity");
                    await this.ViewModel.UpdateAsync(BrokeredFileStateTrigger.Fail, null, 0.0);
                }
            }
            finally
            {
                // This await holds the activity open until finished completes. Only after that are
                // the click subscription released and the activity closed.
                await finished.Task.ConfigureAwait(false);
                finishedEvent.Dispose();
                this.Finish();
            }
        }

        private void StartActivity()
        {
            var currentIntent = this.Intent;

            var fileIntent =
                new Intent(Intent.ActionGetContent);
            var extraMimeTypes = currentIntent.GetStringArrayExtra(Intent.ExtraMimeTypes);
            if (extraMimeTypes != null)
            {
                // This is our single custom Intent we added when presenting FilePickingActivity, so
                // it should try and filter the choices to just the file extension(s) we accept
                fileIntent.SetType("*/*");
                fileIntent.PutExtra(Intent.ExtraMimeTypes, extraMimeTypes);
            }
            else
            {
                // This is a direct launch of the FilePickingActivity, so lift any Type that
                // was specified to act as the way we limit the kind of files
                var type = currentIntent.Type;
                fileIntent.SetType(type);
            }

            // CategoryOpenable asks for content that can be opened as a stream, which
            // OpenInputStream in OnActivityResult relies on.
            fileIntent.AddCategory(Intent.CategoryOpenable);

            try
            {
                // A failure to launch the picker is logged, reported to the view model as a
                // failure, and the activity is closed.
                this.StartActivityForResult(fileIntent, PickFileRequestCode);
            }
            catch (Exception ex)
            {
                this.Log().Error(ex, "StartActivity");
                this.ReportLaunchFailure();
            }
        }

        /// <summary>
        /// Runs when the picker cannot be launched. A missing CurrentViewModel just skips the
        /// report, and the activity is finished in every case.
        /// </summary>
        private async void ReportLaunchFailure()
        {
            try
            {
                var viewModel = CurrentViewModel;
                if (viewModel != null)
                {
                    await viewModel.UpdateAsync(BrokeredFileStateTrigger.Fail, null, 0.0);
                }
            }
            catch (Exception exception)
            {
                this.Log().Error(exception, "ReportLaunchFailure");
            }
            finally
            {
                this.Finish();
            }
        }

        private void WireUpView()
        {
            this.SetContentView(Resource.Layout.file_picker_activity);

            this.Heading = FindViewById<TextView>(Resource.Id.heading)!;
            this.Message = FindViewById<TextView>(Resource.Id.message)!;

            // The configured colour's channels are passed in R, G, B, A order to the Android Color
            // constructor, so that the same colour is produced.
            var highlightColour = FileBroker.Current.UIOptions.HighlightColor;
            var androidHighlightColor = new global::Android.Graphics.Color(highlightColour.R, highlightColour.G, highlightColour.B, highlightColour.A);
            this.Progress = FindViewById<ProgressBar>(Resource.Id.progressBar)!;
            // SrcIn tints both the determinate and the indeterminate drawable, so the bar keeps
            // the highlight colour whichever mode the bindings select.
            this.Progress.ProgressDrawable!.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(androidHighlightColor, BlendModeCompat.SrcIn));
            this.Progress.IndeterminateDrawable!.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(androidHighlightColor, BlendModeCompat.SrcIn));

            this.DismissButton = FindViewById<TextView>(Resource.Id.dismissButton)!;
            this.DismissButton.Text = FileBroker.Current.UIOptions.OkText;
            this.DismissButton.SetTextColor(androidHighlightColor);
            // Hidden at first; the binding below makes it visible only in states that need
            // acknowledging.
            this.DismissButton.Visibility = ViewStates.Gone;

            this.ViewModel = CurrentViewModel;

            // The button is visible for Invalidated and Failed, the two outcomes after which
            // OnActivityResult waits for a tap.
            this.OneWayBind(ViewModel,
                viewModel => viewModel.CurrentState,
                view => view.DismissButton.Visibility,
                state => state?.BrokeredFileState switch
                {
                    BrokeredFileState.Invalidated or BrokeredFileState.Failed => ViewStates.Visible,
                    _ => ViewStates.Gone
                });

            this.OneWayBind(ViewModel,
                viewModel => viewModel.CurrentState,
                view => view.Heading.Text,
                state =>
                {
                    var uiOptions = FileBroker.Current.UIOptions;
                    return state?.BrokeredFileState switch
                    {
                        BrokeredFileState.Invalidated => uiOptions.PickedFilenameInvalidatedTitle,
                        BrokeredFileState.Failed => uiOptions.InstallationFailedTitle,
                        _ => uiOptions.FilePickerTitle
                    };
                });

            // The filename is shown while pending, copying or completed. A null state or filename
            // gives an empty message.
            this.OneWayBind(ViewModel,
                viewModel => viewModel.CurrentState,
                view => view.Message.Text,
                state =>
                {
                    var uiOptions = FileBroker.Current.UIOptions;
                    return state?.BrokeredFileState switch
                    {
                        BrokeredFileState.Invalidated => uiOptions.PickedFilenameInvalidatedMessage,
                        BrokeredFileState.Failed => uiOptions.InstallationFailedMessage,
                        BrokeredFileState.Pending or 
                            BrokeredFileState.CopyingFile or 
                            BrokeredFileState.CompletedSuccessfully => state?.Filename ?? string.Empty,
                        _ => string.Empty
                    };
                });

            // The bar is determinate only while copying; in every other state, including a null
            // one, it spins.
            this.OneWayBind(ViewModel,
                viewModel => viewModel.CurrentState,
                view => view.Progress.Indeterminate,
                state => state?.BrokeredFileState switch
                {
                    BrokeredFileState.CopyingFile => false,
                    _ => true
                });
            // The bar is hidden in the error states, where the dismiss button takes its place.
            this.OneWayBind(ViewModel,
                viewModel => viewModel.CurrentState,
                view => view.Progress.Visibility,
                state => state?.BrokeredFileState switch
                {
                    BrokeredFileState.Invalidated or BrokeredFileState.Failed => ViewStates.Gone,
                    _ => ViewStates.Visible
                });
            // The cast truncates: a CopyProgress of 0.456 gives 45.6 and then 45. A null state
            // gives 0.
            this.OneWayBind(ViewModel,
                viewModel => viewModel.CurrentState,
                view => view.Progress.Progress,
                state =>
                {
                    // Convert the progress to an int percentage
                    var percentage = (int)((state?.CopyProgress ?? 0.0) * 100);
                    return percentage;
                }
            );
        }
    }
}
