/*
 * A marker for a multimedia item that the source publication refers to, with its details resolved
 * through the mediator. Load fills in Label, ImagePath and HasImage. The label comes from the
 * multimedia entry, or from the mediator item's title when the entry has none. The image comes
 * from a linked multimedia in the publication, or else from the mediator item's image pack via the
 * remote image cache. GoToMarker builds a media key and pushes the resulting player through
 * OpenVideo. The reference-list, seek, image and publication members are inert: their observables
 * never emit, and their commands have a constant false canExecute.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.Jwpub.Entity;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Images;
using System.Reactive.Disposables;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Bradano.RenreRix.App.ViewModels.Player;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class MediatorReferenceMarkerViewModel : ReactiveObject, IDialogInteractionViewModel,
        IMediaMarkerViewModel, ISelectable
    {
        public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();

        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();

        public MediaReferenceType? ReferenceType { get; } = MediaReferenceType.None;

        [Reactive]
        public bool Busy { get; private set; }

        [Reactive]
        public bool HasImage { get; private set; }

        [Reactive]
        public string? ImagePath { get; private set; }

        public IMediaMarkerStyle Style { get; }

        public bool IsUnfocused { get; set; }

        [Reactive]
        public string Label { get; private set; } = string.Empty;

        public string Subtitle { get; }

        public bool HasSubtitle { get; }

        public TimeSpan Duration { get; }

        public TimeSpan Start { get; }

        public TimeSpan EndTransitionDuration { get; }

        public bool IsReference { get; } = true;

        public bool HasReferences { get; } 

        public IReferencesPreviewViewModel ReferencesPreview { get; }

        [Reactive]
        public bool Selected { get; set; }

        [Reactive]
        public bool SelectionEnabled { get; set; }

        /// <summary>
        /// Observable.Never gives subscribers no values and no completion, so nothing ever reacts
        /// to these streams.
        /// </summary>
        public IObservable<bool> ReferencesShowing { get; } = Observable.Never<bool>();

        public IObservable<IEnumerable<IMediaMarkerViewModel>> References { get; } = Observable.Never<IEnumerable<IMediaMarkerViewModel>>();

        public IObservable<IImageViewerViewModel> OpenImage { get; } = Observable.Never<IImageViewerViewModel>();

        public IObservable<IPublicationTocViewModel> OpenPublication { get; } = Observable.Never<IPublicationTocViewModel>();

        public IObservable<IPlayerViewModel> OpenVideo { get; }

        public IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; } = Observable.Never<IDownloadPublicationPromptViewModel>();

        public IObservable<TimeSpan> Seek { get; } = Observable.Never<TimeSpan>();

        /// <summary>
        /// Its canExecute is always false, so any control bound to this command stays disabled.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToggleShowReferences { get; } = ReactiveCommand.Create(
            () => { },
            Observable.Return(false)
        );

        public ReactiveCommand<Unit, Unit> GoToMarker { get; }

        public ReactiveCommand<Unit, Unit> Load { get; }

        /// <summary>
        /// The canExecute is constantly false, so bound controls stay disabled and never reach the
        /// throwing body.
        /// </summary>
        public ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; } = ReactiveCommand.Create<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel>(
            _ => throw new InvalidOperationException(),
            Observable.Return(false)
        );

        public MediatorReferenceMarkerViewModel(
            IPublication sourcePublication,
            Multimedia multimedia,
            IRenviniaMediator mediator,
            IPlayerViewModelGenerator playerGenerator,
            IMediaCollection mediaCollection,
            IRemoteImageCache imageResolver)
        {
            Load = ReactiveCommand.CreateFromObservable(() =>
            {
                // Defer delays the mediator query until something subscribes, and Take(1) keeps
                // only the first result. Replay(1).AutoConnect(1) shares that one lookup between
                // the title branch and the image branch. When the label is taken from the entry
                // and a linked multimedia exists, the query never runs.
                var mediaItem = Observable.Defer(() => mediator.FindMediaItem(multimedia).Take(1))
                                          .Replay(1)
                                          .AutoConnect(1);

                IObservable<string?> title;

                // With an empty label the title comes from the mediator. A null item gives a null
                // title, which becomes an empty Label below.
                if (string.IsNullOrEmpty(multimedia.Label))
                {
                    title = mediaItem.Select(mediatorItem => mediatorItem?.Title);
                }
                else
                {
                    title = Observable.Return(multimedia.Label);
                }

                // The title emits at most once, so the image step runs at most once. If the
                // mediator yields no item, the title completes without a value and Label,
                // ImagePath and HasImage keep their previous values.
                return title.Do(l => Label = l ?? string.Empty)
                            .SelectMany(_ =>
                            {
                                // An image linked within the publication wins over any remote
                                // image.
                                var linkMultimedia = sourcePublication.GetLinkMultimedia(multimedia);

                                if (linkMultimedia != null)
                                    return Observable.Return(sourcePublication.GetImagePath(linkMultimedia));

                                // The pack is searched in the order square, square full-size,
                                // wide, wide full-size. Because ?? skips only null, a square URL
                                // of "" stops the search there, and that empty string then yields
                                // a null image rather than falling through to the wide URLs.
                                return mediaItem.Select(item => item?.Images)
                                                .Select(imagePack => imagePack == null
                                                    ? null
                                                    : imagePack.SquareImageUrl ?? imagePack.SquareFullSizeImageUrl ?? imagePack.WideImageUrl ?? imagePack.WideFullSizeImageUrl)
                                                .SelectMany(
                                                    image => string.IsNullOrEmpty(image) ? Observable.Return(default(string)) : imageResolver.FetchImage(new Uri(image))
                                                );
                            })
                            .ObserveOn(RxApp.MainThreadScheduler)
                            .Do(image =>
                            {
                                // ObserveOn above makes these assignments on the main-thread
                                // scheduler. A null or blank path leaves HasImage false.
                                ImagePath = image;
                                HasImage = !string.IsNullOrWhiteSpace(image);
                            })
                            .Select(_ => Unit.Default);
            });

            // The Subject does not buffer, so a player created while OpenVideo has no subscriber
            // is lost. AsObservable keeps callers from pushing their own values.
            var navigate = new System.Reactive.Subjects.Subject<IPlayerViewModel>();

            OpenVideo = navigate.AsObservable();

            // Runs only while SelectionEnabled is false, per the canExecute below.
            GoToMarker = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    Busy = true;
                    try
                    {
                        var mediaKey = MediaKeys.GetMediaKeyBuilder(multimedia);
                        // The mediator issue date, when present, replaces the issue tag the
                        // builder derived.
                        mediaKey.IssueTagNumber = multimedia.GetMediatorIssueDate() ?? mediaKey.IssueTagNumber;

                        // Without a key symbol or a document ID, the command finishes and opens
                        // nothing.
                        if (!string.IsNullOrEmpty(mediaKey.KeySymbol) || mediaKey.MepsDocumentId != default)
                        {
                            // A locally installed media card is preferred. Otherwise the player is
                            // built from the remote reference, with this marker passed along.
                            if (await mediaCollection.GetMediaCardAsync(mediaKey) is Bradano.RenreRix.Meps.JWMedia.IMediaCard mediaCard)
                            {
                                // A null result from the generator emits nothing.
                                if (await playerGenerator.FromInstalledMediatorMedia(mediaCard) is IPlayerViewModel playerViewModel)
                                    navigate.OnNext(playerViewModel);
                            }
                            else
                            {
                                if (await playerGenerator.FromRemoteMultimediaReference(multimedia, this) is IPlayerViewModel playerViewModel)
                                    navigate.OnNext(playerViewModel);
                            }
                        }
                    }
                    finally
                    {
                        // Busy is reset also when an awaited call throws.
                        Busy = false;
                    }
                },
                this.WhenAnyValue(vm => vm.SelectionEnabled)
                    .Select(selectionMode => !selectionMode)
                );
        }

        public void SetReferencesShowing(bool showing)
        {
            throw new NotSupportedException();
        }
    }
}
