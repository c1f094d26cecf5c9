/*
 * Builds the view model for one timed marker in a media player, from either of two marker sources,
 * each reached through its own static factory that checks its arguments and feeds a single private
 * constructor. The constructor converts timing and style, wires the commands, and sets up a lazily
 * loaded, cached reference list that fills HasReferences and ReferencesPreview. Seeking and
 * reference visibility flow out through subjects held as fields. The list of references also
 * follows this marker's IsUnfocused value.
 */
#nullable enable

using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Linq;
using Bradano.RenreRix.App.Publications;
using System.Collections.Generic;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.Jwpub.Entity;
using System.Reactive.Subjects;
using Bradano.RenreRix.App.Player;
using System.Reactive.Linq;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class MediaMarkerViewModel : ReactiveObject, IMediaMarkerViewModel, ISelectable
    {
        /// <summary>
        /// Starts false; new subscribers to ReferencesShowing get the current value at once, and
        /// ToggleShowReferences reads Value to flip it.
        /// </summary>
        private readonly BehaviorSubject<bool> _referencesShowing = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Has no replay, so a seek raised by GoToMarker before anyone subscribes to Seek is lost.
        /// </summary>
        private readonly Subject<TimeSpan> _seek = new Subject<TimeSpan>();

        public string Subtitle { get; } = string.Empty;

        public IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; } = Observable.Never<IDownloadPublicationPromptViewModel>();

        public ReactiveCommand<Unit, Unit> Load { get; } =
            ReactiveCommand.Create(delegate { return Unit.Default; });

        public IObservable<Bradano.RenreRix.App.Player.Images.IImageViewerViewModel> OpenImage { get; } = Observable.Never<Bradano.RenreRix.App.Player.Images.IImageViewerViewModel>();

        public IObservable<App.Publications.Toc.IPublicationTocViewModel> OpenPublication { get; } = Observable.Never<App.Publications.Toc.IPublicationTocViewModel>();

        public IObservable<IPlayerViewModel> OpenVideo { get; } = Observable.Never<IPlayerViewModel>();

        public string ImagePath { get; } = string.Empty;

        private MediaMarkerViewModel(
            string label,
            TimeSpan duration,
            TimeSpan startTime,
            TimeSpan endTransitionDuration,
            bool selected,
            bool selectionEnabled,
            MarkerStyle iconInfo,
            Func<Task<IEnumerable<IMediaMarkerViewModel>>> getReferences,
            Func<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> getShareViewModel)
        {
            // A null loader becomes one that yields an empty list, so the References pipeline
            // below always has a task to await.
            getReferences ??= () => Task.FromResult(Enumerable.Empty<IMediaMarkerViewModel>());
            Selected = selected;
            SelectionEnabled = selectionEnabled;
            Seek = _seek.AsObservable();
            OpenImage = Observable.Never<Bradano.RenreRix.App.Player.Images.IImageViewerViewModel>();

            Label = label;
            Duration = duration;
            Start = startTime;
            EndTransitionDuration = endTransitionDuration;

            // The pattern fails on null, so Style stays null when no style is given, as
            // FromPubMediaMarker does.
            if (iconInfo is MarkerStyle style)
            {
                Style = new MediaMarkerStyle(style);
            }

            // Executing with a request returns whatever getShareViewModel builds for it.
            ShareLink = ReactiveCommand.Create(
                getShareViewModel);

            ReferencesShowing = _referencesShowing.AsObservable();

            // Enabled only while HasReferences is true, which the References pipeline sets, so the
            // toggle stays disabled until References has been subscribed and has loaded a
            // non-empty list.
            ToggleShowReferences = ReactiveCommand.Create(
                () => SetReferencesShowing(!_referencesShowing.Value),
                canExecute: this.WhenAnyValue(x => x.HasReferences));

            // Nothing loads until the first subscription; Replay(1).AutoConnect(1) then runs
            // getReferences once and hands the cached list to every later subscriber without
            // calling it again.
            References = Observable.FromAsync(getReferences, RxApp.TaskpoolScheduler).Select(references => references.ToList())
                .Do(references =>
                {
                    foreach (var reference in references)
                    {
                        // link unfocused state to have media references share the unfocused state with the owner player

                        this.WhenAnyValue(vm => vm.IsUnfocused).Subscribe(isUnfocused => { reference.IsUnfocused = isUnfocused; });
                    }
                })
                .Do(references => { HasReferences = references.Any(); })
                .Do(references => { ReferencesPreview = new ImageReferencesPreviewViewModel(references, ToggleShowReferences); })
                .Replay(1).AutoConnect(1);

            // Pushes this marker's own start time to Seek subscribers, which do the actual
            // seeking.
            GoToMarker = ReactiveCommand.Create(() => _seek.OnNext(Start));
        }

        public bool Busy { get; }

        [Reactive]
        public bool IsUnfocused { get; set; }

        [Reactive]
        public bool Selected { get; set; }

        [Reactive]
        public bool SelectionEnabled { get; set; }

        public IObservable<TimeSpan> Seek { get; }

        public string Label { get; }

        public bool HasSubtitle { get; }


        public TimeSpan Duration { get; }

        public TimeSpan Start { get; }

        public TimeSpan EndTransitionDuration { get; }

        public bool IsReference => false;

        [Reactive]
        public bool HasReferences { get; private set; }

        [Reactive]
        public IReferencesPreviewViewModel? ReferencesPreview { get; private set; }

        public IObservable<bool> ReferencesShowing { get; }

        public IObservable<IEnumerable<IMediaMarkerViewModel>> References { get; }

        public ReactiveCommand<Unit, Unit> ToggleShowReferences { get; }

        public ReactiveCommand<Unit, Unit> GoToMarker { get; }

        public ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; }

        public bool HasImage { get; }

        [Reactive]
        public IMediaMarkerStyle? Style { get; private set; } = null!;

        public MediaReferenceType? ReferenceType { get; }

        /// <summary>
        /// Converts the entity's tick counts to TimeSpans, 10,000,000 ticks being one second, so a
        /// StartTimeTicks of 25,000,000 becomes a start of 2.5 seconds.
        /// </summary>
        public static MediaMarkerViewModel FromJwpubMarker(
            VideoMarker marker,
            Func<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> getShareViewModel,
            Func<Task<IEnumerable<IMediaMarkerViewModel>>>? getReferences = null,
            bool selected = false,
            bool selectionEnabled = false)
        {
            // The constructor reads marker fields right away, so a null marker is rejected here
            // with the parameter's name.
            if (marker is null)
            {
                throw new ArgumentNullException(nameof(marker));
            }

            if (getShareViewModel == null)
            {
                throw new ArgumentNullException(nameof(getShareViewModel));
            }

            return new MediaMarkerViewModel(
                marker.Label,
                duration: TimeSpan.FromTicks(marker.DurationTicks),
                startTime: TimeSpan.FromTicks(marker.StartTimeTicks),
                endTransitionDuration: TimeSpan.FromTicks((long)marker.EndTransitionDurationTicks),
                selected,
                selectionEnabled,
                iconInfo: marker.Style,
                getReferences: getReferences!,
                getShareViewModel);
        }

        /// <summary>
        /// Builds a plain marker from media metadata: no style, no selection, and an empty
        /// reference list, so HasReferences stays false.
        /// </summary>
        public static MediaMarkerViewModel FromPubMediaMarker(
            IMarker marker,
            Func<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> getShareViewModel)
        {
            if (marker is null)
            {
                throw new ArgumentNullException(nameof(marker));
            }

            if (getShareViewModel == null)
            {
                throw new ArgumentNullException(nameof(getShareViewModel));
            }

            return new MediaMarkerViewModel(
                label: marker.Label,
                duration: marker.Duration,
                startTime: marker.StartTime,
                endTransitionDuration: marker.EndTransitionDuration ?? TimeSpan.Zero,
                selected: false,
                selectionEnabled: false,
                iconInfo: null!,
                getReferences: () => Task.FromResult(Enumerable.Empty<IMediaMarkerViewModel>()),
                getShareViewModel);
        }

        /// <summary>
        /// Emits only when the value changes, so subscribers to ReferencesShowing never see the
        /// same value twice in a row.
        /// </summary>
        public void SetReferencesShowing(bool showing)
        {
            if (_referencesShowing.Value != showing)
            {
                _referencesShowing.OnNext(showing);
            }
        }
    }
}
