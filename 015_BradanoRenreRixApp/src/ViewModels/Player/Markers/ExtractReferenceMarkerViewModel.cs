using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.References;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Catalog;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    /// <summary>
    /// Timeline marker for an excerpt that lives in another publication. It has no seek position or
    /// nested references of its own; it only opens the excerpt's video and shows a thumbnail.
    /// </summary>
    public sealed class ExtractReferenceMarkerViewModel : ReactiveObject, IDialogInteractionViewModel, IMediaMarkerViewModel
    {
        public ExtractReferenceMarkerViewModel(
            Extract extract,
            IPublication sourcePublication,
            IPublicationCollection publicationCollection,
            IMediaCollection mediaCollection,
            ICatalogClient catalogClient,
            IPlayerViewModelGenerator playerGenerator,
            IImageLocatorService imageLocator)
        {
            //
            // Setup interactions
            //
            Inform = new Interaction<InformDialog, Unit>();
            Prompt = new Interaction<PromptDialog, PromptOption>();

            //
            // Initialize
            //
            ReferenceType = MediaReferenceType.ExtractReference;
            // Title and location text are taken from the excerpt once, at construction, and never
            // change.
            Label = ReferenceFormatting.ParseTitleLabel(extract);
            Subtitle = ReferenceFormatting.ParseLocationLabel(extract);
            HasSubtitle = true;
            IsReference = true;

            //
            // Open
            //
            var navigate = new Subject<IPlayerViewModel>();
            // Subscribers only see the read-only side; OpenVideoAsync is the only caller that
            // pushes a player into the subject.
            OpenVideo = navigate.AsObservable();

            //
            // Technical
            //
            PromptDownload = Observable.Never<IDownloadPublicationPromptViewModel>();

            //
            // References
            //
            ReferencesShowing = Observable.Never<bool>();
            // These streams never emit, because this marker offers no images, publication view,
            // references or seek target of its own.
            References = Observable.Never<IEnumerable<IMediaMarkerViewModel>>();

            OpenImage = Observable.Never<IImageViewerViewModel>();
            OpenPublication = Observable.Never<IPublicationTocViewModel>();

            //
            // Seek
            //
            Seek = Observable.Never<TimeSpan>();

            //
            // Load target
            //
            var targetPub = Observable
                .FromAsync(() => publicationCollection.GetPublicationCardsContainingDocumentAsync((int)extract.RefMepsDocumentId))
                .Where(cards => cards.Any())
                .Select(cards =>
                {
                    // Default to source language
                    var targetLanguage = (MepsLanguageIndex)sourcePublication.GetRefPublication(extract).MepsLanguageIndex;

                    // Only a card in the language of the referenced publication is accepted; if
                    // none matches, the sequence is empty rather than falling back to another
                    // language.
                    var targetPubCard = cards
                        .FirstOrDefault(card => card.PublicationKey.MepsLanguage == (int)targetLanguage);

                    if (targetPubCard is null)
                    {
                        return null;
                    }

                    return targetPubCard;
                })
                .Where(targetPubCard => targetPubCard != null)
                .SelectMany(targetPubCard => publicationCollection.OpenPublicationAsync(targetPubCard.PublicationKey))
                .DefaultIfEmpty()
                .Replay(1)
                .AutoConnect(1);

            async Task OpenVideoAsync(IObserver<IPlayerViewModel> observer)
            {
                // Busy covers the whole lookup, including the shared target-publication load if it
                // has not completed yet.
                Busy = true;
                try
                {
                    // Awaiting an observable yields its last value. The trailing DefaultIfEmpty turns
                    // "nothing found" into null instead of an exception from awaiting an empty
                    // sequence.
                    var playerLoad = await targetPub
                        .OfNonnullType<IPublication>()
                        .SelectMany(async pub =>
                        {
                            // With no video key for the referenced document there is nothing installed
                            // to play, so null sends the flow to the remote fallback below.
                            var key = pub.GetMediaKey((int)extract.RefMepsDocumentId, MediaType.Video);
                            if (key is null)
                            {
                                return null;
                            }

                            // A media card means the video is installed, so the player is built from
                            // that card.
                            var card = await mediaCollection.GetMediaCardAsync(key);
                            if (card is not null)
                            {
                                return await playerGenerator.FromInstalledExtract(pub, card, extract);
                            }

                            return await playerGenerator.FromInstalledExtract(pub, extract, this);
                        })
                        .DefaultIfEmpty()
                        .SelectMany(localPlayer =>
                        {
                            // A null here comes either from the steps above or from DefaultIfEmpty
                            // when the target publication was never found. Both cases try the remote
                            // excerpt instead.
                            if (localPlayer is not null)
                            {
                                return Observable.Return(localPlayer);
                            }

                            return playerGenerator.FromRemoteExtract(sourcePublication, extract, this).ToObservable();
                        })
                        .Where(player => player is not null)
                        .Do(async player => await player.LoadAndFocus())
                        .DefaultIfEmpty();

                    // Null means neither an installed nor a remote player could be produced, so no
                    // navigation is emitted.
                    if (playerLoad != null)
                    {
                        observer.OnNext(playerLoad);
                    }
                }
                finally
                {
                    Busy = false;
                }
            }

            // The command is disabled while selection mode is on, so tapping a marker to select it
            // does not also open the video.
            GoToMarker = ReactiveCommand.CreateFromTask(() => OpenVideoAsync(navigate), this.WhenAnyValue(vm => vm.SelectionEnabled).Select(selectionMode => !selectionMode));

            ShareLink = ReactiveCommand.Create<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel>(
                e => throw new InvalidOperationException(),
                Observable.Return(false));

            //
            // Create command to load the image
            //
            Load = ReactiveCommand.CreateFromObservable(() => targetPub
                .OfNonnullType<IPublication>()
                .SelectMany(pub =>
                {
                    // A tile image specific to the referenced document takes priority over the
                    // publication-level image.
                    if (pub.GetVideoDocumentTileImages().TryGetValue(extract.RefMepsDocumentId, out var image))
                    {
                        return Observable.Return(pub.GetImagePath(image));
                    }

                    // 64x64 matches the size requested in the catalog fallback below, so both
                    // paths ask for the same thumbnail size.
                    return imageLocator.LocateImage(pub.PublicationCard, new System.Drawing.SizeF(64f, 64f));
                })
                .DefaultIfEmpty()
                .SelectMany(image =>
                {
                    // An empty result means the target publication had no usable image or was
                    // never opened. The catalog entry for the referenced publication is then
                    // tried, using only the first catalog emitted.
                    if (string.IsNullOrEmpty(image))
                    {
                        return catalogClient.CurrentCatalog
                            .SelectMany(c => c.FindPublication(sourcePublication.GetRefPublication(extract)))
                            .Take(1)
                            .SelectMany(catalogPub => imageLocator.LocateImage(catalogPub, new System.Drawing.SizeF(64f, 64f)));
                    }

                    return Observable.Return(image);
                })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(image =>
                {
                    // A missing image or a generic tile is replaced by the gray image for the
                    // referenced publication's type. This can itself be null when the type string
                    // is not recognised. This runs after ObserveOn so the bound properties change
                    // on the UI thread.
                    this.ImagePath = string.IsNullOrEmpty(image) || ImageLocatorService.IsGenericTile(Path.GetFileName(image))
                        ? PublicationType.FromString(sourcePublication.GetRefPublication(extract).PublicationType)?.GetPubTypeImage("_gray")
                        : image;
                    // Set even when ImagePath ended up null, so it marks "resolution finished"
                    // rather than "an image exists".
                    this.HasImage = true;
                })
                .Select(_ => Unit.Default));
        }

        #region Implementations

        public Interaction<InformDialog, Unit> Inform { get; }

        public Interaction<PromptDialog, PromptOption> Prompt { get; }

        public MediaReferenceType? ReferenceType { get; }

        #endregion

        #region Properties

        /// <summary>
        /// Returns true while the referenced video is being opened.
        /// </summary>
        [Reactive]
        public bool Busy { get; private set; }

        /// <summary>
        /// Returns true once <see cref="ImagePath"/> has been resolved.
        /// </summary>
        [Reactive]
        public bool HasImage { get; private set; }

        /// <summary>
        /// Path to the image that is displayed in references.
        /// </summary>
        [Reactive]
        public string ImagePath { get; private set; }

        /// <summary>
        /// Style for the marker.
        /// </summary>
        public IMediaMarkerStyle Style { get; }

        /// <summary>
        /// When true, the markers on the timeline should be unfocused to aid in perception of its selection.
        /// </summary>
        public bool IsUnfocused { get; set; }

        #endregion

        #region Readonly Observed Properties

        /// <summary>
        /// Display label for the reference.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Display subtitle.
        /// </summary>
        public string Subtitle { get; }

        /// <summary>
        /// Returns true when a subtitle is shown in references.
        /// </summary>
        public bool HasSubtitle { get; }

        /// <summary>
        /// Returns the duration of the marker.
        /// </summary>
        public TimeSpan Duration { get; }

        /// <summary>
        /// Returns the start time of the marker.
        /// </summary>
        public TimeSpan Start { get; }

        /// <summary>
        /// Duration of the fade out transition to this marker.
        /// </summary>
        public TimeSpan EndTransitionDuration { get; }

        /// <summary>
        /// Determines whether or not this marker is a reference.
        /// Not all references can get <see cref="ReferenceType"/>
        /// </summary>
        public bool IsReference { get; }

        /// <summary>
        /// Determines whether a marker has references.
        /// </summary>
        public bool HasReferences { get; }

        /// <summary>
        /// Model for generating previews.
        /// </summary>
        public IReferencesPreviewViewModel ReferencesPreview { get; }

        /// <summary>
        /// Determines whether this marker is selected or not.
        /// </summary>
        [Reactive]
        public bool Selected { get; set; }

        /// <summary>
        /// Determines whether or not this item is eligible or ineligible for selection.
        /// </summary>
        [Reactive]
        public bool SelectionEnabled { get; set; }

        #endregion

        #region Dialogs

        /// <summary>
        /// Prompts to download the publication.
        /// </summary>
        public IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; }

        /// <summary>
        /// Returns true when references are being shown.
        /// </summary>
        public IObservable<bool> ReferencesShowing { get; }

        /// <summary>
        /// Shows bibliographic or glossary references of this reference.
        /// </summary>
        public IObservable<IEnumerable<IMediaMarkerViewModel>> References { get; }

        /// <summary>
        /// Returns an observer that emits when an image should be opened for this <see cref="IMediaMarkerViewModel"/>.
        /// </summary>
        public IObservable<IImageViewerViewModel> OpenImage { get; }

        /// <summary>
        /// Returns an observer that opens the source <see cref="Bradano.Meps.RenreRix.Catalog.ICatalogPublication"/> of a <see cref="ISubtitleMarkerViewModel"/>
        /// </summary>
        public IObservable<IPublicationTocViewModel> OpenPublication { get; }

        /// <summary>
        /// Returns an observer that gets emitted when a video should be opened.
        /// </summary>
        public IObservable<IPlayerViewModel> OpenVideo { get; }

        /// <summary>
        /// Returns an observer that seeks the player to this reference when subscribed.
        /// </summary>
        public IObservable<TimeSpan> Seek { get; }

        #endregion

        #region Commands

        /// <summary>
        /// Toggles whether to show references or not.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToggleShowReferences { get; }

        /// <summary>
        /// Goes to the marker.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GoToMarker { get; }

        /// <summary>
        /// Command to load the marker image.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Load { get; }

        /// <summary>
        /// Command to create a share link prompt.
        /// </summary>
        public ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; }
        #endregion

        #region Methods

        /// <summary>
        /// Sets whether or not the references are showing.
        /// </summary>
        /// <param name="showing"></param>
        public void SetReferencesShowing(bool showing)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
