/*
 * Builds a publication's table of contents for display: it opens the publication, turns its
 * top-level view items into section view models, and loads a hero image sized to the screen. The
 * static CreateAsync factory is the only way in, since the constructor is private: it fills any
 * missing service from the service locator, then awaits InitializeAsync so the section, hero-image
 * and update flags are set before the caller sees the object. User actions go through ReactiveUI
 * interactions that a view must handle: Inform and Prompt for dialogs, DownloadAll for a
 * resolution menu, and LanguageSelector for picking another language. Choosing a language builds a
 * new table of contents and pushes it to NavigateTo subscribers.
 */
using CommonServiceLocator;
using FFImageLoading.Cache;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.Forms.Services.FileBrokerage;
using Bradano.RenreRix.Forms.Services.Gatekeeper;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Websites;
using Bradano.RenreRix.Forms.Views;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWMedia;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Validation;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Abstractions;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    /// <summary>
    /// Adds no members of its own; it gives views and navigation a type for a collection of
    /// publication sections.
    /// </summary>
    public interface IPublicationTocViewModel : ICollectionViewModel<IPubSectionViewModel>
    {
    }

    /// <summary>
    /// Sections are the child view models, and SelectedChild, CurrentPosition and Disposables come
    /// from the collection base; CacheType keeps hero images in the memory cache only.
    /// </summary>
    public class PublicationTocViewModel:
        CollectionViewModelBase<IPubSectionViewModel>,
        IPublicationTocViewModel,
        IImageLoadable,
        IDialogInteractionViewModel,
        IGatekeeperClient,
        INavigateTo<IPublicationTocViewModel>
    {
        /// <summary>
        /// The opened publication; its view items, card and key drive titles, sections, media
        /// queries and the language selector.
        /// </summary>
        readonly IPublication _publication;

        readonly ILibraryItemService _libraryItemService;
        readonly IMediaSideloader _mediaSideloader;
        readonly IMediaCollection _mediaCollection;
        readonly ILibraryInstallationService _libraryInstallationService;
        readonly IPubMediaClient _pubMediaClient;
        readonly Prism.Events.IEventAggregator _eventAggregator;
        readonly Plugin.Connectivity.Abstractions.IConnectivity _connectivity;
        readonly IMepsUnit _mepsUnit;
        /// <summary>
        /// Carries the table of contents built for a newly chosen language; it is exposed read-only
        /// through the explicit NavigateTo member at the end of the class.
        /// </summary>
        readonly Subject<IPublicationTocViewModel> _navigateSubject;

        private PublicationTocViewModel(
            IPublication publication,
            IImageLocatorService imageLocatorService,
            ILibraryItemService libraryItemService,
            IMediaSideloader mediaSideloader,
            IMediaCollection mediaCollection,
            ILibraryInstallationService libraryInstallationService,
            IPubMediaClient pubMediaClient,
            Prism.Events.IEventAggregator eventAggregator,
            Plugin.Connectivity.Abstractions.IConnectivity connectivity,
            IMepsUnit mepsUnit)
        {
            Requires.NotNull(publication, nameof(publication));
            Requires.NotNull(imageLocatorService, nameof(imageLocatorService));
            Requires.NotNull(libraryItemService, nameof(libraryItemService));
            Requires.NotNull(mediaSideloader, nameof(mediaSideloader));
            Requires.NotNull(mediaCollection, nameof(mediaCollection));
            Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Requires.NotNull(connectivity, nameof(connectivity));
            Requires.NotNull(mepsUnit, nameof(mepsUnit));

            _publication = publication;

            _imageLocatorService = imageLocatorService;
            _libraryItemService = libraryItemService;
            _mediaSideloader = mediaSideloader;
            _mediaCollection = mediaCollection;
            _libraryInstallationService = libraryInstallationService;
            _pubMediaClient = pubMediaClient;
            _eventAggregator = eventAggregator;
            _connectivity = connectivity;
            _mepsUnit = mepsUnit;

            _navigateSubject = new Subject<IPublicationTocViewModel>();

            var key = publication.PublicationKey;
            var card = publication.PublicationCard;
            // A nonzero issue tag together with issue properties marks a dated issue, whose issue
            // title is then used for both titles; otherwise Title takes the card's undated
            // reference title and HeroTitle the card's plain title.
            var embodiment = key.IssueTagNumber != 0 && card.IssueProperties != null;
            PublicationKey = key;
            Title = embodiment ? card.IssueProperties.Title : card.UndatedReferenceTitle;
            HeroTitle = embodiment ? card.IssueProperties.Title : card.Title;

            Inform = new Interaction<InformDialog, Unit>();
            Prompt = new Interaction<PromptDialog, PromptOption>();

            DownloadAll = new Interaction<IEnumerable<Library.NextGen.LibraryItemMenuOutput>, Library.NextGen.LibraryItemMenuOutput>();
            LanguageSelector = new Interaction<PublicationLanguageSelectorViewModel, Library.NextGen.LibraryItemMenuOutput>();

            // SelectedChild is read when the command runs, so the download menu always covers
            // whichever section is current at that moment.
            ShowDownloadAll = ReactiveCommand.CreateFromTask(() => ShowDownloadAllAsync(SelectedChild));
            ShowLanguageSelector = ReactiveCommand.CreateFromTask(ShowLanguageSelectorAsync);
        }

        async Task InitializeAsync()
        {
            // Skip(1).Any() is true only when there are at least two root items (parent id -1),
            // without counting all of them.
            HasMultipleSections = _publication.GetPublicationViewItems().Where(item => item.ParentPublicationViewItemId == -1).Skip(1).Any();
            HasHeroImage = await _imageLocatorService.CheckHasImageTypeAsync(_publication.PublicationCard, ImageType.Illustration).ConfigureAwait(false);
            HasPendingUpdate = await _libraryItemService.GetHasPendingUpdateAsync(_publication.PublicationKey, true).ConfigureAwait(false);
        }

        public IPublicationKey PublicationKey { get; }
        public string Title { get; }

        public bool HasMultipleSections { get; private set; }
        public bool HasHeroImage { get; private set; }
        public bool HasPendingUpdate { get; private set; }

        public string HeroTitle { get; }

        [Reactive] public double HeroImageHeight { get; private set; }

        public void RefreshHeroImage(double width, double height)
        {
            // The hero is half the width tall when the area is portrait and a third of it
            // otherwise: width 300 and height 600 give 150, width 900 and height 400 give 300. The
            // height parameter is overwritten so the image request below uses the computed height.
            HeroImageHeight = height = width / ((height > width) ? (2) : (3));
            var desiredLogicalSize = new SizeF((float)width, (float)height);

            // The image is located once; a default result sets nothing, Concat flattens the loaded
            // image source, and the property is set on the main thread, falling back to the
            // invalid-image source on a null result or any error.
            Observable.FromAsync(() => _imageLocatorService.LocateImageAsync(_publication.PublicationCard, desiredLogicalSize))
            .Take(1)
            .Where(file => file != default)
            .Select(file => this.LoadImageSource(file))
            .Concat()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe
            (
                img => ImageSource = img ?? this.InvalidImageSource(),
                ex => ImageSource = this.InvalidImageSource()
            );
        }

        [Reactive] public ImageSource ImageSource { get; private set; }
        public CacheType CacheType => CacheType.Memory;

        public Interaction<InformDialog, Unit> Inform { get; }
        public Interaction<PromptDialog, PromptOption> Prompt { get; }
        public Interaction<IEnumerable<Library.NextGen.LibraryItemMenuOutput>, Library.NextGen.LibraryItemMenuOutput> DownloadAll { get; }
        public Interaction<PublicationLanguageSelectorViewModel, Library.NextGen.LibraryItemMenuOutput> LanguageSelector { get; }

        public ReactiveCommand<Unit, Unit> ShowDownloadAll { get; }
        public ReactiveCommand<Unit, Unit> ShowLanguageSelector { get; }

        internal async Task ShowDownloadAllAsync(IPubSectionViewModel section)
        {
            var gatekeeper = SettingsOptionConditionalExecutor.FromDownloadGatekeeper(this.GatekeeperAsync(), this, _connectivity, _eventAggregator);
            // The same gatekeeper instance is later passed to the download call, so the query and
            // the downloads share one gatekeeping context.
            var videos = await _pubMediaClient.QueryForPublicationAsync(_publication.PublicationKey, _mepsUnit, this, gatekeeper);
            // With no videos for the publication the menu is never shown.
            if (videos.Any() == false) return;
            // Videos are grouped per resolution for the section's flattened children; each group
            // carries a label, a combined file size and two further items that are handed to the
            // download call.
            var metas = Library.NextGen.LibraryItemViewModelEx.PrepareForDownloadAll(section.FlatChildViewModels, new HashSet<VideoMetadata>(videos.Select(m => m.ToVideoMetadata())));
            // Each group becomes a ResolutionSelected menu option whose payload holds only the
            // label and combined size; the handler's choice comes back as the result.
            var menuOutput = await DownloadAll.Handle(
                metas.Select(group =>
                    new VideoMetadata { Label = group.label, FileSize = group.combinedFileSize })
                    .Select(meta => Library.NextGen.LibraryItemMenuOutput.CreateOption(Library.NextGen.LibraryItemMenuOutput.Type.ResolutionSelected, meta)));

            if(menuOutput.OutputType == Library.NextGen.LibraryItemMenuOutput.Type.ResolutionSelected)
            {
                // The choice is matched back to its group by label; with duplicate labels First
                // takes the earliest group, and an unmatched label throws.
                var resolution = metas.First(meta => meta.label == menuOutput.GetPayload<VideoMetadata>().Label);
                // 0 means no dialog, 1 means insufficient disk space, 2 means any other failure;
                // the switch below maps these to dialogs after the try block.
                int installationRequestResult = default(int);
                try
                {
                    var result = await section.FlatChildViewModels.DownloadAllAsync(resolution.Item2, resolution.Item3, gatekeeper, _libraryInstallationService);
                    if (result.Error != default)
                    {
                        // Any reported error cancels every pending download before the user is
                        // told.
                        await _libraryInstallationService.TryCancelAllDownloadsAsync();
                        // NotConnected is compared with true, so a null value falls to the else
                        // branch; the no-internet dialog is shown here and the code stays 0, so no
                        // second dialog follows.
                        if (result.Error.NotConnected == true)
                            await Inform.Handle(InformDialog.NoInternet);
                        else
                            throw new System.Exception();
                    }
                }
                catch (InsufficientDiskSpaceException)
                {
                    installationRequestResult = 1;
                }
                catch
                {
                    installationRequestResult = 2;
                }
                switch (installationRequestResult)
                {
                    case 1:
                        await Inform.Handle(InformDialog.InstallationFailedInsufficientSpace);
                        break;
                    case 2:
                        await Inform.Handle(InformDialog.InstallationFailed);
                        break;
                }
            }
        }


        async Task ShowLanguageSelectorAsync()
        {
            // The selector is built from this publication's key and the root publication's key
            // symbol, and is loaded before it is handed to the view.
            var languageSelector = new PublicationLanguageSelectorViewModel(_publication.PublicationKey, _publication.PublicationCard.RootPublicationKey.KeySymbol, _libraryItemService);
            await languageSelector.TryLoadingAsync();

            var menuOutput = await LanguageSelector.Handle(languageSelector);
            if (menuOutput.OutputType == Library.NextGen.LibraryItemMenuOutput.Type.LanguageSelected)
            {
                // The chosen key is opened through CreateAsync with every service taken from the
                // service locator.
                var publication = await PublicationTocViewModel.CreateAsync(menuOutput.GetPayload<IPublicationKey>());
                _navigateSubject.OnNext(publication);
            }
            languageSelector.Dispose();
        }

        /// <summary>
        /// Only the flattened children of each section are disposed, and only those implementing
        /// IDisposable; sections whose flattened list is null are skipped.
        /// </summary>
        protected override void OnDisposing()
        {
            foreach (var item in ChildViewModels.Where(x => x.FlatChildViewModels != default).SelectMany(x => x.FlatChildViewModels))
                (item as IDisposable)?.Dispose();
        }

        protected override async Task<IEnumerable<IPubSectionViewModel>> LoadChildrenAsync()
        {
            var viewItems = _publication.GetPublicationViewItems();

            // Collects every id that some item names as its parent; -1 marks a root and is
            // excluded.
            var parentIds = viewItems.Select(viewItem => viewItem.ParentPublicationViewItemId).Where(id => id > -1).ToImmutableHashSet();
            // Only roots that have at least one child become sections, so a childless root item is
            // never shown.
            var rootViewItems = viewItems.Where(rootItem => rootItem.ParentPublicationViewItemId == -1 && parentIds.Contains(rootItem.PublicationViewItemId)).ToList();
            // Lazy makes the media-item query run at most once, on the first section that asks for
            // it, and share the same task with every other section.
            var loadMediaItemsTask = new Lazy<Task<IReadOnlyList<ILibraryMediaItem>>>(() => _libraryItemService.GetLibraryMediaItemsAsync(_publication, Bradano.Meps.Jwpub.Entity.MultimediaCategory.RendererMultimedia));

            var viewModels = rootViewItems.Select(rootViewItem =>
            {
                // The index is the section's position among roots with children: for three such
                // roots, the second gets 1, and the first also starts selected.
                var sectionIndex = rootViewItems.IndexOf(rootViewItem);
                var viewModel = new PubSectionViewModel(this._publication, rootViewItem, () => loadMediaItemsTask.Value, _mediaSideloader, _mediaCollection) { IsSelected = sectionIndex == 0 };

                // Select & order our children
                viewModel.SelectSectionCommand
                    .Select(async e => await viewModel.TryLoadingAsync().ConfigureAwait(false))
                    .Subscribe(e =>
                    {
                        CurrentPosition = sectionIndex;
                        foreach (var vm in ChildViewModels.Where(vm => vm != viewModel))
                            vm.IsSelected = false;
                    }).DisposeWith(Disposables);

                return viewModel;
            }).ToList();

            // The first section is loaded before the list is returned and becomes SelectedChild;
            // with no sections the list is empty and no child is selected.
            var section = viewModels.FirstOrDefault();
            if (section != default)
            {
                await section.TryLoadingAsync().ConfigureAwait(false);
                SelectedChild = section;
            }

            return viewModels;
        }

        /// <summary>
        /// Any service left as default is resolved from ServiceLocator.Current, so tests or callers
        /// can supply their own instances.
        /// </summary>
        public static async Task<PublicationTocViewModel> CreateAsync(
            IPublicationKey publicationKey,
            IPublicationCollection publicationCollection = default,

            /// <param name="imageLocatorService">Optional. To control image loaded.</param>
            IImageLocatorService imageLocatorService = default,

            ILibraryItemService libraryItemService = default,
            IMediaSideloader mediaSideloader = default,
            IMediaCollection mediaCollection = default,
            ILibraryInstallationService libraryInstallationService = default,
            IPubMediaClient pubMediaClient = default,
            Prism.Events.IEventAggregator eventAggregator = default,
            Plugin.Connectivity.Abstractions.IConnectivity connectivity = default,
            IMepsUnit mepsUnit = default)
        {
            publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
            var publication = await publicationCollection.OpenPublicationAsync(publicationKey);

            var viewModel = new PublicationTocViewModel(publication,
                imageLocatorService ?? ServiceLocator.Current.GetInstance<IImageLocatorService>(),
                libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>(),
                mediaSideloader ?? ServiceLocator.Current.GetInstance<IMediaSideloader>(),
                mediaCollection ?? ServiceLocator.Current.GetInstance<IMediaCollection>(),
                libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>(),
                pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaClient>(),
                eventAggregator ?? ServiceLocator.Current.GetInstance<Prism.Events.IEventAggregator>(),
                connectivity ?? ServiceLocator.Current.GetInstance<Plugin.Connectivity.Abstractions.IConnectivity>(),
                mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>());

            // Initialization runs after construction and before returning, so HasMultipleSections,
            // HasHeroImage and HasPendingUpdate are already set for the caller.
            await viewModel.InitializeAsync();
            return viewModel;
        }

        /// <summary>
        /// Exposing the subject through AsObservable keeps subscribers from pushing values into it.
        /// </summary>
        IObservable<IPublicationTocViewModel> Forms.ViewModels.Library.NextGen.INavigateTo<IPublicationTocViewModel>.NavigateTo => _navigateSubject.AsObservable();
    }
}
