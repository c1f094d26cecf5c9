/*
 * Builds player items for audio or image URIs, local media cards and streaming options, all backed
 * by one private view model whose children are the item's media markers. Each factory checks its
 * required argument, settles the title, duration and source, and passes a delegate that supplies
 * markers later. Loading the children first resolves a deferred source when one was given. It then
 * sorts the markers by start, splices each marker's image references in after it, and adds or
 * removes each marker's non-image references in the child list as that marker's showing flag
 * changes. Position changes recompute whether an earlier or later top-level marker exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Validation;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.JWMedia;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public static class PlayerItemViewModel
    {
        public static IPlayerItemViewModel CreateForIndependentMedia(PlaybackMediaType mediaType, Uri uri, string title, TimeSpan duration)
        {
            Requires.NotNull(uri, nameof(uri));

            // Audio and image items build their source only when children load; any other media
            // type throws NotSupportedException.
            switch (mediaType)
            {
                case PlaybackMediaType.Audio:
                    // OriginalString keeps the text exactly as the Uri was built from it, and it
                    // reaches the source through the explicit VideoSource conversion.
                    return new PlayerItemViewModelImpl(
                        title,
                        () => Task.FromResult<IMediaSource>((VideoSource)uri.OriginalString),
                        duration,
                        () => Enumerable.Empty<IMediaMarkerViewModel>());
                case PlaybackMediaType.Image:
                    // The item's duration is also handed to the image source, so both report the
                    // same length.
                    return new PlayerItemViewModelImpl(
                        title,
                        () => Task.FromResult<IMediaSource>(new ImageSource(uri.OriginalString, duration)),
                        duration,
                        () => Enumerable.Empty<IMediaMarkerViewModel>());
                default:
                    throw new NotSupportedException($"Media type {mediaType} is not supported.");
            }
        }

        public static IPlayerItemViewModel CreateForLocalMedia(
            IMediaCard mediaCard,
            string documentTitle = null,
            TimeSpan? duration = null,
            Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers = null)
        {
            Requires.NotNull(mediaCard, nameof(mediaCard));

            // A missing title or duration falls back to the card's own values. Resolutions stay
            // empty, and without a marker delegate the item has no markers.
            return new PlayerItemViewModelImpl(
                documentTitle ?? mediaCard.Title,
                duration ?? mediaCard.Duration,
                (VideoSource)mediaCard.FilePath,
                new Dictionary<int, IMediaSource>(),
                getMediaMarkers ?? (() => Enumerable.Empty<IMediaMarkerViewModel>()));
        }

        public static IPlayerItemViewModel CreateForStreamingMedia(
            StreamOptions streamOptions,
            string documentTitle,
            TimeSpan duration,
            Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers)
        {
            Requires.NotNull(streamOptions, nameof(streamOptions));
            Requires.NotNull(documentTitle, nameof(documentTitle));

            // The display title is the resource label with its {title} placeholder replaced by the
            // document title. Resolutions are copied into a new dictionary under the same keys,
            // with each value typed as IMediaSource.
            return new PlayerItemViewModelImpl(
                AppResources.label_streaming_media.Replace("{title}", documentTitle),
                duration,
                streamOptions.Source,
                streamOptions.SourceResolutions.ToDictionary(
                    entry => entry.Key,
                    entry => (IMediaSource)entry.Value),
                getMediaMarkers);
        }

        private sealed class PlayerItemViewModelImpl : CollectionViewModelBase<IMediaMarkerViewModel>, IPlayerItemViewModel
        {
            /// <summary>
            /// Set only by the first constructor; when null, Source keeps whatever the second
            /// constructor assigned.
            /// </summary>
            private readonly Func<Task<IMediaSource>> _loadSource;
            private readonly Func<IEnumerable<IMediaMarkerViewModel>> _getMediaMarkers;

            // Constructor for normal media items
            internal PlayerItemViewModelImpl(
                string title,
                Func<Task<IMediaSource>> loadSource,
                TimeSpan duration,
                Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers)
            {
                // Source stays null until LoadChildrenAsync awaits this delegate. This constructor
                // does not wire CanSelectPrevious or CanSelectNext.
                _loadSource = loadSource;
                _getMediaMarkers = getMediaMarkers;

                Title = title;
                Duration = duration;
                SourceResolutions = new Dictionary<int, IMediaSource>();
            }

            internal PlayerItemViewModelImpl(
                string title,
                TimeSpan duration,
                IMediaSource source,
                IReadOnlyDictionary<int, IMediaSource> resolutions,
                Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers)
            {
                _getMediaMarkers = getMediaMarkers;

                Title = title;
                Source = source;
                Duration = duration;
                SourceResolutions = resolutions;

                // A new position or a replaced child collection both trigger a recompute; a
                // collection change reuses the current position.
                Observable.Merge(
                        this.ObservableForProperty(vm => vm.CurrentPosition).Select(change => change.Value),
                        this.ObservableForProperty(vm => vm.ChildViewModels).Select(_ => CurrentPosition))
                    .Subscribe(position =>
                    {
                        // True only if some child before the position has no ReferenceType. With
                        // children [A, r1, B] and position 2, A qualifies, so the flag is true.
                        CanSelectPrevious =
                            position > 0
                            && ChildViewModels.Take(position).Any(marker => !marker.ReferenceType.HasValue);
                        // Mirrors the previous check on the children after the position. With [A,
                        // r1] and position 0, only r1 follows and it has a ReferenceType, so the
                        // flag is false.
                        CanSelectNext =
                            position < ChildViewModels.Count - 1
                            && ChildViewModels.Skip(position + 1).Any(marker => !marker.ReferenceType.HasValue);
                    });
            }

            public string Title { get; }

            public IMediaSource Source { get; private set; }

            public IReadOnlyDictionary<int, IMediaSource> SourceResolutions { get; private set; }

            public TimeSpan Duration { get; }

            protected override async Task<IEnumerable<IMediaMarkerViewModel>> LoadChildrenAsync()
            {
                if (_loadSource != null)
                {
                    Source = await _loadSource();
                }

                // Sorting by Start puts markers in playback order. If the delegate returns null,
                // all reference handling is skipped and the result is empty.
                var markers = _getMediaMarkers()
                    ?.OrderBy(marker => marker.Start)
                    .ToList();

                if (markers != null)
                {
                    // Looping over a snapshot lets image references be inserted into markers
                    // during the loop. IndexOf finds the marker's shifted spot, so [A, B] with
                    // images i1 and i2 on A becomes [A, i1, i2, B].
                    foreach (var marker in markers.ToList())
                    {
                        // Only the first emission of References is used, and the load waits until
                        // it arrives.
                        var references = await marker.References
                            .Select(references => references.Where(reference => reference.ReferenceType == MediaReferenceType.Image))
                            .FirstAsync();

                        var index = markers.IndexOf(marker);
                        foreach (var reference in references)
                        {
                            markers.Insert(++index, reference);
                        }
                    }

                    // The inserted image references are now in markers too, so they are watched
                    // here as well. Only emissions holding a non-image reference pass, and Concat
                    // subscribes to one marker's sequence at a time, in list order.
                    markers
                        .Select(marker =>
                            marker.References.Where(refs => refs.Any(refMarker => refMarker.ReferenceType != MediaReferenceType.Image))
                                .Select(references => (marker, markerRefs: references.Where(refMarker => refMarker.ReferenceType != MediaReferenceType.Image).ToList())))
                        .Concat()
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(
                            markerRefs =>
                            {
                                var (marker, references) = markerRefs;

                                // The position comes from the local markers list, image references
                                // included, and is reused for every later showing change of this
                                // marker.
                                var index = markers.IndexOf(marker);
                                marker.ReferencesShowing
                                    .Where(showing => !showing)
                                    .ObserveOn(RxApp.MainThreadScheduler)
                                    .Subscribe(_ =>
                                    {
                                        foreach (var refMarker in references)
                                        {
                                            // Hiding removes exactly the references captured with
                                            // this emission.
                                            ChildViewModels.Remove(refMarker);
                                        }
                                    })
                                    .DisposeWith(Disposables);

                                marker.ReferencesShowing
                                    .Where(showing => showing)
                                    .Do(_ =>
                                    {
                                        // Runs before the hop to the main thread, telling every
                                        // other marker that has references to hide them before
                                        // this marker's references are inserted.
                                        foreach (var myMarker in ChildViewModels.Where(vm => vm != marker && vm.HasReferences).ToList())
                                        {
                                            myMarker.SetReferencesShowing(false);
                                        }
                                    })
                                    .ObserveOn(RxApp.MainThreadScheduler)
                                    .Subscribe(_ =>
                                    {
                                        // References go directly after the marker in their own
                                        // order; with index 2 and references x and y, they land at
                                        // 3 and 4.
                                        var insertIndex = index;
                                        foreach (var refMarker in references)
                                        {
                                            ChildViewModels.Insert(++insertIndex, refMarker);
                                        }
                                    })
                                    .DisposeWith(Disposables);
                            })
                        .DisposeWith(Disposables);
                }

                // Returns the sorted markers with image references in place, or an empty sequence
                // when the delegate gave null.
                return markers ?? Enumerable.Empty<IMediaMarkerViewModel>();
            }
        }
    }
}
