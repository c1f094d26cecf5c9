/*
 * Tracks a set of imported files and derives live summaries from their states. Each summary
 * property recomputes from one shared DynamicData pipeline that re-emits whenever a file is added,
 * removed or changes state. The Cancel command cancels the shared token and then sends a Cancel
 * trigger to every file.
 */
using DynamicData;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;

namespace Bradano.Meps.XPlat.Core.FileBrokerage.Internal
{
    internal class ImportedFilesViewModel : ReactiveObject, IImportedFilesViewModel
    {
        // Properties

        public SourceCache<IImportedFileViewModel, string> ImportedFiles { get; }

        [ObservableAsProperty]
        public double OverallProgress { get; }

        [ObservableAsProperty]
        public int NumFailed { get; }

        [ObservableAsProperty]
        public int NumCompletedSuccessfully { get; }

        [ObservableAsProperty]
        public bool Completed { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> Cancel { get; }

        public CancellationToken CancellationToken { get; }

        // Constructors

        public ImportedFilesViewModel()
        {
            // Files are keyed by their filename, so adding a second view model with the same
            // filename replaces the first.
            this.ImportedFiles = new SourceCache<IImportedFileViewModel, string>(vm => vm.CurrentState.Filename);

            var thirdPartyCompatibleConnectedImportedFiles = this.ImportedFiles.Connect();

            // AutoRefreshOnObservable re-emits the collection when any item's CurrentState
            // changes, so the summaries follow state changes as well as additions and removals.
            var thirdPartyCompatibleCollectionOfImportedFiles =
                thirdPartyCompatibleConnectedImportedFiles
                    .AutoRefreshOnObservable(vm => vm.WhenAnyValue(x => x.CurrentState))
                    .ToCollection();

            // Cancelled, Invalidated, Failed and CompletedSuccessfully all count as finished; an
            // empty cache reports true, because All over no items is true.
            thirdPartyCompatibleCollectionOfImportedFiles
                .Select(items => items.All(vm => vm.CurrentState.BrokeredFileState is not BrokeredFileState.CopyingFile and not BrokeredFileState.Pending))
                .ToPropertyEx(this, vm => vm.Completed);

            // Invalidated files are counted as failures together with Failed ones.
            thirdPartyCompatibleCollectionOfImportedFiles
                .Select(items => items.Count(vm => vm.CurrentState.BrokeredFileState == BrokeredFileState.Failed || vm.CurrentState.BrokeredFileState == BrokeredFileState.Invalidated))
                .ToPropertyEx(this, vm => vm.NumFailed);

            thirdPartyCompatibleCollectionOfImportedFiles
                .Select(items => items.Count(vm => vm.CurrentState.BrokeredFileState == BrokeredFileState.CompletedSuccessfully))
                .ToPropertyEx(this, vm => vm.NumCompletedSuccessfully);

            // Pending counts 0, copying counts its progress, and any other state counts 1. For
            // example Pending, Copying at 0.5 and Failed sum to 1.5, and 1.5 / 3 gives 0.5; with
            // no items 0/0 yields NaN.
            thirdPartyCompatibleCollectionOfImportedFiles
                .Select(items => items.Sum(vm => vm.CurrentState.BrokeredFileState switch
                {
                    BrokeredFileState.Pending => 0d,
                    BrokeredFileState.CopyingFile => vm.CurrentState.CopyProgress,
                    _ => 1d
                }))
                .Select(sum => sum / this.ImportedFiles.Count)
                .ToPropertyEx(this, vm => vm.OverallProgress);

            // Its token is exposed as CancellationToken and is cancelled only through the Cancel
            // command.
            var cts = new CancellationTokenSource();

            this.Cancel = ReactiveCommand.CreateFromObservable(
                (System.Reactive.Unit _) =>
                {
                    cts.Cancel();

                    // Merges each file's Cancel update and waits for all of them to complete, then
                    // emits a single Unit; LastOrDefaultAsync still completes when there are no
                    // files.
                    return this.ImportedFiles.Items.Select(vm => vm.UpdateAsync(BrokeredFileStateTrigger.Cancel, vm.CurrentState.Filename)).Merge().LastOrDefaultAsync().Select(last => System.Reactive.Unit.Default);
                });

            // Subscribing here keeps command errors as log entries instead of letting them reach
            // ReactiveUI's default exception handler.
            this.Cancel.ThrownExceptions.Subscribe(ex => this.Log().Error(ex, "Exception from Cancel command"));

            this.CancellationToken = cts.Token;
        }
    }
}
