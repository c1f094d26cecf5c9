/*
 * Runs a bulk import of the user's chosen media files and reports its progress. On load it starts
 * one sideload run over all files and wraps each file in an item view model that reports that
 * file's final state. Those states are tallied on the chosen scheduler, and each arrival
 * recomputes Progress and the summary text. Once every child has reported, the title, the button
 * text and the result messages switch to their finished form. The single finalize command cancels
 * a run that is still going, or just closes a finished one, then disposes and signals
 * SideloadingCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using ReactiveUI;
using Validation;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Sideloading
{
    /// <summary>
    /// Defines an object as a view model for the bulk sideloading for a group of
    /// user-selected media files.
    /// </summary>
    public class SideloadMediaViewModel
        : CollectionViewModelBase<SideloadMediaItemViewModel>
    {
        /// <summary>
        /// Progress value that marks the run as finished; CancelOrComplete compares against it to
        /// decide whether the sideloader still needs cancelling.
        /// </summary>
        private const double Completed = 1;

        /// <summary>
        /// Handed to the sideloader so the finalize command can stop a run in progress; it is
        /// registered with Disposables, so Dispose also disposes it.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly List<IFile> _mediaItems;
        private readonly IMepsUnit _mepsUnit;
        private readonly IMediaSideloader _mediaSideloader;
        private readonly IScheduler _overrideScheduler;
        private readonly ISubject<Unit> _sideloadCompleteSubject;

        /// <summary>
        /// Each child adds one to either the successful or the failed counter and one to this
        /// counter, so the completed count always equals the other two added together.
        /// </summary>
        private int _completedCount;
        private int _failedCount;
        private string _finalizeAction;
        private Command _finalizeCommand;
        private double _progress;
        private string _progressSummary;
        private string _successMessage;
        private string _failureMessage;
        private IObservable<Unit> _sideloadingCompleted;
        private int _successfulCount;
        private string title;

        /// <summary>
        /// Default constructor for the bulk sideload view.
        /// </summary>
        public SideloadMediaViewModel(
            List<IFile> mediaItems,
            IMediaSideloader mediaSideloader = null,
            IMepsUnit mepsUnit = null,
            IScheduler overrideScheduler = null)
        {
            // Throws on a null list, an empty list or a null entry, so there is always at least
            // one file to import and count.
            Requires.NotNullEmptyOrNullElements(mediaItems, nameof(mediaItems));

            _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            _mediaSideloader = mediaSideloader ?? ServiceLocator.Current.GetInstance<IMediaSideloader>();

            // With no override this field stays null, so Scheduler falls back to the main-thread
            // scheduler, and each child receives null and falls back the same way.
            if (overrideScheduler != null)
            {
                _overrideScheduler = overrideScheduler;
            }

            _mediaItems = mediaItems;
            _cancellationTokenSource = new CancellationTokenSource().DisposeWith(Disposables);

            Title = AppResources.message_file_importing_title;
            // At the start every file counts as remaining; for example, 3 files turn "{number}"
            // into "3".
            ProgressSummary = AppResources.message_file_importing_multiple.Replace("{number}", _mediaItems.Count.ToString());
            FinalizeAction = AppResources.action_cancel;
            // CancelOrComplete reads Progress only when it runs, so this one command cancels
            // before the run finishes and merely closes afterwards.
            FinalizeCommand = new Command(CancelOrComplete);
            _sideloadCompleteSubject = new Subject<Unit>();
            SideloadingCompleted = _sideloadCompleteSubject.AsObservable();

            CanLoad = true;
        }

        /// <summary>
        /// Gets the finalize action, either cancel or done.
        /// </summary>
        /// <value>The finalize action.</value>
        public string FinalizeAction
        {
            get { return _finalizeAction; }
            private set { this.RaiseAndSetIfChanged(ref _finalizeAction, value); }
        }

        /// <summary>
        /// Gets the finalize command, either to cancel of close this model.
        /// </summary>
        /// <value>The finalize command.</value>
        public Command FinalizeCommand
        {
            get { return _finalizeCommand; }
            private set { this.RaiseAndSetIfChanged(ref _finalizeCommand, value); }
        }

        /// <summary>
        /// Gets the progress through the bulk sideloading.
        /// </summary>
        /// <value>The progress.</value>
        public double Progress
        {
            get { return _progress; }
            private set { this.RaiseAndSetIfChanged(ref _progress, value); }
        }

        /// <summary>
        /// Gets the progress summary of how many files have finished processing
        /// out of the total number of files.
        /// </summary>
        /// <value>The progress summary.</value>
        public string ProgressSummary
        {
            get { return _progressSummary; }
            private set { this.RaiseAndSetIfChanged(ref _progressSummary, value); }
        }

        /// <summary>
        /// Gets the success message.
        /// </summary>
        /// <value>The success message.</value>
        public string SuccessMessage
        {
            get { return _successMessage; }
            private set { this.RaiseAndSetIfChanged(ref _successMessage, value); }
        }

        /// <summary>
        /// Gets the failure message.
        /// </summary>
        /// <value>The failure message.</value>
        public string FailureMessage
        {
            get { return _failureMessage; }
            private set { this.RaiseAndSetIfChanged(ref _failureMessage, value); }
        }

        /// <summary>
        /// Gets an observable that signals once the sideloading has been
        /// completed or cancelled and this view model is closed.
        /// </summary>
        /// <value>The sideloading completed observable.</value>
        public IObservable<Unit> SideloadingCompleted
        {
            get { return _sideloadingCompleted; }
            private set { this.RaiseAndSetIfChanged(ref _sideloadingCompleted, value); }
        }

        /// <summary>
        /// Gets the title for the sideloading view.
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get { return title;}
            private set { this.RaiseAndSetIfChanged(ref title, value); }
        }

        private IScheduler Scheduler => _overrideScheduler ?? ReactiveUI.RxApp.MainThreadScheduler;

        protected override Task<IEnumerable<SideloadMediaItemViewModel>> LoadChildrenAsync()
        {
            return Task.Run(() =>
            {
                // ProcessAsync is called once, and the same observable goes to every child; each
                // child keeps only the first update whose filename matches its own, ignoring case.
                var sideloadObservable = _mediaSideloader.ProcessAsync(_mediaItems, _cancellationTokenSource);
                // Select is lazy, so the children and their subscriptions are created only when
                // the returned sequence is enumerated.
                return _mediaItems.Select(mediaItem =>
                {
                    var viewModel = new SideloadMediaItemViewModel(mediaItem, sideloadObservable, _mepsUnit, _overrideScheduler);

                    // Each child's first state is counted once; the subscription is held in
                    // Disposables, so no further counts arrive after the view model is disposed.
                    viewModel.CompletedState
                        .ObserveOn(Scheduler)
                        .Take(1)
                        .Subscribe(state =>
                        {
                            if (state == SideloadingState.Completed)
                            {
                                _successfulCount++;
                            }
                            else
                            {
                                _failedCount++;
                            }

                            _completedCount++;
                            UpdateProgress();
                        })
                        .DisposeWith(Disposables);
                    return viewModel;
                });
            });
        }

        private void CancelOrComplete()
        {
            // Cancellation is needed only while files are still pending; once Progress reaches 1
            // there is nothing left to stop.
            if (Progress < Completed)
            {
                _cancellationTokenSource?.Cancel();
            }

            // Dispose has to come after Cancel, because disposing Disposables also disposes the
            // token source.
            Dispose();

            // The subject is completed right after its single value, so subscribers receive one
            // signal followed by completion.
            _sideloadCompleteSubject.OnNext(Unit.Default);
            _sideloadCompleteSubject.OnCompleted();
        }

        private void SetCompletedState()
        {
            Progress = Completed;

            Title = AppResources.message_file_import_complete;
            FinalizeAction = AppResources.action_done;

            // A message is set only for a count above zero, and a count of one uses the singular
            // text; for example, 2 successes and 1 failure give the multiple-success text with "2"
            // and the single-failure text.
            if (_successfulCount > 0)
            {
                SuccessMessage = _successfulCount == 1
                    ? AppResources.message_file_success
                    : AppResources.message_file_success_multiple.Replace("{number}", _successfulCount.ToString());
            }

            if (_failedCount > 0)
            {
                FailureMessage = _failedCount == 1
                    ? AppResources.message_file_failed
                    : AppResources.message_file_fail_multiple.Replace("{number}", _failedCount.ToString());
            }
        }

        private void UpdateProgress()
        {
            // The total comes from the loaded children rather than from the file list; for
            // example, with 4 children the third completion gives Progress 0.75 and remaining 1,
            // so the summary switches to the singular text.
            var total = (double)ChildViewModels.Count;
            var remaining = total - _completedCount;

            Progress = _completedCount / total;

            // The last completion leaves remaining at 0, and SetCompletedState then sets Progress
            // to exactly 1, which lets the finalize command close without cancelling.
            if (remaining == 0)
            {
                SetCompletedState();
            }
            else if (remaining == 1)
            {
                ProgressSummary = AppResources.message_file_importing;
            }
            else
            {
                // remaining is a double, but it always holds a whole number here, so ToString
                // gives text such as "2".
                ProgressSummary = AppResources.message_file_importing_multiple.Replace("{number}", remaining.ToString());
            }
        }
    }
}
