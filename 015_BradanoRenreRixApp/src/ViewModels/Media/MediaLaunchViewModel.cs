/*
 * Builds the Media tab's launch screen for the selected content language and turns tile selections
 * into navigation requests. The constructor watches the content language: each new selection
 * starts a load, and one second later the mediator is asked whether that language has an update,
 * with a reload when one is found. LoadChildrenAsync returns two groups, the language's video
 * categories and a group with Downloaded plus, when a saved card is out of date, Pending Updates.
 * Each tile's selection asks the generator for a fresh view-model and pushes it through a subject
 * that the view observes.
 */
namespace Bradano.RenreRix.App.ViewModels.Media
{
    using ReactiveUI;
    using ReactiveUI.Fody.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Reactive.Threading.Tasks;
    using System.Threading.Tasks;
    using Bradano.RenreRix.App.Interaction;
    using Bradano.RenreRix.App.Reactive;
    using Bradano.RenreRix.App.Services.MepsUnit;
    using Bradano.RenreRix.App.Strings;
    using Bradano.RenreRix.App.ViewModels.Library;
    using Bradano.RenreRix.Meps.JWMedia;
    using Bradano.RenreRix.Meps.Unit;
    using Bradano.RenreRix.Services.Meps.JWMedia;
    using Bradano.RenreRix.Services.Mediator;
    using Bradano.Meps.Mediator.Entity;
    using IListGroup = App.IListGroup;

