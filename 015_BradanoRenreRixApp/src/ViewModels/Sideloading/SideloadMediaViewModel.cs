/*
 * Runs a batch import of files and reports its progress. One public constructor uses the media
 * sideloader, taken from the service locator when not passed. The other adds each file through an
 * addToPlaylist callback, one after another. Both produce a stream of (filename, result).
 * LoadChildrenAsync shares that stream, builds one row per file subscribed to it, then connects,
 * so work starts only when children load. Each row's first outcome updates the counters and
 * UpdateProgress, which at the last file switches to the completed texts.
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
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Validation;
using Bradano.Meps.XPlat.IO;
using CommonServiceLocator;
using ReactiveUI;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
    public class SideloadMediaViewModel : CollectionViewModelBase<SideloadMediaItemViewModel>
    {
        /// <summary>
        /// This is the Progress value reached once every file has reported; CancelOrComplete
        /// compares against it to choose between cancel and done.
        /// </summary>
        private const double Completed = 1.0;

        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly IReadOnlyList<IFile> _mediaItems;
        private readonly IMepsUnit _mepsUnit;
        private readonly IMediaSideloader _mediaSideloader;
        /// <summary>
        /// It stays null unless a scheduler is passed to the sideloader constructor; Scheduler then
        /// falls back to the main thread scheduler.
        /// </summary>
        private readonly IScheduler _overrideScheduler;
        private readonly ISubject<Unit> _sideloadCompleteSubject;
        private readonly IObservable<(string filename, MediaSideloadAttemptResult result)> _sideloadOperation;

        /// <summary>
        /// These counters change only in row subscriptions observed on Scheduler, and
        /// UpdateProgress reads them right after.
        /// </summary>
        private int _completedCount;
        private int _failedCount;

        private string _finalizeAction;
        private double _progress;
        private string _progressSummary;
        private int _successfulCount;
        private string _title;
        private string _failureMessage;
        private string _successMessage;

        /// <summary>
        /// The private constructor runs first, checking the file list and setting the starting
        /// texts.
        /// </summary>
        public SideloadMediaViewModel(
            IReadOnlyList<IFile> mediaItems,
            IMediaSideloader mediaSideloader = null,
            IMepsUnit mepsUnit = null,
            IScheduler overrideScheduler = null)
            : this(mediaItems)
        {
            _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            _mediaSideloader = mediaSideloader ?? ServiceLocator.Current.GetInstance<IMediaSideloader>();

            if (overrideScheduler != null)
            {
                _overrideScheduler = overrideScheduler;
            }

            _mediaItems = mediaItems;
            _cancellationTokenSource = new CancellationTokenSource().DisposeWith(Disposables);
            // Each sideloader item keeps only its filename and result, the pair shape the rows
            // filter on.
            _sideloadOperation = _mediaSideloader.ProcessAsync(_mediaItems, _cancellationTokenSource)
                .Select(i => (i.Filename, i.MediaSideloadAttemptResult));
            CanLoad = true;
        }

        /// <summary>
        /// With this constructor _mepsUnit stays null, which is harmless here. This source only
        /// yields SuccessfullySideloaded or FileFormatNotSupported, so rows never reach the branch
        /// that reads the unit.
        /// </summary>
        public SideloadMediaViewModel(
            IReadOnlyList<IFile> mediaItems,
            Func<IFile, Task<bool>> addToPlaylist)
            : this(mediaItems)
        {
            Requires.NotNull(addToPlaylist, nameof(addToPlaylist));

            _cancellationTokenSource = new CancellationTokenSource().DisposeWith(Disposables);
            // Files are added to the playlist one at a time in list order: Concat starts a file's
            // add only when the one before it has ended. Cancelling stops further files from being
            // started (the first result after it ends the run) but lets one already in progress
            // finish.
            _sideloadOperation = Observable.Generate(
                initialState: 0,
                condition: i => !_cancellationTokenSource.IsCancellationRequested && i < _mediaItems.Count,
                iterate: i => i + 1,
                resultSelector: i => Observable.FromAsync(async () =>
                {
                    var file = mediaItems[i];
                    // A false return maps to FileFormatNotSupported, so the row shows Failed with
                    // no message, since SetMessage has no case for it.
                    bool playlistUpdated = await addToPlaylist(file);
                    return (file.Name,
                        playlistUpdated
                            ? MediaSideloadAttemptResult.SuccessfullySideloaded
                            : MediaSideloadAttemptResult.FileFormatNotSupported);
                }))
                .Concat()
                .TakeWhile(_ => !_cancellationTokenSource.IsCancellationRequested);
        }

        /// <summary>
        /// mediaItems must be non-null, non-empty and free of null elements. The summary starts as
        /// "importing N" with N equal to the file count, and the action starts as Cancel.
        /// </summary>
        private SideloadMediaViewModel(IReadOnlyList<IFile> mediaItems)
        {
            Requires.NotNullEmptyOrNullElements(mediaItems, nameof(mediaItems));

            _mediaItems = mediaItems;

            Title = AppResources.message_file_importing_title;
            ProgressSummary = AppResources.message_file_importing_multiple.Replace("{number}", _mediaItems.Count.ToString());
            FinalizeAction = AppResources.action_cancel;
            FinalizeCommand = ReactiveCommand.Create(CancelOrComplete);

            // This subject is the only source for SideloadingCompleted. CancelOrComplete gives it
            // one value and then completes it.
            _sideloadCompleteSubject = new Subject<Unit>();
            SideloadingCompleted = _sideloadCompleteSubject.AsObservable();
        }

        public string FinalizeAction
        {
            get => _finalizeAction;
            private set => this.RaiseAndSetIfChanged(ref _finalizeAction, value);
        }

        public ReactiveCommand<Unit, Unit> FinalizeCommand { get; }

        public double Progress
        {
            get => _progress;
            private set => this.RaiseAndSetIfChanged(ref _progress, value);
        }

        public string ProgressSummary
        {
            get => _progressSummary;
            private set => this.RaiseAndSetIfChanged(ref _progressSummary, value);
        }

        public string SuccessMessage
        {
            get => _successMessage;
            private set => this.RaiseAndSetIfChanged(ref _successMessage, value);
        }

        public string FailureMessage
        {
            get => _failureMessage;
            private set => this.RaiseAndSetIfChanged(ref _failureMessage, value);
        }

        public IObservable<Unit> SideloadingCompleted { get; }

        public string Title
        {
            get => _title;
            private set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private IScheduler Scheduler => _overrideScheduler ?? RxApp.MainThreadScheduler;

        /// <summary>
        /// The rows are built on a thread pool thread. Their state changes are still moved to a
        /// scheduler by ObserveOn.
        /// </summary>
        protected override Task<IEnumerable<SideloadMediaItemViewModel>> LoadChildrenAsync() =>
            Task.Run<IEnumerable<SideloadMediaItemViewModel>>(() =>
            {
                // Publish gives all rows one shared subscription to the source, so the sideloader
                // or playlist work runs once rather than once per row.
                var connectable = _sideloadOperation.Publish();

                // The rows and their subscriptions are made before Connect, so no result is missed.
                var viewModels = _mediaItems
                    .Select(mediaItem =>
                    {
                        var item = new SideloadMediaItemViewModel(
                            mediaItem,
                            connectable,
                            _mepsUnit,
                            _overrideScheduler);
                        // Take(1) makes each row count toward the totals once, even if
                        // CompletedState emitted again.
                        item.CompletedState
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

                        return item;
                    })
                    .ToList();

                // Work starts here. Results for files that match no row are dropped by every row's
                // filter and never counted.
                connectable.Connect();

                return viewModels;
            });

        private void CancelOrComplete()
        {
            // For example, with 2 of 4 files done, Progress is 0.5, so the button cancels the
            // remaining work. At 1.0 the button reads Done and only disposes and signals.
            if (Progress < Completed)
            {
                _cancellationTokenSource?.Cancel();
            }

            // Disposal happens before the completion signal, so listeners reacting to
            // SideloadingCompleted see a model already disposed.
            Dispose();

            _sideloadCompleteSubject.OnNext(Unit.Default);
            // Completing the subject means SideloadingCompleted emits at most once; a later OnNext
            // on a completed subject is ignored.
            _sideloadCompleteSubject.OnCompleted();
        }

        private void SetCompletedState()
        {
            Progress = Completed;
            Title = AppResources.message_file_import_complete;
            FinalizeAction = AppResources.action_done;

            // For example, one success gives the singular text, and three give the plural text
            // with "3". Zero leaves SuccessMessage unset, and the same rule applies to
            // FailureMessage.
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
            // Uses the file count: results may come before the rows are set as ChildViewModels.
            var totalCount = _mediaItems.Count;
            // For example, 5 files with 3 reported give Progress 0.6 and a progressingCount of 2,
            // so the summary reads "importing 2".
            var progressingCount = totalCount - _completedCount;

            Progress = _completedCount / (double)totalCount;

            // When the last file reports, progressingCount is 0, Progress becomes 1.0 and the
            // completed title, Done action and count messages replace the summary.
            if (progressingCount == 0)
            {
                SetCompletedState();
                return;
            }

            // With one file left, the singular text is used with no number.
            if (progressingCount == 1)
            {
                ProgressSummary = AppResources.message_file_importing;
                return;
            }

            ProgressSummary = AppResources.message_file_importing_multiple
                .Replace("{number}", progressingCount.ToString());
        }
    }
}
