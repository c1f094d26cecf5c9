using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using DynamicData;
using ReactiveUI;
using ReactiveUI.AndroidX;
using Bradano.Meps.XPlat.Core.FileBrokerage.Internal;

namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    /// <summary>
    /// Shows the files being received: their names and states, the overall progress, and a button
    /// that cancels the import and, once it is complete, closes the screen.
    /// </summary>
    [Activity(LaunchMode = LaunchMode.SingleTask, Theme = "@style/XPlatDialog")]
    internal class ImportedFilesActivity : ReactiveAppCompatActivity<IImportedFilesViewModel>
    {
        // Set by the broker before the activity is started; CurrentActivation completes once this
        // screen shows the view model.
        internal static IImportedFilesViewModel? CurrentViewModel { get; set; }

        internal static TaskCompletionSource<Unit> CurrentActivation { get; set; } = new TaskCompletionSource<Unit>();

        private TextView Heading { get; set; } = null!;
        private TextView Message { get; set; } = null!;
        private ProgressBar Progress { get; set; } = null!;
        private TextView DismissButton { get; set; } = null!;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.imported_files_activity);
            this.Heading = FindViewById<TextView>(Resource.Id.heading)!;
            this.Message = FindViewById<TextView>(Resource.Id.message)!;
            this.Progress = FindViewById<ProgressBar>(Resource.Id.progressBar)!;
            this.DismissButton = FindViewById<TextView>(Resource.Id.dismissButton)!;
            var uiOptions = FileBroker.Current.UIOptions;
            this.ViewModel = CurrentViewModel;

            this.OneWayBind(ViewModel, vm => vm.Completed, v => v.Heading.Text, done => done ? uiOptions.ImportedFilesCompletedTitle : uiOptions.ImportedFilesInitialTitle);
            this.OneWayBind(ViewModel, vm => vm.Completed, v => v.DismissButton.Text, done => done ? uiOptions.DoneText : uiOptions.CancelText);
            this.OneWayBind(ViewModel, vm => vm.OverallProgress, v => v.Progress.Progress, overall => (int)(overall * 100));
            // One line per file: its name and its state, or why it failed.
            ViewModel!.ImportedFiles.Connect()
                .AutoRefreshOnObservable(file => file.WhenAnyValue(f => f.CurrentState))
                .ToCollection()
                .Subscribe(files => this.Message.Text = string.Join(System.Environment.NewLine,
                    files.Select(f => $"{f.CurrentState.Filename}: {f.CurrentState.FailureReason ?? f.CurrentState.BrokeredFileState.ToString()}")));
            this.DismissButton.Click += (sender, args) =>
            {
                if (ViewModel.Completed)
                    this.Finish();
                else
                    ViewModel.Cancel.Execute().Subscribe();
            };

            CurrentActivation.TrySetResult(Unit.Default);
        }
    }
}