    /// <summary>
    /// This view-model is the top-level view-model for the Media tab. It shows a breakdown of
    /// <see cref="ICategory" />s; clicking on them will show a <see cref="MediaByTypeViewModel" />.
    /// </summary>
    public class MediaLaunchViewModel : CollectionViewModelBase<IListGroup>
        , IMediaLaunchViewModel
        , IDialogInteractionViewModel
    {
        private readonly IMepsUnit _mepsUnit;
        private readonly IRenviniaMediator _mediator;
        private readonly IMediaCollection _mediaCollection;
        private readonly IMediaNavigationViewModelGenerator _launchItemGenerator;

        /// <summary>
        /// These subjects carry navigation targets; only this class calls OnNext, and the public
        /// NavigateTo properties expose them through AsObservable so subscribers cannot push values
        /// themselves.
        /// </summary>
        private readonly Subject<IMediaByTypeViewModel> _navigateToVideos = new();
        private readonly Subject<IMediaDownloadedViewModel> _navigateToDownloads = new();
        private readonly Subject<IMediaPendingUpdatesViewModel> _navigateToPendingUpdates = new();

        public string Title { get; } = AppResources.navigation_media;

        [Reactive]
        public string? Subtitle { get; set; }

        public IObservable<IMediaByTypeViewModel> NavigateToVideos { get; }

        public IObservable<IMediaDownloadedViewModel> NavigateToDownloads { get; }

        public IObservable<IMediaPendingUpdatesViewModel> NavigateToPendingUpdates { get; }

        public Interaction<InformDialog, Unit> Inform { get; } = new();

        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new();

        public IContentLanguageViewModel ContentLanguage { get; }

        public MediaLaunchViewModel(
            IContentLanguageViewModel contentLanguage,
            IMepsUnit mepsUnit,
            IRenviniaMediator mediator,
            IMediaCollection mediaCollection,
            IMediaNavigationViewModelGenerator launchItemGenerator)
        {
            // Every dependency is required; a null argument throws before any subscription is set
            // up.
            this._mepsUnit = mepsUnit ?? throw new ArgumentNullException(nameof(mepsUnit));
            this._mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
            this._mediaCollection = mediaCollection ?? throw new ArgumentNullException(nameof(mediaCollection));
            this._launchItemGenerator = launchItemGenerator ?? throw new ArgumentNullException(nameof(launchItemGenerator));

            ContentLanguage = contentLanguage
                ?? throw new ArgumentNullException(nameof(contentLanguage));

            NavigateToVideos = _navigateToVideos.AsObservable();
            NavigateToDownloads = _navigateToDownloads.AsObservable();
            NavigateToPendingUpdates = _navigateToPendingUpdates.AsObservable();

            // OfNonnullType drops null selections, so clearing the language neither loads nor
            // checks for updates. TryLoadingAsync is started without being awaited, and the update
            // check runs one second after that.
            contentLanguage.WhenAnyValue(lang => lang.SelectedLanguage)
                .OfNonnullType()
                .Do(_ => CanLoad = true)
                .Do(language => _ = TryLoadingAsync())
                .Delay(TimeSpan.FromSeconds(1))

                // When a new language has been selected, check to see if there is an update
                // for the selected language. If there is, show the download prompt.
                .SelectMany(language =>
                {
                    var languageDefinition = mepsUnit.GetLanguage(language.LanguageId);
                    if (languageDefinition is null)
                    {
                        // A language the unit has no definition for counts as having no update.
                        return Observable.Return(false);
                    }

                    // Errors from UpdateLanguage become false inside SelectMany, so one failed
                    // check does not end the outer subscription and later language changes are
                    // still watched.
                    return mediator.UpdateLanguage(languageDefinition)
                        .Catch(Observable.Return(false));
                })
                .Where(updateAvailable => updateAvailable)
                .Do(_ => CanLoad = true)
                .SelectMany(_ => TryLoadingAsync().ToObservable())
                .Subscribe()
                .DisposeWith(Disposables);
        }

        protected override async Task<IEnumerable<IListGroup>> LoadChildrenAsync()
        {
            // Returns no groups when no language is selected or the unit has no definition for its
            // LanguageId; Subtitle is then left unchanged.
            if (ContentLanguage.SelectedLanguage is not ILanguageViewModel selectedLanguage
                || _mepsUnit.GetLanguage(selectedLanguage.LanguageId) is not Bradano.Meps.MepsUnit.Entity.Language currentLanguage)
            {
                return Enumerable.Empty<IListGroup>();
            }

            Subtitle = _mepsUnit.GetLocalizedUiLanguageName(currentLanguage);

            // Create a launch item and execute the provided
            // action when the item is selected by the user
            ILaunchItemViewModel createLaunchItem(string title, ICategory? category, Action onSelected)
            {
                var viewModel = _launchItemGenerator.CreateLaunchItem(title, category);

                // Executing the tile's SelectCommand only emits Unit; this subscription is what
                // turns that into the onSelected callback.
                viewModel.SelectCommand.Subscribe(_ => onSelected());

                return viewModel;
            }

            var firstGroup = new List<ILaunchItemViewModel>
            {
                createLaunchItem(
                    title: AppResources.label_downloaded,
                    category: null,
                    onSelected: OnDownloadedSelected)
            };

            // Checks every card saved from the mediator source against its current mediator item;
            // a card whose item is not found counts as up to date. Any yields true as soon as one
            // card is out of date, so cards [current, out of date, current] give true and no cards
            // at all give false.
            bool anyOutOfDate =
                await _mediaCollection
                    .GetMediaCardsAsync(MediaSource.Mediator)
                    .ToObservable()
                    .SelectMany(cards => cards)
                    .SelectMany(card => _mediator.FindMediaItem(card).Select(item => item != null && card.IsOutOfDate(item)))
                    .Any(outOfDate => outOfDate);

            if (anyOutOfDate)
            {
                firstGroup.Add(createLaunchItem(
                    title: AppResources.label_pending_updates,
                    category: null,
                    onSelected: OnPendingUpdatesSelected));
            }

            // Video categories come first and the Downloaded/Pending Updates group second; each
            // category tile navigates with the language resolved above, captured when the list was
            // built.
            return new IListGroup[]
            {
                new ListGroup<ILaunchItemViewModel>(_mediator
                    .GetVideoCategories(currentLanguage)
                    .Select(category => createLaunchItem(
                        title: category.Name,
                        category,
                        onSelected: () => NavigateToVideoCategory(category, currentLanguage)))),
                new ListGroup<ILaunchItemViewModel>(firstGroup)
            };
        }

        private void OnDownloadedSelected()
        {
            // Each selection builds a new view-model, so opening Downloaded twice yields two
            // separate instances.
            _navigateToDownloads.OnNext(_launchItemGenerator.CreateDownloaded());
        }

        private void OnPendingUpdatesSelected()
        {
            _navigateToPendingUpdates.OnNext(_launchItemGenerator.CreatePendingUpdates());
        }

        private void NavigateToVideoCategory(ICategory category, Bradano.Meps.MepsUnit.Entity.Language contentLanguage)
        {
            _navigateToVideos.OnNext(_launchItemGenerator.CreateVideoCategory(category, contentLanguage));
        }
    }
}
