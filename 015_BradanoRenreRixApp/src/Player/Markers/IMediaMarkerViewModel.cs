/*
 * The marker's outputs are observables the owner subscribes to: an image viewer, a publication
 * table of contents, another player, a download prompt and a seek time. Commands cover loading,
 * going to the marker and sharing its position. References arrive as an observable of marker
 * sequences, so each child is itself an IMediaMarkerViewModel and can carry references in turn.
 * ReferencesShowing is an observable flag, alongside SetReferencesShowing and the
 * ToggleShowReferences command.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;

namespace Bradano.RenreRix.App.Player.Markers
{
    /// <summary>
    /// One marker of a media timeline, which may list reference markers of its own. The Open
    /// observables carry what a reference opens.
    /// </summary>
    public interface IMediaMarkerViewModel
        : ISelectable
    {
        IObservable<IImageViewerViewModel> OpenImage { get; }
        IObservable<IPublicationTocViewModel> OpenPublication { get; }
        IObservable<IPlayerViewModel> OpenVideo { get; }
        IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; }
        /// <summary>
        /// Emits the timeline position as a TimeSpan for the subscriber to seek to.
        /// </summary>
        IObservable<TimeSpan> Seek { get; }
        /// <summary>
        /// Nullable even though MediaReferenceType has a None member, so null and None are distinct
        /// states.
        /// </summary>
        MediaReferenceType? ReferenceType { get; }
        IMediaMarkerStyle Style { get; }
        bool Busy { get; }
        bool HasImage { get; }
        string ImagePath { get; }
        bool IsUnfocused { get; set; }
        string Label { get; }
        string Subtitle { get; }
        bool HasSubtitle { get; }
        /// <summary>
        /// Start, Duration and EndTransitionDuration are all TimeSpans on the media timeline.
        /// </summary>
        TimeSpan Duration { get; }
        TimeSpan Start { get; }
        TimeSpan EndTransitionDuration { get; }
        bool IsReference { get; }
        bool HasReferences { get; }
        IReferencesPreviewViewModel ReferencesPreview { get; }
        IObservable<bool> ReferencesShowing { get; }
        IObservable<IEnumerable<IMediaMarkerViewModel>> References { get; }
        ReactiveCommand<Unit, Unit> ToggleShowReferences { get; }
        ReactiveCommand<Unit, Unit> GoToMarker { get; }
        ReactiveCommand<Unit, Unit> Load { get; }
        /// <summary>
        /// Takes a SharePositionDialogRequest and yields the share prompt view model for the view
        /// to present.
        /// </summary>
        ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; }

        void SetReferencesShowing(bool showing);
    }
}
