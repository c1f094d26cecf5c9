using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.RenreRix.Catalog;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public class BibleViewModel : CollectionViewModelBase<IBibleSectionViewModel>, IBibleViewModel
    {
        private const int DefaultCatalogUpdateDelaySeconds = 2;
        
        private readonly IMepsUnit _mepsUnit;
        private readonly IBibleService _bibleService;

        public IObservable<IBibleBookTocViewModel> NavigateToBook { get; }
        public IObservable<ProgressViewModel> BibleUpdateProgress { get; }
        public IObservable<Unit> BibleChanged { get; }

        [Reactive]
        public string Title { get; set; }
        
        [Reactive]
        public string Subtitle { get; set; }
        
        public IObservable<bool> HasPendingUpdate { get; }
        public IObservable<bool> OnboardingRequired { get; }
        
        // Interactions and Commands
        public ReactiveCommand<Unit, IBibleLanguageSelectorViewModel> ShowLanguageSelectorCommand { get; }
        public ReactiveCommand<Unit, IShareLinkViewModel> ShareLink { get; }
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
            IBibleService bibleService,
            IPublicationCollection publicationCollection,
            ICatalogClient catalogClient,
            ILibraryInstallationService libraryInstallationService,
            IMepsUnit mepsUnit,
            ILanguageSelectorGenerator languageSelectorGenerator,
            IBibleNavigationViewModelGenerator navigationGenerator,
            IShareViewModelGenerator shareGenerator)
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
                        // This treats any installed item whose key contains "nwt" as a Bible, so its
                        // key is fed into currentBibleKey; an upgrade installs as Installed too. A
                        // media item's key has no publication card, and the null is dropped below.
                        return e.Status == InstallationStatus.Installed && e.Request.ItemKey.Contains("nwt");
                    })
                    .Select(e => e.PublicationCard?.PublicationKey);

            // Emits when the current Bible gets installed.
            var currentBibleInstalled = bibleService.CurrentBibleChangeEvents
                .Select(e => e.PublicationKey)
                .SelectMany(bibleKey => {
                    // This inner subscription is never cancelled, so every earlier Bible key keeps
                    // matching installations. Each match causes another re-read of
                    // CurrentBiblePubKey.
                    return libraryInstallationService.InstallationStatusUpdates
                        .Where(e => e.Status == InstallationStatus.Installed && e.PublicationCard?.PublicationKey.Equals(bibleKey) == true);
                })
                .Select(_ => true);

            // Connectable, hot observable, providing the current bible publication key when it changes;
            // it replays the latest key to a later subscriber (the pending update checks).
            var currentBibleKey = Observable
                .Return(true)
                .Concat(currentBibleInstalled)
                .Select(_ => _bibleService.CurrentBiblePubKey)
                .Merge(bibleService.CurrentBibleChangeEvents.Select(e => e.PublicationKey))
                .Merge(handleBibleOnPendingUpdate)
                .Where(bibleKey => bibleKey != null)
                .Replay(1)
                .RefCount()
                .SubscribeOn(RxApp.MainThreadScheduler)
                .ObserveOn(RxApp.MainThreadScheduler);
                
            // Observable providing the current Bible as a language selector view model; while no
            // Bible is current, one with none chosen. It replays the latest selector to each
            // opening of the selector.
            var languageSelectorViewModel = currentBibleKey
                .Merge(Observable.Return(true).Select(_ => _bibleService.CurrentBiblePubKey).Where(bibleKey => bibleKey == null))
                .Select(bible => languageSelectorGenerator.CreateBibleLanguageSelector(bible))
                .Replay(1);
            
            // Sets the Bible picked in the language selector as the current Bible.
            languageSelectorViewModel
                .SelectMany(languageSelector => languageSelector.Languages
                    .TryLoadingAsync()
                    .ToObservable()
                    .Select(_ => languageSelector))
                .SelectMany(languageSelector => languageSelector.Languages.SelectedViewModelChangeEvents.Take(1))
                .SelectMany(ev => _bibleService.SetCurrentBibleAsync(ev.SelectedViewModel.PublicationKey))
                .Subscribe();

            // Reloads the sections when the current Bible changes after they were loaded.
            currentBibleKey
                .Where(_ => HasLoaded)
                .Do(_ => CanLoad = true)
                .SelectMany(_ => TryLoadingAsync().ToObservable())
                .Subscribe();
            
            // Observable for when the current Bible reloads, because it switched editions/languages or on content updates.
            BibleChanged = _bibleService.CurrentBibleChangeEvents.Select(_ => Unit.Default);
            
            // Observable providing the page of a book selected in any of the Bible's sections; the
            // sections of an earlier load stay followed, so a book tapped as the Bible reloads still opens.
            NavigateToBook = this.WhenAnyValue(x => x.ChildViewModels)
                .Where(children => children.Any())
                .Select(children => children
                    .Select(section => section.BookSelected.SelectMany(async book =>
                        navigationGenerator.CreateBibleBook(await _bibleService.GetCurrentBibleAsync(), book)))
                    .Merge())
                .Merge();

            // an observable evaluated on app start, that returns whether the current Bible has a pending update
            HasPendingUpdate = currentBibleKey
                .SelectMany(bibleKey => GetHasPendingUpdate(bibleKey));

            // an observable evaluated once loaded, that installs a pending update of the current Bible
            // when the user confirms it, and reports its progress
            BibleUpdateProgress = this.ObservableForProperty(x => x.HasLoaded)
                .Where(x => x.Value)
                .SelectMany(_ => currentBibleKey)
                .SelectMany(bibleKey => GetHasPendingUpdate(bibleKey)
                    .Where(updatePending => updatePending)
                    .Select(_ => bibleKey))
                .SelectMany(bibleKey => {
                    // The same bibleKey can reach this point more than once, because
                    // currentBibleKey merges several sources, and each pass shows the
                    // pending-update prompt again. Only a Yes answer lets the key through;
                    // any other answer ends that pass without installing anything.
                    return Prompt
                        .Handle(PromptDialog.PendingUpdate)
                        .Where(response => response == PromptOption.Yes)
                        .Select(_ => bibleKey);
                })
                .Do(_ => languageSelectorViewModel.Connect())
                .SelectMany(bible => languageSelectorViewModel
                    .Take(1)
                    .SelectMany(WhenLoaded)
                    .Select(languageSelector => languageSelector.Languages.ChildViewModels
                        .First(language => language.PublicationKey.Equals(bible))))
                .Select(languageItem => languageItem.Publication)
                .Select(languageItem => {
                    // Progress is reported only while the item is in the Downloading state, so
                    // values from other states never reach the progress view.
                    var progressVm = new ProgressViewModel(
                        Title, 
                        languageItem.WhenAnyValue(vm => vm.DownloadProgress)
                            .Where(_ => languageItem.VisualState == LibraryItemVisualState.Downloading)
                    );
                    // This auto-confirms any prompt the language item raises during its download,
                    // so the user is not asked a second time. The handler is disposed once the
                    // item reaches the Installed state.
                    var promptSubscription = languageItem.Prompt.RegisterHandler(context => {
                        context.SetOutput(PromptOption.Yes);
                    });
                    languageItem.WhenAnyValue(vm => vm.VisualState)
                        .Where(state => state == LibraryItemVisualState.Installed)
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
                    Observable.FromAsync(bibleService.IsAnyBibleInstalledAsync).SelectMany(bibleInstalled => bibleInstalled
                        ? Observable.Return(false)
                        : Observable.Return(true).Concat(setCurrentBibleUpdateOnVersionChanged)),
                    HasPendingUpdate.Where(update => update)
                );

            // The command returns the first selector emitted after Connect, once its Bibles are
            // loaded; with no current Bible it is the one with none chosen.
            ShowLanguageSelectorCommand = ReactiveCommand.CreateFromObservable(() => {
                languageSelectorViewModel.Connect();
                return languageSelectorViewModel.FirstAsync().SelectMany(WhenLoaded);
            });

            // Shares the current Bible, or nothing while there is none.
            ShareLink = ReactiveCommand.CreateFromTask(async () =>
                _bibleService.CurrentBiblePubKey is IPublicationKey bibleKey
                && await publicationCollection.GetPublicationCardAsync(bibleKey) is IPublicationCard card
                    ? shareGenerator.CreateSharePublicationLink(card.ShortTitle, card.PublicationKey)
                    : null);

            // Whether the catalog holds a newer copy of the Bible than the one installed.
            IObservable<bool> GetHasPendingUpdate(IPublicationKey bibleKey) =>
                Observable.FromAsync(() => publicationCollection.GetPublicationCardAsync(bibleKey))
                    .Where(card => card != null)
                    .SelectMany(card => catalogClient.CurrentCatalog.Take(1)
                        .SelectMany(catalog => catalog.FindPublication(card).Take(1))
                        .Select(catalogItem => catalogItem != null && catalogItem.LastModified > card.LastModified));
        }

        /// <summary>
        /// The selector once its Bibles are loaded, whoever loads them.
        /// </summary>
        private static IObservable<IBibleLanguageSelectorViewModel> WhenLoaded(IBibleLanguageSelectorViewModel languageSelector) =>
            languageSelector.Languages.WhenAnyValue(languages => languages.HasLoaded)
                .FirstAsync(loaded => loaded)
                .Select(_ => languageSelector);
    }
}
