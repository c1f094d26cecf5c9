/*
 * A reactive view model for an image viewer: it holds the shown image source, the zoom and its
 * bounds, and a load state, and exposes changes to each as observable streams. Viewer events are
 * stored together with a timestamp and republished without it. A projection update is requested
 * when the source reaches Ready or when projection is toggled, and activation and deactivation are
 * logged under a per-instance id.
 */
using Splat;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Projection;

namespace Bradano.Meps.XPlat.Media.Controls {
    public class ViewerViewModel : ReactiveObject, IViewer, IProjectable, IActivatableViewModel, IEnableLogger {
        public ViewerViewModel() {
            // Zoom starts at its minimum, inside the 1.0 to 3.0 range.
            Zoom = 1.0;
            MinimumZoom = 1.0;
            MaximumZoom = 3.0;

            // WhenAnyValue also emits the current state on subscribe, while ObservableForProperty
            // below emits only later changes.
            SourceStateChanged = this.WhenAnyValue(q => q.SourceState);
            SourceChanged = this.ObservableForProperty(q => q.Source).Select(q => q.Value);
            // The timestamp makes two identical events in a row different tuple values, and only
            // the event itself is passed on.
            ViewerEvents = this.ObservableForProperty(q => q.LastViewerEvent).Select(q => q.Value.Item1);

            ProjectionId = Guid.NewGuid();
            // Fires each time a picture is shown (Ready, the viewer's loaded state) and on every
            // projection toggle, whether switched on or off.
            ProjectionUpdateRequested = Observable.Merge(
                this.WhenAnyObservable(q => q.SourceStateChanged).Where(state => state == SourceState.Ready).Select(_ => Unit.Default),
                ProjectionConfiguration.Current.IsProjectionEnabledChanged.Select(_ => Unit.Default));

            Activator = new ViewModelActivator();
            this.WhenActivated(disposable => {
                this.Log().Info($"Activated {ProjectionId}");
                Disposable
                    .Create(() => this.Log().Info($"Deactivated {ProjectionId}"))
                    .DisposeWith(disposable);
            });
        }

        [Reactive]
        public ImageSource Source { get; set; }

        [Reactive]
        public double Zoom { get; set; }
        [Reactive]
        public double MinimumZoom { get; set; }
        [Reactive]
        public double MaximumZoom { get; set; }

        public IObservable<ImageSource> SourceChanged { get; }
        [Reactive]
        internal SourceState SourceState { get; set; }
        public IObservable<SourceState> SourceStateChanged { get; }
        [Reactive]
        private (ViewerEvent, DateTime) LastViewerEvent { get; set; }
        public IObservable<ViewerEvent> ViewerEvents { get; }

        internal void OnViewerEvent(ViewerEvent e) {
            this.LastViewerEvent = (e, DateTime.Now);
        }

        internal void ResetViewerState() {
            // Resetting to Invalid makes the next Ready a real change of state, so it is emitted
            // again and requests another projection update.
            this.SourceState = SourceState.Invalid;
        }

        public IObservable<Unit> ProjectionUpdateRequested { get; }

        public Guid ProjectionId { get; }
        public ViewModelActivator Activator { get; }
    }
}
