/*
 * Builds the table-of-contents screen state for one opened publication. The static Create opens
 * the publication and checks for a hero image, then the constructor derives titles, a
 * pending-update flag from the catalog, and share and download commands. LoadChildrenAsync builds
 * one section view model per root item that has children, wires selection so only one section is
 * selected and loaded at a time, and picks how remote media is fetched and matched to the
 * publication's multimedia. ShowDownloadAll relies on the state chosen there to offer one download
 * option per resolution label for media not yet installed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Core.IO;
using IFileStorage = Bradano.Meps.XPlat.IO.IFileStorage;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.DataTransfer.Library;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Http;
using Bradano.Meps.XPlat.IO;
using Xamarin.Essentials.Interfaces;

namespace Bradano.RenreRix.App.ViewModels.Publications.Toc
{
    public sealed partial class PublicationTocViewModel : CollectionViewModelBase<IPubSectionViewModel>, IPublicationTocViewModel
    {
        [Reactive] public bool HasMultipleSections { get; private set; }

        [Reactive] public bool HasHeroImage { get; private set; }

        [Reactive] public bool HasPendingUpdate { get; private set; }

        [Reactive] public string HeroImage { get; private set; }

        public string HeroTitle { get; }

        public IPublicationLanguageViewModel PublicationLanguage { get; }

        public string Title { get; }

        public ReactiveCommand<Unit, ISimpleOptionMenuViewModel> ShowDownloadAll { get; }

        public Interaction<InformDialog, Unit> Inform { get; }

        public Interaction<PromptDialog, PromptOption> Prompt { get; }

        public IObservable<IShareLinkViewModel> ShareLinkRequested { get; }

        public ReactiveCommand<Unit, Unit> ShareLink { get; }

        private readonly IImageLocatorService _imageLocatorService;
        private readonly IMediaCollection _mediaCollection;
        private readonly ILibraryInstallationService _libraryInstallationService;
        private readonly IConditionalExecutorProvider _guards;
        private readonly IFileStorage _fileStorage;
        private readonly IPreferences _preferences;

        private readonly IPublicationNavigationViewModelGenerator _sectionGenerator;
        private readonly IPublication _publication;
        private readonly IEnumerable<PublicationViewItem> _publicationViewItems;
        private readonly IRemoteMediaOperationsGenerator _remoteOperationsGenerator;

        /// <summary>
        /// Chosen in LoadChildrenAsync; it stays null until then, and ShowDownloadAllAsync then
        /// returns an empty menu.
        /// </summary>
        private IRemoteMediaOperations _remoteOperations;
        /// <summary>
        /// Maps a remote media file to the publication's multimedia entry. It returns null for
        /// everything until LoadChildrenAsync replaces it, so no media can be matched or downloaded
        /// before the children are loaded.
        /// </summary>
        private Func<IMediaFile, Multimedia?> _findMatchingMultimedia = _ => null;

        /// <summary>
        /// Kept private so that the asynchronous lookups in Create run first; the constructor only
        /// stores dependencies and sets up reactive state. It also wires a subscription that,
        /// whenever SelectedChild becomes non-null, executes that section's SelectSectionCommand.
        /// </summary>
        private PublicationTocViewModel(IPublication publication,
                                        bool hasHeroImage,
                                        IPublicationLanguageViewModel language,
                                        ICatalogClient catalogClient,
                                        IImageLocatorService imageLocatorService,
                                        IMediaCollection mediaCollection,
                                        ILibraryInstallationService libraryInstallationService,
                                        IConditionalExecutorProvider guards,
                                        IPublicationNavigationViewModelGenerator sectionGenerator,
                                        IRemoteMediaOperationsGenerator remoteOperationsGenerator,
                                        IShareViewModelGenerator shareGenerator,
                                        IFileStorage fileStorage,
                                        IPreferences preferences)
        {
            _imageLocatorService = imageLocatorService;
            _mediaCollection = mediaCollection;
            _libraryInstallationService = libraryInstallationService;
            _guards = guards;
            _sectionGenerator = sectionGenerator;
            _remoteOperationsGenerator = remoteOperationsGenerator;
            _publication = publication;
            _fileStorage = fileStorage;
            _preferences = preferences;
            // Read once and shared by the section count here and the section building in
            // LoadChildrenAsync.
            _publicationViewItems = publication.GetPublicationViewItems();

            // Dated issues use their issue title; when IssueProperties is null the undated
            // reference title is used instead.
            Title = publication.PublicationCard.IssueProperties?.Title
                ?? publication.PublicationCard.UndatedReferenceTitle;
            HeroTitle = publication.PublicationCard.IssueProperties?.CoverTitle
                ?? publication.PublicationCard.Title;

            ShowDownloadAll = ReactiveCommand.CreateFromTask(ShowDownloadAllAsync);
            PublicationLanguage = language;
            // A parent id of -1 marks a root item, and Skip(1).Any() is true only when at least
            // two roots exist. For example, three roots give true and one root gives false. Every
            // root is counted here, including roots without children that LoadChildrenAsync leaves
            // out.
            HasMultipleSections = _publicationViewItems.Where(item => item.ParentPublicationViewItemId == -1).Skip(1).Any();
            HasHeroImage = hasHeroImage;

            var shareLink = new Subject<IShareLinkViewModel>();
            ShareLinkRequested = shareLink.AsObservable();
            // Each execution pushes a new share-link view model to ShareLinkRequested subscribers
            // rather than returning it from the command.
            ShareLink = ReactiveCommand.Create(() =>
            {
                shareLink.OnNext(shareGenerator.CreateSharePublicationLink(publication.PublicationCard.DisplayTitle, publication.PublicationKey));
            });

            Inform = new Interaction<InformDialog, Unit>();
            Prompt = new Interaction<PromptDialog, PromptOption>();

            // An update is pending only when the catalog's copy is newer than the local card. When
            // the catalog has no entry, MinValue is compared and the flag becomes false. A new
            // catalog emission re-evaluates the flag, and the subscription lives until Disposables
            // is disposed.
            catalogClient.CurrentCatalog.SelectMany(catalog => catalog.FindPublication(publication.PublicationCard))
                                        .Select(catalogItem => (catalogItem?.LastModified ?? DateTimeOffset.MinValue) > publication.PublicationCard.LastModified)
                                        .Subscribe(hasPendingUpdate => HasPendingUpdate = hasPendingUpdate)
                                        .DisposeWith(Disposables);

            this.WhenAnyValue(vm => vm.SelectedChild)
                .OfNonnullType()
                .SelectMany(selected => selected.SelectSectionCommand.Execute())
                .Subscribe();
        }

        /// <summary>
        /// Does the awaited work before construction: opens the publication by key and checks
        /// whether a square image exists. Both results are then passed into the synchronous
        /// constructor.
        /// </summary>
        public static async Task<IPublicationTocViewModel> Create(IPublicationCard publicationCard,
                                                                  IPublicationLanguageViewModel language,
                                                                  IImageLocatorService imageLocatorService,
                                                                  IMediaCollection mediaCollection,
                                                                  IPublicationCollection publicationCollection,
                                                                  ICatalogClient catalogClient,
                                                                  ILibraryInstallationService libraryInstallationService,
                                                                  IConditionalExecutorProvider guards,
                                                                  IPublicationNavigationViewModelGenerator sectionGenerator,
                                                                  IRemoteMediaOperationsGenerator remoteOperationsGenerator,
                                                                  IShareViewModelGenerator shareGenerator,
                                                                  IFileStorage fileStorage,
                                                                  IPreferences preferences)
        {
            var publication = await publicationCollection.OpenPublicationAsync(publicationCard.PublicationKey);
            var hasHeroImage = await imageLocatorService.CheckHasImageTypeAsync(publicationCard, ImageType.Sqr);

            return new PublicationTocViewModel(publication,
                                               hasHeroImage,
                                               language,
                                               catalogClient,
                                               imageLocatorService,
                                               mediaCollection,
                                               libraryInstallationService,
                                               guards,
                                               sectionGenerator,
                                               remoteOperationsGenerator,
                                               shareGenerator,
                                               fileStorage,
                                               preferences);
        }

        /// <summary>
        /// The located path is observed on the main thread scheduler, so the HeroImage change
        /// notification reaches bindings on the UI thread. Each call starts a new lookup for the
        /// given size.
        /// </summary>
        public void RefreshHeroImage(double width, double height)
        {
            _imageLocatorService.LocateImage(_publication.PublicationCard, new SizeF((float)width, (float)height), ImageType.Sqr)
                                .ObserveOn(RxApp.MainThreadScheduler)
                                .Subscribe(path => HeroImage = path);
        }

        protected override void OnDisposing()
        {
            // Each section view model is disposed along with this one, because they are created
            // and owned here.
            foreach (var child in ChildViewModels)
            {
                child.Dispose();
            }
        }

        protected override Task<IEnumerable<IPubSectionViewModel>> LoadChildrenAsync()
        {
            // Collects every id that some item names as its parent, so only roots that actually
            // have children become sections.
            var parentIds = _publicationViewItems.Select(viewItem => viewItem.ParentPublicationViewItemId)
                                                 .Where(id => id > -1)
                                                 .ToImmutableHashSet();

            var rootViewItems = _publicationViewItems.Where(rootItem => rootItem.ParentPublicationViewItemId == -1 && parentIds.Contains(rootItem.PublicationViewItemId))
                                                     .ToList();

            var multimediaDocuments = _publication.GetMultimediaDocuments(MultimediaCategory.VideoOncePerSection);
            // Indexes multimedia by track number, keeping the first entry when several share a
            // track. For example, two entries on track 3 leave only the first one in the lookup.
            // It is built lazily on first use by the matcher.
            var trackLookup = new Lazy<IReadOnlyDictionary<int, Multimedia>>(() => multimediaDocuments.Values
                                                                                                      .Select(mm => mm.Track is { } track ? (mm, track) : ((Multimedia, TrackNumber)?)null)
                                                                                                      .OfType<(Multimedia, TrackNumber)>()
                                                                                                      .GroupBy(mm => mm.Item2, mm => mm.Item1)
                                                                                                      .ToDictionary(group => group.Key.Value, group => group.First()));

            // Picks one of three ways to fetch and match remote media. A publication with
            // documents uses mediator operations matched by track. Otherwise, if every multimedia
            // entry belongs to this publication's key symbol and issue, pub-media operations are
            // matched by track. In all remaining cases, individual operations are matched by
            // document id. With no multimedia entries at all, All is true, so a publication
            // without documents takes the second branch.
            if (_publication.GetDocuments().Any())
            {
                _remoteOperations = _remoteOperationsGenerator.CreateMediatorOperations(_publication.PublicationKey);
                _findMatchingMultimedia = mediaFile => trackLookup.Value.TryGetValue(mediaFile.Track, out var multimedia) ? multimedia : null;
            }
            else if (multimediaDocuments.Select(docs => docs.Value).All(mm => (mm.KeySymbol is { } keySymbol ? (string)keySymbol : null) == _publication.PublicationKey.KeySymbol
                                                                              && (int)mm.IssueTagNumber == _publication.PublicationKey.IssueTagNumber))
            {
                _remoteOperations = _remoteOperationsGenerator.CreatePubMediaOperations(_publication.PublicationKey, this);
                _findMatchingMultimedia = mediaFile => trackLookup.Value.TryGetValue(mediaFile.Track, out var multimedia) ? multimedia : null;
            }
            else
            {
                _remoteOperations = _remoteOperationsGenerator.CreateIndividualMultimediaOperations(_publication);

                // Same first-wins grouping as the track lookup, but keyed by document id, for
                // media belonging to other publications.
                var docIdLookup = new Lazy<IReadOnlyDictionary<int, Multimedia>>(() => multimediaDocuments.Values
                                                                                                          .Select(mm => mm.MepsDocumentId is { } docId ? (mm, docId) : ((Multimedia, MepsDocumentId)?)null)
                                                                                                          .OfType<(Multimedia, MepsDocumentId)>()
                                                                                                          .GroupBy(mm => mm.Item2, mm => mm.Item1)
                                                                                                          .ToDictionary(group => group.Key.Value, group => group.First()));

                _findMatchingMultimedia = mediaFile => docIdLookup.Value.TryGetValue(mediaFile.MepsDocumentId, out var multimedia) ? multimedia : null;
            }

            var viewModels = rootViewItems.Select(rootViewItem =>
            {
                // Position of this root among the built sections. It is used both for the initial
                // selection and for CurrentPosition.
                var sectionIndex = rootViewItems.IndexOf(rootViewItem);
                var section = _sectionGenerator.CreateTocSection(_publication, rootViewItem, multimediaDocuments, _remoteOperations);
                // Only the first section starts selected.
                section.IsSelected = sectionIndex == 0;

                // When a section is selected, it records its position, clears IsSelected on every
                // other section, and then runs the section's load on the thread pool. The
                // subscription is tied to this view model's Disposables.
                section.SelectSectionCommand.Do(_ =>
                {
                    CurrentPosition = sectionIndex;

                    foreach (var vm in ChildViewModels.Where(vm => vm != section))
                    {
                        vm.IsSelected = false;
                    }
                })
                .SelectMany(async _ =>
                {
                    await Task.Run(() => section.TryLoadingAsync());
                    return Unit.Default;
                })
                .Subscribe()
                .DisposeWith(Disposables);

                return (IPubSectionViewModel)section;
            })
            .ToList();

            // Setting SelectedChild triggers the constructor's subscription, which executes the
            // first section's select command and so loads it. With no sections, nothing is
            // selected.
            if (viewModels.FirstOrDefault() is {} selected)
            {
                SelectedChild = selected;
            }

            // The sections are built synchronously, so an already completed task is returned.
            return Task.FromResult<IEnumerable<IPubSectionViewModel>>(viewModels);
        }

        /// <summary>
        /// Checks free space in the preferred local storage and then enqueues one installation per
        /// media file through the guard. The last request result is returned, or whatever the guard
        /// yields.
        /// </summary>
        private async Task<IHttpRequestResult<InstallationRequest>?> DownloadAllAsync(ulong totalFileSize,
                                                                                      IEnumerable<IMediaFile> metadata,
                                                                                      IConditionalExecutor guard,
                                                                                      IFileStorage fileStorage,
                                                                                      IPreferences preferences)
        {
            IHttpRequestResult<InstallationRequest>? result = default;

            // Only the first emitted storage location is used.
            var folder = await fileStorage.GetPreferredStorageLocation(FileStorageLibrary.LocalStorage, preferences)
                                          .FirstAsync();

            var availableSpace = await fileStorage.CheckAvailableSpace(folder);
            // Space is checked against the combined size before anything is enqueued. A shortfall
            // throws, and the caller turns that into a dialog.
            if (availableSpace < totalFileSize)
            {
                throw new InsufficientDiskSpaceException();
            }

            var contentResult = await guard.GetResultOrDefaultAsync(async () =>
            {
                var userCanceledAll = false;
                // A cancel-all event only sets a flag, so the loop stops before the next file. The
                // subscription is disposed when the lambda ends.
                using var cancelSubscription = _libraryInstallationService.UserCanceledAll.Subscribe(_ => userCanceledAll = true);

                foreach (var m in metadata)
                {
                    if (userCanceledAll)
                        break;

                    var videoMetadata = m.ToVideoMetadata();
                    // Marks the metadata as coming from publication media before it is queued.
                    videoMetadata.Source = MediaSource.JwPubMedia;

                    // Files that do not match any multimedia entry are not enqueued and leave
                    // result unchanged.
                    var multimedia = _findMatchingMultimedia(m);
                    if (multimedia != null)
                    {
                        var key = MediaKeys.GetMediaKeyBuilder(multimedia).ToString();

                        result = await _libraryInstallationService.EnqueueInstallationAsync(new InstallationRequest(key, videoMetadata));
                    }

                    // The loop continues only while the latest result exists and has no error. An
                    // error, or a null result, ends it.
                    if (result is not { Error: null })
                        break;
                }

                return result;
            });

            return contentResult;
        }

        private async Task<ISimpleOptionMenuViewModel> ShowDownloadAllAsync()
        {
            // The download-settings guard is shared by the media query and every download started
            // from this menu.
            var guard = _guards.CreateDownloadSettingsOptionGuard(this).Guard;

            // When remote operations are not yet chosen, or they return no media, an empty menu is
            // returned.
            var metadata = _remoteOperations is { } operations
                         ? await operations.GetAllMedia(this, guard)
                         : null;

            if (metadata == null)
            {
                return SimpleOptionMenuViewModel.Create();
            }

            // Wraps DownloadAllAsync so that failures become dialogs instead of exceptions. A
            // returned error cancels all queued downloads, then reports either no connection or a
            // general failure. A space shortfall has its own dialog, and any other exception shows
            // the general failure.
            async Task<IHttpRequestResult<InstallationRequest>?> DownloadWithChecksAsync(ulong totalFileSize, IEnumerable<IMediaFile> media)
            {
                IHttpRequestResult<InstallationRequest>? result = default;

                try
                {
                    result = await DownloadAllAsync(totalFileSize,
                                                    media,
                                                    guard,
                                                    _fileStorage,
                                                    _preferences);

                    if (result?.Error is { } error)
                    {
                        await _libraryInstallationService.TryCancelAllDownloadsAsync();

                        if (error.NotConnected is true)
                        {
                            await Inform.Handle(InformDialog.NoInternet);
                        }
                        else
                        {
                            await Inform.Handle(InformDialog.InstallationFailed);
                        }
                    }
                }
                catch (InsufficientDiskSpaceException)
                {
                    await Inform.Handle(InformDialog.InstallationFailedInsufficientSpace);
                }
                catch
                {
                    await Inform.Handle(InformDialog.InstallationFailed);
                }

                return result;
            }

            // Multimedia ids of videos already installed for this publication. Installed cards
            // that match no multimedia entry are dropped.
            var installedMultimediaIds = (await _mediaCollection.GetMediaCardsAsync<IVideoCard>(_publication.PublicationCard.PublicationKey))
                                            .Select(installedMedia => _publication.FindMultimedia(installedMedia.MediaKey))
                                            .Where(multimedia => multimedia != null)
                                            .Select(multimedia => multimedia.MultimediaId)
                                            .ToList();

            // Keeps media that matches a multimedia entry not already installed. Unmatched files
            // and installed ones are excluded from every option.
            var remoteMedia = metadata.Where(meta =>
            {
                if (_findMatchingMultimedia(meta) is not { } multimedia)
                    return false;

                return !installedMultimediaIds.Contains(multimedia.MultimediaId);
            })
            .ToList();

            // Builds one option per distinct label, in first-seen order, covering all files with
            // that label, with their summed size in the text. For example, two remaining 720p
            // files of 100 and 150 bytes give one 720p option sized 250.
            var menuOptions = remoteMedia.GroupBy(meta => meta.Label)
                .Select(meta => meta.First())
                .Select(resolution => (resolution.Label, metadata: remoteMedia.Where(meta => meta.Label == resolution.Label)))
                .Select(group =>
                {
                    var downloadSize = group.metadata.Sum(meta => meta.FileSize);

                    return MenuOptionViewModel.WithAsyncAction($"{AppResources.action_download} {group.Label} ({FileSize.GetLabel(downloadSize)})", async () =>
                    {
                        // The result is not used further here, because errors are already reported
                        // inside DownloadWithChecksAsync.
                        var result = await DownloadWithChecksAsync((ulong)downloadSize, group.metadata);
                    });
                });

            return SimpleOptionMenuViewModel.Create(menuOptions.ToArray());
        }
    }
}
