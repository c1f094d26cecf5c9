/*
 * Represents a link from a marker to another publication document. The link is turned into a
 * label, and the linked document's image serves as the thumbnail. GoToMarker asks the player
 * generator for a player view model and pushes it out through OpenVideo. The command is disabled
 * while SelectionEnabled is true, and Busy is raised during the call. Load resolves the linked
 * document and its image and sets ImagePath and HasImage, doing nothing when either lookup comes
 * back null. The other navigation streams never emit, and the timing members stay at their default
 * of zero.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.Services.References;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.Jwpub.Entity;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class InternalLinkReferenceMarkerViewModel : ReactiveObject, IDialogInteractionViewModel, IMediaMarkerViewModel
    {
        public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();
        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();

        [Reactive] public bool Busy { get; private set; }
        [Reactive] public bool HasImage { get; private set; }
        [Reactive] public string ImagePath { get; private set; }

        public IMediaMarkerStyle Style { get; }

        public InternalLinkReferenceMarkerViewModel(IPublication publication, InternalLink link, IPlayerViewModelGenerator playerGenerator)
        {
            Label = ReferenceFormatting.ParseTitleLabel(link);

            // The subject passes players from GoToMarker to OpenVideo, and AsObservable keeps
            // outside code from pushing into it.
            Subject<IPlayerViewModel> navigate = new Subject<IPlayerViewModel>();
            OpenVideo = navigate.AsObservable();

            GoToMarker = ReactiveCommand.CreateFromTask(
                async () => {
                    // Busy is reset however FromInternalLink ends, also when it throws.
                    Busy = true;
                    try
                    {
                        var playlist = await playerGenerator.FromInternalLink(publication, link, this);
                        // A null result from the generator means there is nothing to open, so
                        // nothing is emitted and the run ends quietly.
                        if (playlist != null)
                            navigate.OnNext(playlist);
                    }
                    finally
                    {
                        Busy = false;
                    }
                },
                this
                .WhenAnyValue(vm => vm.SelectionEnabled)
                .Select(selectionMode => !selectionMode));

            // Load runs synchronously. It looks up the document by the link's MepsDocumentId and
            // then the document's Image multimedia.
            Load = ReactiveCommand.Create(() => {
                var document = publication.GetDocument(link.MepsDocumentId);

                // If the document or its image is missing, ImagePath and HasImage keep whatever
                // values they had before.
                if (document is null)
                    return;

                var media = publication.FindMultimediaForDocument(document, MajorMediaType.Image);

                if (media is null)
                    return;

                // ImagePath is set before HasImage, so a view reacting to HasImage already finds
                // the path in place.
                ImagePath = publication.GetImagePath(media);
                HasImage = true;
            });
        }

        public ReactiveCommand<Unit, Unit> Load { get; }

        public IObservable<IPlayerViewModel> OpenVideo { get; }
        /// <summary>
        /// These timing members are never assigned, so they read as TimeSpan.Zero rather than
        /// throwing as they do in the image marker.
        /// </summary>
        public TimeSpan Duration { get; }
        public TimeSpan Start { get; }
        public TimeSpan EndTransitionDuration { get; }


        public bool IsUnfocused { get; set; }
        public bool IsReference { get; } = true;

        /// <summary>
        /// The can-execute stream is constantly false, so the references toggle reports that it can
        /// never run.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToggleShowReferences { get; } = ReactiveCommand.Create(() => { }, Observable.Return(false));

        public string Label { get; }
        public string Subtitle { get; }
        public bool HasSubtitle { get; }

        public bool HasReferences { get; }
        public IReferencesPreviewViewModel ReferencesPreview { get; }
        /// <summary>
        /// The Link type is what sets this marker apart from image references when a preview
        /// filters on ReferenceType.
        /// </summary>
        public MediaReferenceType? ReferenceType { get; } = MediaReferenceType.Link;

        [Reactive]
        public bool Selected { get; set; }

        [Reactive]
        public bool SelectionEnabled { get; set; }

        public ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; } = ReactiveCommand.Create<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel>(
            _ => throw new InvalidOperationException(),
            Observable.Return(false));

        public IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; } = Observable.Never<IDownloadPublicationPromptViewModel>();

        public IObservable<IImageViewerViewModel> OpenImage { get; } = Observable.Never<IImageViewerViewModel>();
        public IObservable<IPublicationTocViewModel> OpenPublication { get; } = Observable.Never<IPublicationTocViewModel>();
        public IObservable<TimeSpan> Seek { get; } = Observable.Never<TimeSpan>();
        public IObservable<bool> ReferencesShowing { get; } = Observable.Never<bool>();
        /// <summary>
        /// References never emits here, so a subscriber waiting for the list receives nothing, not
        /// even an empty sequence.
        /// </summary>
        public IObservable<IEnumerable<IMediaMarkerViewModel>> References { get; } = Observable.Never<IEnumerable<IMediaMarkerViewModel>>();
        public ReactiveCommand<Unit, Unit> GoToMarker { get; }
        /// <summary>
        /// Calling this throws NotSupportedException, whatever value is passed.
        /// </summary>
        public void SetReferencesShowing(bool showing) => throw new NotSupportedException();
    }
}
