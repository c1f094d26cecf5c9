using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.MepsUnit;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
    public class BibleViewModel : CollectionViewModelBase<IBibleSectionViewModel>, IBibleViewModel
    {
        private const int DefaultCatalogUpdateDelaySeconds = 2;
        
        private readonly IMepsUnit _mepsUnit;
        private readonly IBibleService _bibleService;

        public IObservable<IBibleBookPageViewModel> NavigateTo { get; }
        public IObservable<ProgressViewModel> BibleUpdateProgress { get; }
        public IObservable<Unit> BibleChanged { get; }

        [Reactive]
        public string Title { get; set; }
        
        [Reactive]
        public string Subtitle { get; set; }
        
        public IObservable<bool> HasPendingUpdate { get; }
        public IObservable<bool> OnboardingRequired { get; }
        
        // Interactions and Commands
        public ReactiveCommand<Unit, BibleLanguageSelectorViewModel> ShowLanguageSelectorCommand { get; }
        public Interaction<PromptDialog, PromptOption> Prompt { get; }

        protected override async Task<IEnumerable<IBibleSectionViewModel>> LoadChildrenAsync()
        {
            var bible = await _bibleService.GetCurrentBibleAsync();

            // No current Bible means no sections, and Title and Subtitle keep their previous
            // values.
            if (bible is null)
            {
                return Enumerable.Empty<IBibleSectionViewModel>();
            }
            
            var languageSymbol = bible.PublicationKey.MepsLanguage;
            Title = bible.PublicationCard.UndatedReferenceTitle;
            Subtitle = _mepsUnit.GetLocalizedUiLanguageName(_mepsUnit.GetLanguage(languageSymbol));
            
            var viewModels = new List<IBibleSectionViewModel>();
            foreach (var section in bible.Sections)
            {
                var sectionViewModel = new BibleSectionViewModel(_mepsUnit, bible, section);
                // Each section loads in turn, before it is added, so the returned sections keep
                // the Bible's order.
                await sectionViewModel.TryLoadingAsync().ConfigureAwait(false);
                viewModels.Add(sectionViewModel);
            }

            return viewModels;
        }

        public BibleViewModel(
            ILibraryInstallationService libraryInstallationService,
            ILibraryItemService libraryItemService,
            IPublicationCollection publicationCollection,
            IMediaCollection mediaCollection,
            ICatalogService catalogService,
            ICatalogRemoteApiService catalogRemoteApiService,
            IPubMediaClient pubMediaClient,
            IMepsUnit mepsUnit,
            IBibleService bibleService,
            Prism.Events.IEventAggregator eventAggregator,
            IConnectivity connectivity,
            IPopularityContest popularityContest, 
            IMediaMarkerViewModelGenerator markerGenerator, 
            Services.Playlists.IPlaylistPreferences playlistPreferences,
            IImageLocatorService imageLocatorService)
        {
            // app-dependent services
            _mepsUnit = mepsUnit;
            _bibleService = bibleService;
            Prompt = new Interaction<PromptDialog, PromptOption>();

            // Observables bound to services that are not dependent on HasLoaded.
            var setCurrentBibleUpdateOnVersionChanged = libraryInstallationService.InstallationStatusUpdates
                .Where(e => e.Status == InstallationStatus.Installed && e.PublicationCard?.PublicationType.Equals(PublicationType.FromValue(1)) == true)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(e => {
                    // An item key that cannot be parsed maps to null, and the following Where
                    // drops it.
                    return !PublicationKey.TryParse(e.Request.ItemKey, out var key) ? default : key;
                })
                .Where(bibleKey => bibleKey is not null)
                .Take(1)
                .SelectMany(bibleKey => _bibleService.SetCurrentBibleAsync(bibleKey))
                .Select(_ => false);

            var handleBibleOnPendingUpdate =
                // pipeline when a Bible is installed or upgraded
                libraryInstallationService.InstallationStatusUpdates
                    .Where(e => {
                        // This treats any installed or upgraded item whose key contains "nwt" as a
                        // Bible, so its key is fed into currentBibleKey.
                        return (e.Status == InstallationStatus.Installed || e.Status == InstallationStatus.Upgraded) && e.Request.ItemKey.Contains("nwt");
                    })
                    .Select(e => e.PublicationCard.PublicationKey);

            // Emits when the current Bible gets installed.
            var currentBibleInstalled = bibleService.WhenCurrentBibleChanges
                .Select(e => e.PublicationKey)
                .SelectMany(bibleKey => {
                    // This inner subscription is never cancelled, so every earlier Bible key keeps
                    // matching installations. Each match causes another re-read of
                    // CurrentBiblePubKey.
                    return libraryInstallationService.InstallationStatusUpdates
                        .Where(e => e.Status == InstallationStatus.Installed && e.PublicationCard?.PublicationKey.Equals(bibleKey) == true);
                })
                .Select(_ => true);

            // Connectable, hot observable, providing the current bible publication key when it changes.
            var currentBibleKey = Observable
                .Return(true)
                .Concat(currentBibleInstalled)
                .Select(_ => _bibleService.CurrentBiblePubKey)
                .Merge(bibleService.WhenCurrentBibleChanges.Select(e => e.PublicationKey))
                .Merge(handleBibleOnPendingUpdate)
                .Where(bibleKey => bibleKey != null)
                .Publish()
                .RefCount()
                .SubscribeOn(RxApp.MainThreadScheduler)
                .ObserveOn(RxApp.MainThreadScheduler);
                
            // Observable providing the current Bible as a language selector view model.
            var languageSelectorViewModel = currentBibleKey
                .Select(bible =>
                    new BibleLanguageSelectorViewModel(
                        bible,
                        libraryItemService,
                        publicationCollection,
                        mediaCollection,
                        catalogService,
                        catalogRemoteApiService,
                        pubMediaClient,
                        libraryInstallationService,
                        imageLocatorService,
                        mepsUnit,
                        bibleService,
                        eventAggregator,
                        connectivity,
                        popularityContest)
                )
                .Publish();
            
            // Sets the Bible picked in the language selector as the current Bible.
            languageSelectorViewModel
                .SelectMany(languageSelector => languageSelector
                    .TryLoadingAsync()
                    .ToObservable()
                    .Select(_ => languageSelector))
                .SelectMany(languageSelector => languageSelector.SelectedViewModelChangeEvents.Take(1))
                .SelectMany(ev => _bibleService.SetCurrentBibleAsync(ev.SelectedViewModel.PublicationKey))
                .Subscribe();

            // Reloads the sections when the current Bible changes after they were loaded.
            currentBibleKey
                .Where(_ => HasLoaded)
                .Do(_ => CanLoad = true)
                .SelectMany(_ => TryLoadingAsync().ToObservable())
                .Subscribe();
            
            // Observable for when the current Bible reloads, because it switched editions/languages or on content updates.
            BibleChanged = _bibleService.WhenCurrentBibleChanges.Select(_ => Unit.Default);
            
            // Observable providing the page of a book selected in any of the Bible's sections.
            NavigateTo = this.WhenAnyValue(x => x.Children)
                .Where(children => children.Any())
                .Select(children => children
                    .Select(section => section.BookSelected.SelectMany(async book =>
                        new BibleBookPageViewModel(
                            await _bibleService.GetCurrentBibleAsync(),
                            book,
                            markerGenerator,
                            playlistPreferences,
                            libraryItemService,
                            null,
                            libraryInstallationService,
                            imageLocatorService,
                            _bibleService,
                            _mepsUnit)))
                    .Merge())
                .Switch();

            // an observable evaluated on app start, that returns whether the current Bible has a pending update
            HasPendingUpdate = currentBibleKey
                .SelectMany(bibleKey => libraryItemService.GetHasPendingUpdateAsync(bibleKey, true));

            // an observable evaluated once loaded, that installs a pending update of the current Bible
            // when the user confirms it, and reports its progress
            BibleUpdateProgress = this.ObservableForProperty(x => x.HasLoaded)
                .Where(x => x.Value)
                .SelectMany(_ => currentBibleKey)
                .SelectMany(bibleKey => libraryItemService.GetHasPendingUpdateAsync(bibleKey, false)
                    .ToObservable()
                    .Where(updatePending => updatePending)
                    .Select(_ => bibleKey))
                .SelectMany(bibleKey => {
                    // The same bibleKey can reach this point more than once, because
                    // currentBibleKey merges several sources, and each pass shows the
                    // pending-update prompt again. Only a Continue answer lets the key through;
                    // any other answer ends that pass without installing anything.
                    return Prompt
                        .Handle(PromptDialog.PendingUpdate)
                        .Where(response => response == PromptOption.Continue)
                        .Select(_ => bibleKey);
                })
                .Do(_ => languageSelectorViewModel.Connect())
                .SelectMany(bible => languageSelectorViewModel
                    .Select(languageSelector => languageSelector.ChildViewModels
                        .First(language => language.PublicationKey.Equals(bible))))
                .Select(languageItem => {
                    // Progress is reported only while the item is in the Downloading state, so
                    // values from other states never reach the progress view.
                    var progressVm = new ProgressViewModel(
                        Title, 
                        languageItem.WhenAnyValue(vm => vm.DownloadProgress)
                            .Where(_ => languageItem.CurrentVisualState == LibraryItemVisualState.Downloading)
                    );
                    // This auto-confirms any prompt the language item raises during its download,
                    // so the user is not asked a second time. The handler is disposed once the
                    // item reaches the Local state.
                    var promptSubscription = languageItem.Prompt.RegisterHandler(context => {
                        context.SetOutput(PromptOption.Continue);
                    });
                    languageItem.WhenAnyValue(vm => vm.CurrentVisualState)
                        .Where(state => state == LibraryItemVisualState.Local)
                        .Take(1)
                        .Do(_ => promptSubscription.Dispose())
                        .Subscribe(_ => progressVm.Complete = true);
                    // Selecting the matching language item starts its download. The
                    // ProgressViewModel is returned before the download finishes, and Complete is
                    // set later through the visual-state subscription.
                    languageItem.Select.Execute().Subscribe();
                    return progressVm; 
                });
            
            // an observable evaluated on app start, that returns when onboarding is required (including language selection)
            OnboardingRequired = Observable
                .Merge(
                    bibleService.IsBibleInstalled.SelectMany(bibleInstalled => bibleInstalled
                        ? Observable.Return(false)
                        : Observable.Return(true).Concat(setCurrentBibleUpdateOnVersionChanged)),
                    HasPendingUpdate.Where(update => update)
                );

            // The command returns the first selector emitted after Connect. If currentBibleKey
            // yields no key, it never completes.
            ShowLanguageSelectorCommand = ReactiveCommand.CreateFromObservable(() => {
                languageSelectorViewModel.Connect();
                return languageSelectorViewModel.FirstAsync();
            });
        }
    }
}
