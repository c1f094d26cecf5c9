/*
 * Holds what a projection player should show, driven by the shared ProjectionConfiguration.
 * Incoming media sources set either the video or the image source, along with the projecting type.
 * The default blank state and the watermark content are bound directly from configuration streams.
 * Every subscription made in the constructor is collected in one CompositeDisposable, and Dispose
 * ends them all.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;

namespace Bradano.Meps.XPlat.Media.Projection
{
    internal class ProjectedPlayerViewModel<TVideoSource, TImageSource> : ReactiveObject, IProjectedPlayer<TVideoSource, TImageSource>, IEnableLogger
    {
        private readonly CompositeDisposable _compositeDisposable;

        internal ProjectedPlayerViewModel()
        {
            this._compositeDisposable = new CompositeDisposable();

            // Subscribe to the projection source
            ProjectionConfiguration.Current.SourceChanged
                .Where(s => s != null)
                .DistinctUntilChanged(q => q, new ProjectionMediaSourceDistinctComparer())
                .Subscribe(this.HandleSourceChanged)
                .DisposeWith(this._compositeDisposable);

            // SourceChanged is subscribed before DefaultState is bound, so a source delivered
            // during that Subscribe call is handled while DefaultState still holds its initial
            // value.
            ProjectionConfiguration.Current.DefaultStateChanged
                .BindTo(
                    this,
                    q => q.DefaultState)
                .DisposeWith(this._compositeDisposable);

            ProjectionConfiguration.Current.WatermarkContentChanged
                .BindTo(
                    this,
                    q => q.WatermarkContent)
                .DisposeWith(this._compositeDisposable);

            // Taken once at construction and passed through, not bound.
            this.WatermarkScriptActions = ProjectionConfiguration.Current.WatermarkScriptActions;
        }

        /// <summary>
        /// Backing source for the current projection instance if playing a video.
        /// </summary>
        [Reactive]
        public TVideoSource VideoSource { get; private set; }

        /// <summary>
        /// Backing source for the current projection instance if displaying an image.
        /// </summary>
        [Reactive]
        public TImageSource ImageSource { get; private set; }

        /// <summary>
        /// Default state.
        /// </summary>
        [Reactive]
        public BlankState DefaultState { get; private set; }

        /// <inheritdoc />
        [Reactive]
        public ProjectionType CurrentlyProjectingType { get; private set; }

        /// <inheritdoc />
        [Reactive]
        public IWatermarkContent WatermarkContent { get; private set; }

        public IObservable<string> WatermarkScriptActions { get; private set; }

        public void Dispose() => this._compositeDisposable?.Dispose();

        private void HandleSourceChanged(IProjectionMediaSource newSource)
        {
            // The null test matters only for direct calls, since the subscription filters nulls
            // out. The projecting type reads DefaultState as it is now, e.g. Empty gives Stopped;
            // a later DefaultState change does not recompute it until another default source
            // arrives.
            if (newSource is ProjectionDefaultState || newSource == null)
            {
                this.VideoSource = default(TVideoSource);
                this.ImageSource = default(TImageSource);
                this.CurrentlyProjectingType = this.DefaultState == BlankState.Empty
                    ? ProjectionType.Stopped
                    : ProjectionType.Default;

                this.Log().Info($"Projecting default state {this.DefaultState}.");
                return;
            }

            // Each branch clears the other source, so at most one is non-default at a time. A
            // source whose generic argument differs from this class's type parameters matches
            // neither branch and leaves all state unchanged.
            if (newSource is IProjectionVideoSource<TVideoSource> videoSource)
            {
                this.VideoSource = videoSource.Source;
                this.ImageSource = default(TImageSource);
                this.CurrentlyProjectingType = ProjectionType.Video;

                this.Log().Info($"Projecting video for {videoSource.ProjectionId}.");
            }
            else if (newSource is IProjectionImageSource<TImageSource> imageSource)
            {
                this.ImageSource = imageSource.Source;
                this.VideoSource = default(TVideoSource);
                this.CurrentlyProjectingType = ProjectionType.Image;

                this.Log().Info($"Projecting image for {imageSource.ProjectionId}.");
            }
        }

        /// <summary>
        /// Two sources are equal when their ProjectionIds match and their Source objects are equal.
        /// ProjectionDefaultState makes a new ProjectionId on each read, so default-state sources
        /// always pass the DistinctUntilChanged filter.
        /// </summary>
        private class ProjectionMediaSourceDistinctComparer : IEqualityComparer<IProjectionMediaSource>
        {
            public bool Equals(IProjectionMediaSource left, IProjectionMediaSource right) =>
                left.ProjectionId == right.ProjectionId && object.Equals(left.Source, right.Source);

            public int GetHashCode(IProjectionMediaSource obj) => obj.GetHashCode();
        }
    }
}
