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

            // Connectable, hot observable, providing the current bible publication key when it changes.
            var currentBibleKey = Observable
                .Return(true)
                .Concat(currentBibleInstalled)
                .Select(_ => _bibleService.CurrentBiblePubKey)
                .Merge(bibleService.CurrentBibleChangeEvents.Select(e => e.PublicationKey))
                .Where(bibleKey => bibleKey != null)
                .Publish()
                .RefCount();
                
            // Observable providing the current Bible as a language selector view model; the
            // selector makes the Bible picked in it the current Bible.
            var languageSelectorViewModel = currentBibleKey
                .Select(bible => languageSelectorGenerator.CreateBibleLanguageSelector(bible))
                .Replay(1);
            languageSelectorViewModel.Connect().DisposeWith(Disposables);

            // Reloads the sections when the current Bible changes after they were loaded.
            currentBibleKey
                .Where(_ => HasLoaded)
                .Do(_ => CanLoad = true)
                .SelectMany(_ => TryLoadingAsync().ToObservable())
                .Subscribe()
                .DisposeWith(Disposables);
            
            // Observable for when the current Bible reloads, because it switched editions/languages or on content updates.
            BibleChanged = _bibleService.CurrentBibleChangeEvents.Select(_ => Unit.Default);
            
            // Observable providing the page of a book selected in any of the Bible's sections.
            NavigateToBook = this.WhenAnyValue(x => x.ChildViewModels)
                .Where(children => children.Any())
                .Select(children => children
                    .Select(section => section.BookSelected.SelectMany(async book =>
                        navigationGenerator.CreateBibleBook(await _bibleService.GetCurrentBibleAsync(), book)))
                    .Merge())
                .Switch();

            // an observable that returns whether the catalog holds a newer copy of the current Bible
            HasPendingUpdate = currentBibleKey
                .SelectMany(bibleKey => publicationCollection.GetPublicationCardAsync(bibleKey))
                .Where(card => card != null)
                .SelectMany(card => catalogClient.CurrentCatalog.Take(1)
                    .SelectMany(catalog => catalog.FindPublication(card).Take(1))
                    .Select(catalogItem => catalogItem != null && catalogItem.LastModified > card.LastModified));

            // an observable evaluated once loaded, that installs a pending update of the current Bible
            // when the user confirms it, and reports its progress
            BibleUpdateProgress = this.ObservableForProperty(x => x.HasLoaded)
                .Where(x => x.Value)
                .SelectMany(_ => HasPendingUpdate.Take(1))
                .Where(updatePending => updatePending)
                .SelectMany(_ => {
                    // Only a Yes answer lets the update through; any other answer ends that pass
                    // without installing anything.
                    return Prompt
                        .Handle(PromptDialog.PendingUpdate)
                        .Where(response => response == PromptOption.Yes);
                })
                .SelectMany(_ => languageSelectorViewModel.Take(1))
                .SelectMany(languageSelector => languageSelector.Languages
                    .TryLoadingAsync()
                    .ToObservable()
                    .Select(_ => languageSelector.Languages.SelectedChild))
                .Where(languageItem => languageItem != null)
                .Select(languageItem => languageItem.Publication)
                .Select(publicationItem => {
                    // Progress is reported only while the item is in the Downloading state, so
                    // values from other states never reach the progress view.
                    var progressVm = new ProgressViewModel(
                        Title, 
                        publicationItem.WhenAnyValue(vm => vm.DownloadProgress)
                            .Where(_ => publicationItem.VisualState == LibraryItemVisualState.Downloading)
                    );
                    // This auto-confirms any prompt the item raises during its download, so the
                    // user is not asked a second time. The handler is disposed once the item is
                    // installed.
                    var promptSubscription = publicationItem.Prompt.RegisterHandler(context => {
                        context.SetOutput(PromptOption.Yes);
                    });
                    publicationItem.WhenAnyValue(vm => vm.VisualState)
                        .Where(state => state == LibraryItemVisualState.Installed)
                        .Take(1)
                        .Do(_ => promptSubscription.Dispose())
                        .Subscribe(_ => progressVm.Complete = true);
                    // Selecting the matching item starts its download. The ProgressViewModel is
                    // returned before the download finishes, and Complete is set later through the
                    // visual-state subscription.
                    publicationItem.Select.Execute().Subscribe();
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

            // The command returns the latest selector. If currentBibleKey yields no key, it never
            // completes.
            ShowLanguageSelectorCommand = ReactiveCommand.CreateFromObservable(() => languageSelectorViewModel.FirstAsync());

            // Shares the current Bible, or nothing while there is none.
            ShareLink = ReactiveCommand.CreateFromTask(async () =>
                await publicationCollection.GetPublicationCardAsync(_bibleService.CurrentBiblePubKey) is IPublicationCard card
                    ? shareGenerator.CreateSharePublicationLink(card.ShortTitle, card.PublicationKey)
                    : null);
        }
    }
}
