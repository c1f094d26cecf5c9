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
    /// A marker of the playing media (a verse, a paragraph) or a reference shown under one (an
    /// image, a video, a publication extract). The Open observables carry what a reference opens.
    /// </summary>
    public interface IMediaMarkerViewModel
        : ISelectable
    {
        IObservable<IImageViewerViewModel> OpenImage { get; }
        IObservable<IPublicationTocViewModel> OpenPublication { get; }
        IObservable<IPlayerViewModel> OpenVideo { get; }
        IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; }
        IObservable<TimeSpan> Seek { get; }
        MediaReferenceType? ReferenceType { get; }
        IMediaMarkerStyle Style { get; }
        bool Busy { get; }
        bool HasImage { get; }
        string ImagePath { get; }
        bool IsUnfocused { get; set; }
        string Label { get; }
        string Subtitle { get; }
        bool HasSubtitle { get; }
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
        ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; }

        void SetReferencesShowing(bool showing);
    }
}
