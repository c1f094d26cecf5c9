/*
 * Holds one timed marker of a media item (label, start, duration and end transition) and exposes
 * it to the player through reactive properties and commands. Instances come only from two static
 * factories, which turn two kinds of source marker into TimeSpan values. Related references load
 * once, on the first subscription to References, and are replayed to later subscribers. While
 * loading, each reference is tied to this marker's IsUnfocused and HasReferences is set, which
 * enables the toggle command. GoToMarkerCommand pushes Start out through NavigateTo, and
 * ReferencesShowing emits only real changes of the showing state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.ViewModels.Images;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public sealed class MediaMarkerViewModel : ReactiveObject, IMediaMarkerViewModel, ISelectable, INavigateTo<TimeSpan>
    {
        /// <summary>
        /// Starts at false so that ReferencesShowing hands the current state to each new subscriber
        /// at once, and so that the toggle can read Value.
        /// </summary>
        private readonly BehaviorSubject<bool> _referencesShowingSubject = new BehaviorSubject<bool>(false);
        /// <summary>
        /// A plain subject keeps no history: a subscriber sees only the navigation requests raised
        /// after it subscribed.
        /// </summary>
        private readonly Subject<TimeSpan> _navigateSubject = new Subject<TimeSpan>();

        /// <summary>
        /// Private, so the factories below are the only way to build an instance.
        /// </summary>
        private MediaMarkerViewModel
        (
            string label,
            TimeSpan duration,
            TimeSpan startTime,
            TimeSpan endTransitionDuration,
            bool selected,
            bool selectionEnabled,
            Func<Task<IEnumerable<IMediaMarkerViewModel>>> getReferences
        )
        {
            // A null loader becomes one that returns no items, so References always has a source
            // to call and produces an empty list.
            getReferences ??= () => Task.FromResult(Enumerable.Empty<IMediaMarkerViewModel>());

            Selected = selected;
            SelectionEnabled = selectionEnabled;
            NavigateTo = _navigateSubject.AsObservable();
            // A timed marker never opens an image; Never emits nothing and never completes.
            OpenImage = Observable.Never<IImageViewerViewModel>();
            Label = label;
            Duration = duration;
            Start = startTime;
            EndTransitionDuration = endTransitionDuration;

            ReferencesShowing = _referencesShowingSubject.AsObservable();
            // FromAsync runs the loader on the task pool, and Replay(1).AutoConnect(1) starts it
            // on the first subscription and caches the one list, so getReferences runs at most
            // once per instance. HasReferences stays false until something subscribes. It becomes
            // true only if some reference is not an image: two image references give false, and
            // the toggle stays disabled.
            References = Observable.FromAsync(getReferences, RxApp.TaskpoolScheduler)
                               .Select(references => references.ToList())
                               .Do(references =>
                               {
                                   foreach (var reference in references)
                                   {
                                       // WhenAnyValue emits the current value at once, so each
                                       // reference starts in sync with this marker and then
                                       // follows every later change.
                                       this.WhenAnyValue(vm => vm.IsUnfocused)
                                           .Subscribe(isUnfocused => reference.IsUnfocused = isUnfocused);
                                   }
                               })
                               .Do(references =>
                                   HasReferences =
                                       references.Any(reference => reference.ReferenceType != MediaReferenceType.Image))
                               .Replay(1)
                               .AutoConnect(1);

            // Flips the current subject value, and can run only while HasReferences is true.
            ToggleShowReferencesCommand = ReactiveCommand.Create(() => SetReferencesShowing(!_referencesShowingSubject.Value),
                                                                 this.WhenAnyValue(x => x.HasReferences));
            GoToMarkerCommand = ReactiveCommand.Create(GoToMarker);
        }

        public bool Busy { get; }

        [Reactive]
        public bool IsUnfocused { get; set; }

        [Reactive]
        public bool Selected { get; set; }

        [Reactive]
        public bool SelectionEnabled { get; set; }

        public IObservable<TimeSpan> NavigateTo { get; }

        public string Label { get; }

        public TimeSpan Duration { get; }

        public TimeSpan Start { get; }

        public TimeSpan EndTransitionDuration { get; }

        /// <summary>
        /// Distinguishes a timed marker from a reference entry, for which this is true.
        /// </summary>
        public bool IsReference => false;

        [Reactive]
        public bool HasReferences { get; private set; }

        public IObservable<bool> ReferencesShowing { get; }

        public IObservable<IEnumerable<IMediaMarkerViewModel>> References { get; }

        public ReactiveCommand<Unit, Unit> ToggleShowReferencesCommand { get; }

        public ReactiveCommand<Unit, Unit> GoToMarkerCommand { get; }

        public bool HasImage { get; } = false;

        public string ImagePath { get; } = string.Empty;

        public IObservable<IImageViewerViewModel> OpenImage { get; }

        /// <summary>
        /// Never assigned, so it is null for every marker of this type.
        /// </summary>
        public MediaReferenceType? ReferenceType { get; }

        /// <summary>
        /// Tick counts become TimeSpans through FromTicks, where 10,000,000 ticks are one second.
        /// The marker is checked by Validation.Requires.NotNull before any of its members is read.
        /// </summary>
        public static MediaMarkerViewModel FromJwpubMarker(VideoMarker marker,
                                                           Func<Task<IEnumerable<IMediaMarkerViewModel>>> getReferences = null,
                                                           bool selected = false,
                                                           bool selectionEnabled = false)
        {
            Validation.Requires.NotNull(marker, nameof(marker));

            return new MediaMarkerViewModel(marker.Label,
                                            TimeSpan.FromTicks(marker.DurationTicks),
                                            TimeSpan.FromTicks(marker.StartTimeTicks),
                                            TimeSpan.FromTicks(marker.EndTransitionDurationTicks),
                                            selected,
                                            selectionEnabled,
                                            getReferences);
        }

        /// <summary>
        /// A missing end transition becomes zero. These markers are neither selected nor selectable
        /// and have no references, so HasReferences stays false and the toggle stays disabled.
        /// </summary>
        public static MediaMarkerViewModel FromPubMediaMarker(IMarker marker)
        {
            Validation.Requires.NotNull(marker, nameof(marker));

            return new MediaMarkerViewModel(marker.Label,
                                            marker.Duration,
                                            marker.StartTime,
                                            marker.EndTransitionDuration ?? TimeSpan.Zero,
                                            false,
                                            false,
                                            () => Task.FromResult(Enumerable.Empty<IMediaMarkerViewModel>()));
        }

        /// <summary>
        /// Emits only on a change: with the state at false, passing true emits once, and passing
        /// true again emits nothing.
        /// </summary>
        public void SetReferencesShowing(bool showing)
        {
            if (_referencesShowingSubject.Value != showing)
            {
                _referencesShowingSubject.OnNext(showing);
            }
        }

        private void GoToMarker()
        {
            _navigateSubject.OnNext(Start);
        }
    }
}
