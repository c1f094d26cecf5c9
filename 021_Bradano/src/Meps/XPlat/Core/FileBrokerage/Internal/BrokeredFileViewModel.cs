/*
 * Tracks one brokered file through a small state machine. Under a lock, UpdateAsync turns a
 * trigger into a new payload, stores it in CurrentState for bindings and pushes it to
 * Notifications. One instance serves both the picked-file and imported-file interfaces, and it
 * holds the file-creation and filename-validation callbacks set by its callers.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Bradano.Meps.XPlat.Core.FileBrokerage.Internal
{
    /// <summary>
    /// One picked or imported file. Triggers move it on until it is cancelled, invalidated, completed
    /// or failed; later triggers leave it there. Notifications repeat the latest state to new
    /// subscribers and complete at the final one.
    /// </summary>
    internal sealed class BrokeredFileViewModel : ReactiveObject, IPickedFileViewModel, IImportedFileViewModel
    {
        /// <summary>
        /// Replays only the latest state. A late subscriber therefore still gets the current state,
        /// or after completion gets the final state followed by completion.
        /// </summary>
        private readonly ReplaySubject<BrokeredFileStatePayload> _notifications = new ReplaySubject<BrokeredFileStatePayload>(1);
        /// <summary>
        /// Makes UpdateAsync run one call at a time, so reading, replacing and publishing the state
        /// happen as one step across threads.
        /// </summary>
        private readonly object _gate = new object();

        public BrokeredFileViewModel()
        {
            // Starts as Pending with no filename. A later trigger without a filename keeps
            // whatever filename is current.
            CurrentState = new BrokeredFileStatePayload(BrokeredFileState.Pending, null);
        }

        [Reactive]
        public BrokeredFileStatePayload CurrentState { get; private set; }

        public Func<string, Task<Stream>> CreateDestinationFileAsync { get; set; }

        public Func<string, bool> ValidateFilename { get; set; }

        public IObservable<BrokeredFileStatePayload> Notifications => _notifications.AsObservable();

        IObservable<BrokeredFileStatePayload> IPickedFileViewModel.UpdateAsync(BrokeredFileStateTrigger trigger, string filename, double copyProgress) =>
            UpdateAsync(trigger, filename, copyProgress);

        public IObservable<BrokeredFileStatePayload> UpdateAsync(BrokeredFileStateTrigger trigger, string filename, double copyProgress = 0, string failureReason = null)
        {
            lock (_gate)
            {
                var current = CurrentState;
                // A final state is never left. A trigger that arrives after one changes nothing
                // and returns that final state.
                if (current.BrokeredFileState is BrokeredFileState.Pending or BrokeredFileState.CopyingFile)
                {
                    filename ??= current.Filename;
                    // Any trigger not listed here fails the file, keeps its last copy progress and
                    // records failureReason. For example, CopyingFile at 0.4 becomes Failed at
                    // 0.4, while CompleteSuccessfully always sets the progress to 1.
                    CurrentState = trigger switch
                    {
                        BrokeredFileStateTrigger.SetFilename => new BrokeredFileStatePayload(BrokeredFileState.Pending, filename),
                        BrokeredFileStateTrigger.ReportCopyProgress => new BrokeredFileStatePayload(BrokeredFileState.CopyingFile, filename, copyProgress),
                        BrokeredFileStateTrigger.CompleteSuccessfully => new BrokeredFileStatePayload(BrokeredFileState.CompletedSuccessfully, filename, 1),
                        BrokeredFileStateTrigger.Invalidate => new BrokeredFileStatePayload(BrokeredFileState.Invalidated, filename),
                        BrokeredFileStateTrigger.Cancel => new BrokeredFileStatePayload(BrokeredFileState.Cancelled, filename),
                        _ => new BrokeredFileStatePayload(BrokeredFileState.Failed, filename, current.CopyProgress, failureReason)
                    };
                    _notifications.OnNext(CurrentState);
                    if (CurrentState.BrokeredFileState is not (BrokeredFileState.Pending or BrokeredFileState.CopyingFile))
                    {
                        _notifications.OnCompleted();
                    }
                }

                // Returns the state after this call as a single-value observable; the value is
                // taken while the lock is held.
                return Observable.Return(CurrentState);
            }
        }
    }
}
