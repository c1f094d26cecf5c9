/*
 * Builds the list shown for one convention day: publication cards from the current catalog,
 * followed by media cards from the mediator, wrapped in a single group. The stream reacts to
 * catalog and language changes and restarts the inner queries via Switch. It is replayed so the
 * loader can connect it on demand and take the latest result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App;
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
using System;
using System.Reactive.Linq;
using SignsCollection = System.Collections.Generic.IEnumerable<Bradano.RenreRix.App.ListGroup<object>>;
using SignsConnectableObservable = System.Reactive.Subjects.IConnectableObservable<Bradano.RenreRix.App.ListGroup<object>[]>;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public class ConventionReleasesViewModel : CollectionViewModelBase<ListGroup<object>>, IConventionDayReleasesViewModel
    {
        private readonly SignsConnectableObservable _children;

        public string Title { get; } = AppResources.label_convention_releases;
        public string EmptyStateLabel { get; } = AppResources.message_no_videos;

        public ConventionReleasesViewModel(
            int conventionDay,
            ICatalogClient catalogClient,
            IRenviniaMediator mediator,
            IContentLanguageViewModel contentLanguage,
            ILibraryItemViewModelGenerator viewModelGenerator,
            IMepsUnit mepsUnit)
        {
            ContentLanguage = contentLanguage;

            // Resolves the selected content language to a language entity, dropping nulls at both
            // steps so the later queries never receive a missing language.
            var currentLanguage = ContentLanguage.WhenAnyValue(language => language.SelectedLanguage).OfNonnullType<ILanguageViewModel>().Select(language => mepsUnit.GetLanguage(language.LanguageId)).OfNonnullType<Language>();

            // Each catalog or language change switches to the newest language set, and languages
            // absent from the catalog are filtered out.
            _children = catalogClient.CurrentCatalog.Select(catalog => currentLanguage.Select(language => catalog.FindLanguage(language.Id)).Switch()).Switch()
                .Where(languageSet => languageSet != null)
                .Select(languageSet => languageSet.PublicationTypes).Switch()
                .SelectMany(pubTypeSet => pubTypeSet.GetConventionReleases())
                .Select(releases => releases.Where(release => release.ConventionReleaseDayNumber.HasValue && release.ConventionReleaseDayNumber == conventionDay))
                .Select(releases => releases.Select(viewModelGenerator.CreatePublicationCard))
                .Select(pubReleases =>
                    {
                        // Media releases are fetched only for the language current at that moment
                        // (Take(1)), and publication cards are placed before media cards.
                        return currentLanguage.Take(1).SelectMany(language => mediator.GetConventionReleases(language, conventionDay))
                            .Select(releases => releases.Select(viewModelGenerator.CreateMediaCard))
                            .Select(mediaReleases => pubReleases.Cast<object>().Concat(mediaReleases));
                    })
                .Switch()
                .Select(releases => new[] { new ListGroup<object>(releases) })
                .Replay(1);
        }

        public IContentLanguageViewModel ContentLanguage { get; }

        protected override async Task<SignsCollection> LoadChildrenAsync()
        {
            // Connecting starts the upstream subscriptions. FirstAsync then awaits the first
            // result, or returns the replayed one if it was already produced.
            _children.Connect();
            return await _children.FirstAsync();
        }
    }
}
