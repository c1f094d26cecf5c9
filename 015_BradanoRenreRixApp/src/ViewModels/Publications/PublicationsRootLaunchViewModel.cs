/*
 * Builds the launch screen for the publications section as two groups of launch items: one for
 * publication types (plus convention releases when any exist) and one for downloaded content and
 * pending updates. The constructor wires a replayed reactive pipeline that rebuilds the groups
 * whenever the current catalog, its languages, the selected content language or its publication
 * types change, or a publication is registered. LoadChildren assembles each list from the
 * catalog's type sets merged with the locally stored types. Selecting an item pushes a freshly
 * created child view model through one of the navigation subjects, which the view observes through
 * the matching public stream.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Publications.Releases;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Mediator;
using Bradano.Meps.RenreRix.Catalog;

using MepsLanguage = Bradano.Meps.MepsUnit.Entity.Language;
using System.Collections.Immutable;
using System.Linq;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public partial class PublicationsRootLaunchViewModel : CollectionViewModelBase<IListGroup<ILaunchItemViewModel>>, IPublicationsLaunchViewModel
    {
        /// <summary>
        /// Ranks publication type values for display order; ordering uses IndexOf, so a value
        /// missing from this list gets -1 and sorts ahead of every listed value.
        /// </summary>
        private static readonly IList<int> PublicationTypeSortOrder = new List<int>
        {
            1, 2, 4, 3, 10, 22, 14, 13, 30, 7, 31,
            6, 15, 11, 32, 8, 17, 20, 16, 12, 18, 9,
            5, 19, 23, 29, 28, 21, 24, 25, 26, 27, 0
        };

        /// <summary>
        /// Connectable stream of the latest built groups; nothing flows until LoadChildrenAsync
        /// connects it, and Replay(1) lets later subscribers receive the most recent list at once.
        /// </summary>
        private readonly IConnectableObservable<IEnumerable<IListGroup<ILaunchItemViewModel>>> _children;
        private readonly IPublicationNavigationViewModelGenerator _launchItemGenerator;
        private readonly IPublicationCollection _publicationCollection;
        private readonly IMepsUnit _mepsUnit;
        private readonly ICatalogClient _catalogClient;
        private readonly IRenviniaMediator _mediator;

        /// <summary>
        /// Each navigation subject is private and exposed only through AsObservable in the
        /// constructor, so observers can receive navigation requests but cannot push their own.
        /// </summary>
        private readonly Subject<IPeriodicalYearsLaunchViewModel> _navigateToPeriodicalYears =
            new Subject<IPeriodicalYearsLaunchViewModel>();

        private readonly Subject<IPublicationsByTypeViewModel> _navigateToByType =
            new Subject<IPublicationsByTypeViewModel>();

        private readonly Subject<IConventionReleasesLaunchViewModel> _navigateToReleases =
            new Subject<IConventionReleasesLaunchViewModel>();

        private readonly Subject<IPublicationsDownloadedViewModel> _navigateToDownloads =
            new Subject<IPublicationsDownloadedViewModel>();

        private readonly Subject<IPublicationsPendingUpdatesViewModel> _navigateToPendingUpdates =
            new Subject<IPublicationsPendingUpdatesViewModel>();

        public string Title { get; } = AppResources.navigation_publications;

        /// <summary>
        /// Set from the localized name of the content language while groups are built; it stays
        /// unchanged when that language cannot be resolved.
        /// </summary>
        [Reactive]
        public string Subtitle { get; private set; }

        public IObservable<IPeriodicalYearsLaunchViewModel> NavigateToPeriodicalYears { get; }
        public IObservable<IPublicationsByTypeViewModel> NavigateToByType { get; }
        public IObservable<IConventionReleasesLaunchViewModel> NavigateToReleases { get; }
        public IObservable<IPublicationsDownloadedViewModel> NavigateToDownloads { get; }
        public IObservable<IPublicationsPendingUpdatesViewModel> NavigateToPendingUpdates { get; }
        public IContentLanguageViewModel ContentLanguage { get; }

        /// <summary>
        /// Stores the services, exposes the navigation streams and builds the children pipeline
        /// without subscribing to it; loading starts later through LoadChildrenAsync.
        /// </summary>
        public PublicationsRootLaunchViewModel(
            IContentLanguageViewModel contentLanguage,
            ICatalogClient catalogClient,
            IRenviniaMediator mediator,
            IPublicationCollection publicationCollection,
            IMepsUnit mepsUnit,
            IPublicationNavigationViewModelGenerator launchItemGenerator)
        {
            _launchItemGenerator = launchItemGenerator;
            _publicationCollection = publicationCollection;
            _mepsUnit = mepsUnit;
            _catalogClient = catalogClient;
            _mediator = mediator;

            ContentLanguage = contentLanguage;
            NavigateToPeriodicalYears = _navigateToPeriodicalYears.AsObservable();
            NavigateToByType = _navigateToByType.AsObservable();
            NavigateToReleases = _navigateToReleases.AsObservable();
            NavigateToDownloads = _navigateToDownloads.AsObservable();
            NavigateToPendingUpdates = _navigateToPendingUpdates.AsObservable();

            // A registered publication re-reads the current catalog, merged with catalog changes
            // themselves. Each Switch keeps only the newest upstream: the catalog's languages,
            // then the language whose MepsLanguageId matches the selected content language (null
            // when none matches or nothing is selected), then that language's type sets, with an
            // empty set on null. Finally LoadChildren runs per type set, and Switch discards the
            // result of a load superseded by a newer emission.
            _children = _publicationCollection.PublicationRegistered.SelectMany( _ => catalogClient.CurrentCatalog )
                                              .Merge( catalogClient.CurrentCatalog )
                                              .Select( catalog => catalog.Languages )
                                              .Switch()
                                              .Select( languages =>
                                                               contentLanguage.WhenAnyValue( lang =>
                                                                                                 lang.SelectedLanguage )
                                                                              .Select( selectedLanguage =>
                                                                                           languages.FirstOrDefault( language =>
                                                                                                                         (long)language
                                                                                                                             .MepsLanguageId ==
                                                                                                                         selectedLanguage?
                                                                                                                             .LanguageId ) ) )
                                              .Switch()
                                              .Select( language => language?.PublicationTypes ?? Observable.Return( Enumerable.Empty<IPublicationTypeSet>() ) )
                                              .Switch()
                                              .Select( types => LoadChildren( types ).ToObservable() )
                                              .Switch()
                                              .Replay( 1 );

            // The first emission answers LoadChildrenAsync, so it is skipped here. Every later
            // emission sets CanLoad and calls TryLoadingAsync so the shown list follows catalog or
            // language changes.
            _children.Skip( 1 )
                     .Do( _ => CanLoad = true )
                     .SelectMany( _ => TryLoadingAsync()
                                     .ToObservable() )
                     .Subscribe()
                     .DisposeWith( Disposables );
        }

        /// <summary>
        /// Connects the shared pipeline and waits for its first value; because of Replay(1), a call
        /// made after the pipeline has already produced groups gets the latest cached list instead
        /// of waiting.
        /// </summary>
        protected override async Task<IEnumerable<IListGroup<ILaunchItemViewModel>>> LoadChildrenAsync()
        {
            _children.Connect().DisposeWith( Disposables );

            return await _children.FirstAsync();
        }

        /// <summary>
        /// Builds the two groups for one set of catalog type sets, returning an empty sequence when
        /// no content language is selected.
        /// </summary>
        private async Task<IEnumerable<IListGroup<ILaunchItemViewModel>>> LoadChildren(
            IEnumerable<IPublicationTypeSet> publicationTypes )
        {
            if( !(ContentLanguage.SelectedLanguage?.LanguageId is int contentLanguage) )
                return Enumerable.Empty<ListGroup<ILaunchItemViewModel>>();

            // Wraps the generator so that each item runs its own action when its SelectCommand
            // fires; the subscription is not kept or disposed here.
            ILaunchItemViewModel CreateLaunchItem( string label, string image, Action onSelected )
            {
                var launchItem = _launchItemGenerator.CreateLaunchItem( label, image );
                launchItem.SelectCommand.Subscribe( _ => onSelected() );
                return launchItem;
            }

            // Catalog type sets other than id 1, converted to PublicationType values so they can
            // be merged with the types stored locally.
            var otherBroadcastings = publicationTypes
                .Where( type => type.Id != 1u )
                .Select( type => PublicationType.FromValue( (int)type.Id ) );

            var localType = await _publicationCollection.GetPublicationTypesAsync( contentLanguage );

            // Union removes types present both in the catalog and locally, then values 15, 11 and
            // 1 are dropped and the rest ordered by PublicationTypeSortOrder. Each type is paired
            // with its mapped label, or its Name when unmapped. GroupBy on the label keeps the
            // first entry per label, so if two types share one label only the one ranked earlier
            // in the sort order survives.
            var types = otherBroadcastings.Union( localType )
                                          .Where( type => !new[] { 15, 11, 1 }.Contains( type.Value ) )
                                          .OrderBy( type => PublicationTypeSortOrder.IndexOf( type.Value ) )
                                          .Select(
                                               pubType =>
                                                   (pubType, PublicationStringMapping.PublicationTypeMap.TryGetValue(
                                                                pubType.Value, out var label )
                                                                 ? label
                                                                 : pubType.Name) )
                                          .GroupBy( entry => entry.Item2 )
                                          .Select( group => group.First() )
                                          .ToList();

            // One launch item per distinct type, reusing the same image both for the item and for
            // the view model opened on selection.
            var entryLaunchItems = types
                                  .Select( entry =>
                                  {
                                      var pubTypeImage = PublicationTypeEx.GetPubTypeImage( entry.pubType.Value, null );

                                      return CreateLaunchItem( entry.Item2,
                                                               pubTypeImage,
                                                               async () =>
                                                               {
                                                                   // The language is read again when the item is
                                                                   // selected, since it may have changed after the list
                                                                   // was built; nothing happens when none is selected.
                                                                   if( !(ContentLanguage.SelectedLanguage?.LanguageId is int selectedLanguageId) )
                                                                       return;

                                                                   // A type found in the catalog set is opened from
                                                                   // catalog data; a type known only locally falls
                                                                   // through to the uncataloged branch below.
                                                                   if( publicationTypes.FirstOrDefault( type =>
                                                                                                            (long)
                                                                                                            type.Id ==
                                                                                                            entry
                                                                                                               .pubType
                                                                                                               .Value ) is
                                                                       { } foundType )
                                                                   {
                                                                       // Uses only the first publications list of the type,
                                                                       // keeps the catalog items that yield an issue year
                                                                       // and passes those years through
                                                                       // GetAvailableIssueYears.
                                                                       var issueYears =
                                                                           await foundType.Publications.Take( 1 )
                                                                                         .Select( catalogItems =>
                                                                                                      catalogItems
                                                                                                         .Select( CatalogEx.GetIssueYear )
                                                                                                         .Where( year => year.HasValue )
                                                                                                         .Select( year => (int?)year )
                                                                                                         .OfType<int>() )
                                                                                         .SelectMany( years => GetAvailableIssueYears( years ) );

                                                                       // Types with issue years open a year picker with the
                                                                       // years newest first; without years the plain
                                                                       // by-type list opens instead.
                                                                       if( issueYears.Any() )
                                                                       {
                                                                           _navigateToPeriodicalYears.OnNext(
                                                                               _launchItemGenerator
                                                                                  .CreatePeriodicalYears(
                                                                                       foundType,
                                                                                       pubTypeImage,
                                                                                       issueYears.OrderByDescending(
                                                                                           i => i ),
                                                                                       selectedLanguageId ) );
                                                                       }
                                                                       else
                                                                       {
                                                                           _navigateToByType.OnNext(
                                                                               _launchItemGenerator.CreateByType( foundType,
                                                                                    selectedLanguageId ) );
                                                                       }
                                                                   }
                                                                   else
                                                                   {
                                                                       // Locally stored types absent from the catalog open
                                                                       // an uncataloged by-type view built from the
                                                                       // PublicationType value alone.
                                                                       _navigateToByType.OnNext(
                                                                           _launchItemGenerator
                                                                              .CreateUncatalogedByType(
                                                                                   entry.pubType,
                                                                                   selectedLanguageId ) );
                                                                   }
                                                               } );
                                  } )
                                  .ToList();

            // The language lookup decides whether the subtitle, the mediator update and the
            // convention releases item are produced; when it does not resolve to a language all
            // three are skipped.
            var language = _mepsUnit.GetLanguage( contentLanguage );

            if( language is MepsLanguage )
            {
                Subtitle = _mepsUnit.GetLocalizedUiLanguageName( language );

                // The mediator is told the content language before convention days are gathered,
                // so that update happens on every load that resolves a language.
                await _mediator.UpdateLanguage( language );

                // Awaiting the observable yields its last value: the convention day numbers from
                // the type sets that have releases, filtered through GetAvailableConventionDays.
                var conventionDaysWithReleases = await publicationTypes
                                                       .GetConventionDayNumbersHavingReleases()
                                                       .SelectMany( days => GetAvailableConventionDays( days ) )
                                                       .Select( days => days.ToList() )
                                                       .GetAwaiter();

                // The convention releases item is added only when at least one day remains and
                // goes after all type items in the first group.
                if( conventionDaysWithReleases.Any() )
                {
                    entryLaunchItems.Add( CreateLaunchItem( AppResources.label_convention_releases,
                                                            "pub_type_convention_releases.png",
                                                            () => _navigateToReleases.OnNext( _launchItemGenerator
                                                               .CreateConventionReleases(
                                                                    conventionDaysWithReleases,
                                                                    contentLanguage ) ) ) );
                }
            }

            // The downloaded item is always present, so the second group is never empty.
            var defaultLaunchItems = new List<ILaunchItemViewModel>
            {
                CreateLaunchItem( AppResources.label_downloaded,
                                  "pub_type_downloaded.png",
                                  () => _navigateToDownloads.OnNext( _launchItemGenerator.CreateDownloaded() ) )
            };

            // Compares every stored publication card with the same publication in one snapshot of
            // the current catalog. A card counts as out of date when the catalog copy has a newer
            // LastModified; when the catalog lacks it, the lifted comparison on null is false. Any
            // finishes as soon as one card is out of date.
            var outOfDate = await _publicationCollection.GetPublicationCardsAsync()
                                                        .ToObservable()
                                                        .SelectMany( cards => _catalogClient.CurrentCatalog.Take( 1 )
                                                                                            .SelectMany( catalog => cards.ToObservable()
                                                                                                                         .SelectMany( card => catalog.FindPublication( card ).Take( 1 )
                                                                                                                                                     .Select( itemFound => itemFound?.LastModified > card.LastModified ) ) ) )
                                                        .Any( isOutOfDate => isOutOfDate )
                                                        .GetAwaiter();

            // The pending updates item appears only when at least one downloaded publication has a
            // newer catalog version.
            if( outOfDate )
            {
                defaultLaunchItems.Add( CreateLaunchItem( AppResources.label_pending_updates,
                                                         "pub_type_pending_update.png", () =>
                                                             _navigateToPendingUpdates.OnNext(
                                                                 _launchItemGenerator.CreatePendingUpdates() ) ) );
            }

            // The first group holds the type items and the optional convention releases item; the
            // second holds downloaded and, when needed, pending updates.
            return new List<IListGroup<ILaunchItemViewModel>>
            {
                new ListGroup<ILaunchItemViewModel>( entryLaunchItems ),
                new ListGroup<ILaunchItemViewModel>( defaultLaunchItems )
            };
        }
    }
}
