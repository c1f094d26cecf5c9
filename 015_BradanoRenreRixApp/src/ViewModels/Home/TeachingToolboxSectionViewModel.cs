/*
 * Builds the home page's teaching toolbox section. Whenever the selected content language changes,
 * it loads media from the mediator and publications from the current catalog, turns them into card
 * view models and replaces the bound collections. A shared loading subject is raised on each
 * language change and lowered when results arrive. Both result streams replay their latest value,
 * so the collection view created by Navigate starts with the current data and loading state.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Mediator;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using static Bradano.RenreRix.App.Strings.AppResources;
using static Bradano.RenreRix.App.Strings.PublicationStringMapping;

namespace Bradano.RenreRix.App.ViewModels.Home
{
    sealed class TeachingToolboxSectionViewModel : ReactiveObject, IHomeViewModel.ITeachingToolboxSectionViewModel
    {
        public TeachingToolboxSectionViewModel(
        IRenviniaMediator mediator,
        ICatalogClient catalogClient,
        IContentLanguageViewModel contentLanguage,
        IMepsUnit mepsUnit,
        ILibraryNavigationViewModelGenerator navigationGenerator,
        ILibraryItemViewModelGenerator libraryItemGenerator)
        {
            SectionTitle = navigation_ministry;
            EmptyMediaStateLabel = message_no_internet_media;

            Media = new ObservableCollection<IMediaCardViewModel>();
            Publications = new ObservableCollection<IReadOnlyList<IPublicationCardViewModel>>();
            Language = contentLanguage;

            // Starts true so the section shows as loading before any language has resolved.
            var loading = new BehaviorSubject<bool>(true);

            // Each non-null language raises loading again; the Do runs once per subscriber, so the
            // media and publications pipelines each trigger it.
            var language = ContentLanguageEx.SelectedMepsLanguage(contentLanguage, mepsUnit)
                .OfNonnullType<Language>()
                .Do(e => loading.OnNext(true));

            // Switch drops a previous language's result still in flight; Replay(1).AutoConnect
            // starts the query on first subscription and hands the last result to later
            // subscribers such as the Navigate view.
            var media = language.Select(mediator.GetTeachingToolbox).Switch().Replay(1).AutoConnect();
            // Items are grouped by publication type, with the card built as the group element. For
            // example, items of types 1, 1 and 3 yield two groups, of two cards and one card. Each
            // group is then titled from PublicationTypeMap by its key cast to int.
            var publications = language.Select(language =>
                    catalogClient.CurrentCatalog.SelectMany(catalog => catalog.FindLanguage(language.Id)).OfNonnullType<ILanguageContent>()
                        .SelectMany(languagePack => languagePack.CuratedAssets.TeachingToolbox)
                        .Select(items => items.GroupBy(item => item.PublicationTypeId, libraryItemGenerator.CreatePublicationCard))
                ).Switch()
                .Select(groups => groups.Select(group => new ListGroup<IPublicationCardViewModel>(PublicationTypeMap[(int)group.Key], group)))
                .Replay(1).AutoConnect();

            media.Subscribe(items =>
                {
                    // Replacing the whole collection raises a property change through the Reactive
                    // attribute, so bindings pick up the new list.
                    Media = new ObservableCollection<IMediaCardViewModel>(items.Select(libraryItemGenerator.CreateMediaCard));
                });

            publications.Subscribe(pubs =>
            {
                Publications = new ObservableCollection<IReadOnlyList<IPublicationCardViewModel>>(pubs);
            });

            // Whichever stream emits first for a language clears loading, without waiting for the
            // other.
            Observable.Merge(
                media.Select(_ => Unit.Default),
                publications.Select(_ => Unit.Default)).Subscribe(e =>
            {
                loading.OnNext(false);
            });

            // Each execution builds a new collection view. Media cards are created afresh and
            // wrapped in one group under the media heading, while publications reuse the titled
            // groups.
            Navigate = ReactiveCommand.Create(
                () => navigationGenerator.CreateCollectionViewModel(
                        SectionTitle,
                        contentLanguage,
                        loading.DistinctUntilChanged().AsObservable(),
                        media.Select(media => media.Select(libraryItemGenerator.CreateMediaCard)).Select(media => new ObservableCollection<IListGroup<IMediaCardViewModel>>(new[] { new ListGroup<IMediaCardViewModel>(navigation_media, media) })),
                        publications.Select(pubs => new ObservableCollection<IListGroup<IPublicationCardViewModel>>(pubs))));
        }

        public string SectionTitle { get; }

        public string EmptyMediaStateLabel { get; }

        public IContentLanguageViewModel Language { get; }

        [Reactive]
        public ObservableCollection<IMediaCardViewModel> Media { get; private set; }

        [Reactive]
        public ObservableCollection<IReadOnlyList<IPublicationCardViewModel>> Publications { get; private set; }

        public ReactiveCommand<Unit, ILibraryItemCollectionViewModel> Navigate { get; }
    }
}
