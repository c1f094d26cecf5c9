/*
 * Displays a marker that refers to another publication, built from an extract of the source
 * publication. The referenced publication is looked up once in the current catalog. A publication
 * card is then fetched under the catalog key symbol, or under the reference's undated symbol when
 * there is no catalog match. GoToMarker shows a not-in-catalog dialog when no card exists, or
 * builds a table of contents and sends it through OpenPublication. Load sets a 64x64 image from
 * the card, or from the catalog entry when no card exists. Most other marker members are fixed
 * values, streams that never emit, or commands disabled from the start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Meps.JWPub;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.References;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Jwpub.Entity;
using Unit = System.Reactive.Unit;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class PublicationReferenceMarkerViewModel : ReactiveObject, IDialogInteractionViewModel, IMediaMarkerViewModel, ISelectable
    {
        /// <summary>
        /// The constructor only wires the pipelines. No catalog or card lookup runs until
        /// GoToMarker or Load subscribes.
        /// </summary>
        public PublicationReferenceMarkerViewModel(Extract extract, IPublication sourcePublication, IPublicationCollection publicationCollection, ICatalogClient catalogClient, IInstallationTracker installer, IPublicationNavigationViewModelGenerator tocGenerator, IImageLocatorService imageLocator)
        {
            Inform = new Interaction<InformDialog, Unit>();
            Prompt = new Interaction<PromptDialog, PromptOption>();

            Label = extract.ParseTitleLabel();
            Subtitle = extract.ParseLocationLabel();

            RefPublication refPub = sourcePublication.GetRefPublication(extract);
            // navigate is private and exposed through AsObservable, so consumers of
            // OpenPublication can listen but cannot push values into it.
            Subject<IPublicationTocViewModel> navigate = new Subject<IPublicationTocViewModel>();
            OpenPublication = navigate.AsObservable();

            Subject<IDownloadPublicationPromptViewModel> promptDownload = new Subject<IDownloadPublicationPromptViewModel>();
            PromptDownload = promptDownload.AsObservable();

            // Take(1) means only the first catalog emitted is searched. Replay(1).AutoConnect()
            // connects on the first subscription and replays that single result, so GoToMarker,
            // Load and GetImagePath share one lookup. A failed match arrives as null.
            IObservable<ICatalogPublication> catalogPub = catalogClient.CurrentCatalog.Take(1)
                .SelectMany(catalog => catalog.FindPublication(refPub))
                .Replay(1)
                .AutoConnect();

            // This is not replayed, so every subscription, including the one inside OpenToc, calls
            // GetPublicationCardAsync again. With no catalog match, the key becomes the
            // reference's language index, its undated symbol and its issue tag.
            var pubCard = catalogPub
                .Select(pub => pub?.KeySymbol ?? refPub.UndatedSymbol)
                .SelectMany(symbol => publicationCollection.GetPublicationCardAsync(new PublicationKey(refPub.MepsLanguageIndex, symbol, refPub.IssueTagNumber)));

            GoToMarker = ReactiveCommand.CreateFromObservable(() =>
            {
                // Busy is cleared in Finally, so it resets whether the pipeline yields a result,
                // errors or completes empty.
                Busy = true;
                // Take(1) ends the command after its first outcome, whichever branch produced it.
                // ObserveOn delivers that outcome to the main thread.
                return pubCard.SelectMany(card =>
                {
                    // A null card leads to the NotInCatalog dialog. catalogPub only delays the
                    // dialog until the lookup finishes, and its value is ignored.
                    if (card == null)
                    {
                        return catalogPub.SelectMany(pub => Inform.Handle(InformDialog.NotInCatalog));
                    }
                    else
                    {
                        return OpenToc();
                    }
                })
                .Take(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Finally(() => Busy = false)
                .Select(_ => Unit.Default);
            });

            // This requests the card again, builds the table of contents from it, and emits the
            // result through navigate on the main thread.
            IObservable<Unit> OpenToc()
            {
                return pubCard
                    .SelectMany(card => tocGenerator.CreateToc(card))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Do(vm => navigate.OnNext(vm))
                    .Select(_ => Unit.Default);
            }

            // Only the first path is used. A null or empty path sets HasImage to false instead of
            // raising an error.
            Load = ReactiveCommand.CreateFromObservable(() => pubCard
                .SelectMany(card => GetImagePath(card))
                .Take(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(image =>
                {
                    ImagePath = image;
                    HasImage = !string.IsNullOrEmpty(image);
                })
                .Select(image => Unit.Default));

            // The card takes precedence. Without a card, the catalog entry supplies the image, and
            // when that is also null a null path is emitted.
            IObservable<string> GetImagePath(IPublicationCard card)
            {
                if (card != null)
                {
                    return imageLocator.LocateImage(card, new SizeF(64f, 64f));
                }
                return catalogPub.SelectMany(pub =>
                {
                    if (pub == null) return Observable.Return(default(string));
                    return imageLocator.LocateImage(pub, new SizeF(64f, 64f));
                });
            }
        }

        public Interaction<InformDialog, Unit> Inform { get; }
        public Interaction<PromptDialog, PromptOption> Prompt { get; }
        /// <summary>
        /// The value is fixed, because this marker always represents a cross reference.
        /// </summary>
        public MediaReferenceType? ReferenceType { get; } = MediaReferenceType.CrossReference;

        [Reactive]
        public bool Busy { get; private set; }
        [Reactive]
        public bool HasImage { get; private set; }
        [Reactive]
        public string ImagePath { get; private set; }
        public IMediaMarkerStyle Style { get; }
        public bool IsUnfocused { get; set; }
        public string Label { get; }
        public string Subtitle { get; }
        public bool HasSubtitle { get; } = true;
        public TimeSpan Duration { get; }
        public TimeSpan Start { get; }
        public TimeSpan EndTransitionDuration { get; }
        public bool IsReference { get; } = true;
        public bool HasReferences { get; }
        public Bradano.RenreRix.App.Player.Markers.IReferencesPreviewViewModel ReferencesPreview { get; }
        [Reactive]
        public bool Selected { get; set; }
        [Reactive]
        public bool SelectionEnabled { get; set; }
        /// <summary>
        /// These streams never emit or complete, so subscribers simply hear nothing for navigation
        /// kinds this marker does not offer.
        /// </summary>
        public IObservable<bool> ReferencesShowing { get; } = Observable.Never<bool>();
        public IObservable<IEnumerable<IMediaMarkerViewModel>> References { get; } = Observable.Never<IEnumerable<IMediaMarkerViewModel>>();
        public IObservable<IImageViewerViewModel> OpenImage { get; } = Observable.Never<IImageViewerViewModel>();
        public IObservable<IPublicationTocViewModel> OpenPublication { get; }
        public IObservable<IPlayerViewModel> OpenVideo { get; } = Observable.Never<IPlayerViewModel>();
        public IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; }
        public IObservable<System.TimeSpan> Seek { get; } = Observable.Never<TimeSpan>();

        /// <summary>
        /// With canExecute fixed at false, the command is disabled from the start. ShareLink below
        /// is set up the same way.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToggleShowReferences { get; } = ReactiveCommand.Create(() => { }, Observable.Return(false));
        public ReactiveCommand<Unit, Unit> GoToMarker { get; }
        public ReactiveCommand<Unit, Unit> Load { get; }
        public ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; } = ReactiveCommand.Create<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel>(_ => throw new InvalidOperationException(), Observable.Return(false));
        /// <summary>
        /// This marker never shows references, so changing their visibility is rejected.
        /// </summary>
        public void SetReferencesShowing(bool showing) => throw new NotSupportedException();
    }
}
