using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    /// <summary>
    /// One marker of a media timeline, which may list reference markers of its own.
    /// </summary>
    public interface IMediaMarkerViewModel
        : ISelectable
    {
        /// <summary>
        /// Emits an image viewer when the marker's image is to be opened.
        /// </summary>
        IObservable<Images.IImageViewerViewModel> OpenImage { get; }
        /// <summary>
        /// Null when the marker has no reference.
        /// </summary>
        MediaReferenceType? ReferenceType { get; }
        bool Busy { get; }
        bool HasImage { get; }
        string ImagePath { get; }
        /// <summary>
        /// Settable so the list can dim markers other than the one in focus.
        /// </summary>
        bool IsUnfocused { get; set; }
        string Label { get; }
        TimeSpan Duration { get; }
        /// <summary>
        /// Start is the marker's place in the media; Duration is its length from there.
        /// </summary>
        TimeSpan Start { get; }
        TimeSpan EndTransitionDuration { get; }
        bool IsReference { get; }
        /// <summary>
        /// IsReference marks a child marker; HasReferences marks a parent with children to show.
        /// </summary>
        bool HasReferences { get; }
        IObservable<bool> ReferencesShowing { get; }
        /// <summary>
        /// Child markers, shown while ReferencesShowing emits true.
        /// </summary>
        IObservable<IEnumerable<IMediaMarkerViewModel>> References { get; }
        ReactiveCommand<Unit, Unit> ToggleShowReferencesCommand { get; }
        ReactiveCommand<Unit, Unit> GoToMarkerCommand { get; }

        /// <summary>
        /// Sets the showing state directly, unlike the toggle command.
        /// </summary>
        void SetReferencesShowing(bool showing);
    }
}
