using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Validation;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

using static Validation.Requires;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    /// <summary>
    /// Represents a reference within a media marker.
    /// </summary>
    public sealed class MediaReferenceMarkerViewModel : ReactiveObject, IDialogInteractionViewModel, IMediaMarkerViewModel, ISelectable
    {
        /// <summary>
        /// Private so that instances come only from the factory methods, which supply the navigate
        /// delegate and the matching open stream together.
        /// </summary>
        MediaReferenceMarkerViewModel(
            string title,
            string subtitle, 
            MediaReferenceType referenceType,
            Func<IDialogInteractionViewModel, Task> navigate,
            IObservable<IPlayerViewModel> navigateToPlayer = null,
            IObservable<IImageViewerViewModel> navigateToImage = null)
        {
            Label = title;
            Subtitle = subtitle;
            HasSubtitle = !string.IsNullOrEmpty(subtitle);
            ReferenceType = referenceType;
            // Missing streams become never-firing observables, so subscribers need no null checks
            // and simply see nothing for kinds this marker does not open.
            OpenVideo = navigateToPlayer ?? Observable.Never<IPlayerViewModel>();
            OpenImage = navigateToImage ?? Observable.Never<IImageViewerViewModel>();
            // The command can run only while selection mode is off, so tapping a marker during
            // drag and drop selection does not navigate.
            GoToMarker = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    // Busy is reset however navigate ends, also when it throws.
                    Busy = true;
                    try
                    {
                        // The marker passes itself as the dialog interaction view model, so any
                        // dialogs raised while navigating go through its Inform and Prompt
                        // interactions.
                        await navigate(this);
                    }
                    finally
                    {
                        Busy = false;
                    }
                },
                this
                    .WhenAnyValue(vm => vm.SelectionEnabled)
                    .Select(selectionMode => !selectionMode));
        }

        /// <summary>
        /// Path to the marker image if it has one, else <c>null</c>.
        /// </summary>
        public string ImagePath { get; }

        /// <summary>
        /// Gets whether there is an image associated with this marker.
        /// </summary>
        public bool HasImage { get; }
        public IMediaMarkerStyle Style { get; }

        /// <summary>
        /// <c>true</c> if the view model is currently busy navigating
        /// and should probably not be seen as interactable, else <c>false</c>.
        /// </summary>
        [Reactive]
        public bool Busy { get; private set; }

        /// <summary>
        /// <c>true</c> if another marker is currently focused and this marker is respectfully
        /// unfocused, else <c>false</c>.
        /// </summary>
        [Reactive]
        public bool IsUnfocused { get; set; }

        /// <summary>
        /// <c>true</c> if the marker is selected for drag/drop from the marker horizontal list,
        /// else <c>false</c>.
        /// </summary>
        [Reactive]
        public bool Selected { get; set; }

        /// <summary>
        /// <c>true</c> if the marker is in selection mode for drag/drop from the marker horizontal list,
        /// else <c>false</c>.
        /// </summary>
        [Reactive]
        public bool SelectionEnabled { get; set; }

        /// <summary>
        /// Notifies when the image viewer should be opened.
        /// </summary>
        public IObservable<IImageViewerViewModel> OpenImage { get; }

        /// <summary>
        /// Notifies when the video view should be opened.
        /// </summary>
        public IObservable<IPlayerViewModel> OpenVideo { get; }

        /// <summary>
        /// Gets the label of the marker.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Gets the subtitle of the marker.
        /// </summary>
        public string Subtitle { get; }

        /// <summary>
        /// Gets whether the marker has a subtitle or not.
        /// </summary>
        public bool HasSubtitle { get; }

        /// <summary>
        /// Gets the duration this marker will show during playback of an edition.
        /// A value of <see cref="TimeSpan.Zero"/> indicates that there is no
        /// length associated with this marker. Always <see cref="TimeSpan.Zero"/>
        /// for reference markers.
        /// </summary>
        public TimeSpan Duration => default;

        /// <summary>
        /// Gets the start of the part of an edition's media to which this marker navigates.
        /// Always <see cref="TimeSpan.Zero"/> for reference markers.
        /// </summary>
        public TimeSpan Start => default;

        /// <summary>
        /// Gets the duration of the transition at the end of this marker.
        /// Only relevant for jwpub item markers.
        /// </summary>
        public TimeSpan EndTransitionDuration =>
            throw new InvalidOperationException("Does not represent a video marker.");

        /// <summary>
        /// <c>true</c> if the marker represents a reference, else <c>false</c>.
        /// </summary>
        public bool IsReference => true;

        /// <summary>
        /// Gets the kind of reference.
        /// </summary>
        public MediaReferenceType? ReferenceType { get; }

        /// <summary>
        /// <c>true</c> if the marker has references to show other markers, else <c>false</c>.
        /// </summary>
        public bool HasReferences => false;

        /// <summary>
        /// View model that holds the direct references of this marker.
        /// </summary>
        public IReferencesPreviewViewModel ReferencesPreview { get; }

        /// <summary>
        /// Notifies when the <see cref="ReferencesPreview"/> should be shown or hidden.
        /// </summary>
        public IObservable<bool> ReferencesShowing => Observable.Never<bool>();

        /// <summary>
        /// Notifies media markers referenced by this one or
        /// at least one empty collection if not.
        /// </summary>
        public IObservable<IEnumerable<IMediaMarkerViewModel>> References =>
            Observable.Return(Enumerable.Empty<IMediaMarkerViewModel>());

        /// <summary>
        /// Reference markers have no references to toggle, so reading this property always throws.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToggleShowReferences =>
            throw new NotImplementedException();

        public ReactiveCommand<Unit, Unit> GoToMarker { get; }

        /// <summary>
        /// Communicates with the user in the underlying interaction view model.
        /// </summary>
        public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();

        /// <summary>
        /// Prompts the user for a choice through the underlying interaction view model.
        /// </summary>
        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();

        /// <summary>
        /// Reference markers never open a publication, seek or prompt a download, so these streams
        /// never fire.
        /// </summary>
        public IObservable<IPublicationTocViewModel> OpenPublication { get; } = Observable.Never<IPublicationTocViewModel>();

        public IObservable<TimeSpan> Seek { get; } = Observable.Never<TimeSpan>();

        public IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; } = Observable.Never<IDownloadPublicationPromptViewModel>();

        /// <summary>
        /// Nothing needs loading for a reference marker; the command completes at once with no
        /// effect.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Load { get; } =
            ReactiveCommand.Create(() => Unit.Default);

        /// <summary>
        /// The command is permanently disabled by its always-false condition, so the throwing body
        /// should never run.
        /// </summary>
        public ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; } =
            ReactiveCommand.Create<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel>(_ => throw new InvalidOperationException(), Observable.Return(false));
        #region Creation

        /// <summary>
        /// Builds a marker that opens a referenced video, with no image and no time range.
        /// </summary>
        public static MediaReferenceMarkerViewModel ForVideoReference(
            string title,
            string subtitle,
            Func<IDialogInteractionViewModel, Task<IPlayerViewModel>> getPlayerViewModel)
        {
            // The subject links the navigate delegate to OpenVideo: a player produced by
            // navigation is pushed here and appears on OpenVideo.
            var navigateSubject = new Subject<IPlayerViewModel>();

            return new MediaReferenceMarkerViewModel(
                title,
                subtitle,
                MediaReferenceType.Video,
                async interactions =>
                {
                    var player = await getPlayerViewModel(interactions);
                    // A null player, for example when the user cancels or no player can be made,
                    // opens nothing and is not emitted.
                    if(player != null)
                    {
                        navigateSubject.OnNext(player);
                    }
                    
                },
                navigateToPlayer: navigateSubject.AsObservable());
        }

        #endregion

        /// <summary>
        /// Reference markers have no references preview, so this always throws.
        /// </summary>
        public void SetReferencesShowing(bool showing)
        {
            throw new NotImplementedException();
        }

    }
}
