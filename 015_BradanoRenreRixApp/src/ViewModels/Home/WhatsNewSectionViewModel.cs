/*
 * Builds the home screen's "what's new" section: recent catalog publications and new media for the
 * selected content language. Two replayed observables are built in the constructor. One re-queries
 * the current catalog whenever the catalog or the language changes. The other asks the mediator
 * for new media whenever the language changes. Each stream feeds the section's own card
 * collections and flags, and also feeds the full-list view model that the Navigate command creates
 * later. GetNewestPublications and its local filter choose which catalog entries count as new,
 * within a window that ends at the latest date.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI.Fody.Helpers;
using ReactiveUI;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Mediator;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.ViewModels.Home
{

    internal sealed class WhatsNewSectionViewModel : ReactiveObject, IHomeViewModel.IWhatsNewSectionViewModel
    {

        #region Fields

        /// <summary>
        /// Date-only upper bound of the "new" window, also the anchor from which the window's start
        /// is computed.
        /// </summary>
        private readonly DateTime _latestDate;
        #endregion

        #region Constructors

        public WhatsNewSectionViewModel(DateTime latestDate, IContentLanguageViewModel contentLanguage, ICatalogClient catalogClient, IRenviniaMediator mediator, IMepsUnit mepsUnit,
                                        ILibraryItemViewModelGenerator libraryItemGenerator)
        {
            // Time of day is dropped so that comparisons against this bound include the whole
            // latest day.
            _latestDate = latestDate.Date;
            this.SectionTitle = AppResources.navigation_whats_new;
            // Both loading flags start true and are cleared only by the first emission of their
            // stream, so the view shows a loading state until data arrives.
            this.PublicationsLoading = true;
            this.MediaLoading = true;
            this.NoNewPublicationsMessage = AppResources.messages_no_new_publications;
            this.NoNewMediaMessage = AppResources.message_no_media_items;

            this.Language = contentLanguage;
            this.Publications = new ObservableCollection<IPublicationCardViewModel>();
            this.Media = new ObservableCollection<IMediaCardViewModel>();

            // Switch keeps only the inner stream of the most recent catalog. Within it, each
            // non-null language selection is looked up in that catalog, and a language the catalog
            // lacks yields an empty list.
            var publications = catalogClient.CurrentCatalog
                                            .Select(catalog => contentLanguage.WhenAnyValue(lang => lang.SelectedLanguage)
                                                                              .OfNonnullType<ILanguageViewModel>()
                                                                              .SelectMany(selectedLanguage => catalog.FindLanguage((uint)selectedLanguage.LanguageId)
                                                                                                                     .SelectMany(language => language is null
                                                                                                                                                 ? Observable.Return(Enumerable.Empty<ICatalogPublication>())
                                                                                                                                                 : GetNewestPublications(language))))
                                            .Switch()
                                            .Select(newPubs => newPubs.OrderByDescending(pub => pub.CatalogedOn)
                                                                      .ThenByDescending(pub => pub.IssueTagNumber)
                                                                      .ThenBy(pub => pub.Title.StripPunctuation()))
                                            .Select(newPubs => newPubs.Select(pub => libraryItemGenerator.CreatePublicationCard(pub)))
                                            .DefaultIfEmpty(Enumerable.Empty<IPublicationCardViewModel>())
                                            .Replay(1)
                                            .AutoConnect();

            // Language ids are resolved through mepsUnit, and selections without an id or without
            // a resolved language are dropped. Each remaining language starts a mediator request,
            // and its results are merged through SelectMany.
            var media = contentLanguage.WhenAnyValue(vm => vm.SelectedLanguage)
                                       .Select(languageVm => languageVm?.LanguageId is int id ? mepsUnit.GetLanguage(id) : null)
                                       .OfNonnullType<Language>()
                                       .SelectMany(language => mediator.GetNewMedia(language))
                                       .DefaultIfEmpty(Enumerable.Empty<IMediaItem>())
                                       .Replay(1)
                                       .AutoConnect();

            // Creates the full-list view model on each execution, reusing the replayed streams.
            // Its loading flag is recomputed whenever either section flag changes and is true only
            // while both are still loading. Media cards here are created with a true argument,
            // whereas the section's own cards use false.
            this.Navigate = ReactiveCommand.Create<ILibraryItemCollectionViewModel>(() => new LibraryItemCollectionViewModel(this.SectionTitle, contentLanguage, Observable.Merge(this.WhenAnyValue(vm => vm.PublicationsLoading),
                                                                                                                                                 this.WhenAnyValue(vm => vm.MediaLoading))
                                                                                                                                   .Select(_ => this.PublicationsLoading && this.MediaLoading),
                                                                                                media.Select(videos => videos.Select(video => libraryItemGenerator.CreateMediatorVideoItem(video, true)))
                                                                                                     .Select(media => new ObservableCollection<IListGroup<IMediaCardViewModel>>(new[]
                                                                                                     {
                                                                                                         new ListGroup<IMediaCardViewModel>(AppResources.navigation_media, media)
                                                                                                     })),
                                                                                                publications.Select(pubs => new ListGroup<IPublicationCardViewModel>(AppResources.navigation_publications, pubs))
                                                                                                            .Select(pubs => new ObservableCollection<IListGroup<IPublicationCardViewModel>>(new[] { pubs }))));

            // The loading flag is cleared before the collection is replaced.
            // NewPublicationsAvailable is set last, from the same emitted list.
            publications.Do(_ => this.PublicationsLoading = false)
                        .Do(publications => this.Publications = new ObservableCollection<IPublicationCardViewModel>(publications))
                        .Subscribe(pubs => this.NewPublicationsAvailable = pubs.Any());

            // Media cards are built anew for each emission, so the section's collection is
            // replaced rather than appended to.
            media.Select(videos => videos.Select(video => libraryItemGenerator.CreateMediatorVideoItem(video, false)))
                 .Do(_ => this.MediaLoading = false)
                 .Do(media => this.Media = new ObservableCollection<IMediaCardViewModel>(media))
                 .Subscribe(media => this.NewMediaAvailable = media.Any());
        }

        #endregion

        #region Properties
        
        public string SectionTitle { get; }
        [Reactive] public bool PublicationsLoading { get; private set; }
        [Reactive] public bool MediaLoading { get; private set; }
        [Reactive] public bool NewPublicationsAvailable { get; private set; }
        [Reactive] public bool NewMediaAvailable { get; private set; }
        public string NoNewPublicationsMessage { get; }
        public string NoNewMediaMessage { get; }

        public IContentLanguageViewModel Language { get; }
        [Reactive] public ObservableCollection<IPublicationCardViewModel> Publications { get; private set; }
        [Reactive] public ObservableCollection<IMediaCardViewModel> Media { get; private set; }

        public ReactiveCommand<Unit, ILibraryItemCollectionViewModel> Navigate { get; }

        #endregion

        #region Methods
        
        /// <summary>
        /// Emits a single list once the type-set and publication sources complete, because ToList
        /// gathers everything before emitting. Only the first emission of the type sets, of each
        /// set's publications and of each publication's attributes is used.
        /// </summary>
        private IObservable<IEnumerable<ICatalogPublication>> GetNewestPublications(ILanguageContent languageSet)
        {
            // Goes back 45 days and snaps to the first of that month. For a latest date on day 10
            // of a month M, 45 days back lands in month M-2, so the window starts on day 1 of M-2.
            var earliestDate = this._latestDate.Date.AddDays(-45).Date;
            earliestDate = new DateTime(earliestDate.Year, earliestDate.Month, 1);

            // Applies extra rules only to publications with a positive issue tag number. Anything
            // not caught by a rule is kept.
            bool IsCandidatePub(ICatalogPublication pub, IEnumerable<PublicationAttribute>? attributes)
            {
                // Because && binds tighter than ||, this branch is taken for type 14 when the pub
                // has a "Study" attribute or its issue tag ends in 01 or 15.
                if (pub.PublicationTypeId == 14)
                {
                    if (attributes != null && attributes.Any(attr => attr.Name == "Study")
                        || pub.IssueTagNumber.ToString().EndsWith("01")
                        || pub.IssueTagNumber.ToString().EndsWith("15"))
                    {
                        // The tag's characters at positions 4 and 5 are read as a month. For
                        // example, "03" gives month 3, which with the publication's year is
                        // compared against the window start.
                        if (int.TryParse(pub.IssueTagNumber.ToString().Substring(4, 2), out var publishMonth))
                        {
                            var pubDate = new DateTime((int)pub.Year, publishMonth, 1);
                            return pubDate >= earliestDate;
                        }

                        // If those characters do not parse as a number, the publication is kept.
                        return true;
                    }
                }

                // Type 14 entries that reach here failed the branch above, or had no month to test
                // in it. Type 13, and type 14 with a "Public" attribute, are kept only from year
                // 2018 on.
                if (pub.PublicationTypeId == 13 ||
                    pub.PublicationTypeId == 14 && attributes != null && attributes.Any(attr => attr.Name == "Public"))
                    return pub.Year >= 2018;

                return true;
            }

            // The type set with id 1 is skipped entirely.
            return languageSet.PublicationTypes
                              .Take(1)
                              .SelectMany(typeSets => typeSets)
                              .Where(typeSet => typeSet.Id != 1)
                              .SelectMany(typeSet => typeSet.Publications.Take(1))
                              .SelectMany(publications => publications)
                              .SelectMany(pub => pub.Attributes.Take(1).Select(attributes => (Attributes: attributes, pub.GenerallyAvailableDate, pub.CatalogedOn, Pub: pub)))
                              // Only the newest publications
                              .Where(pubData => pubData.GenerallyAvailableDate is DateTimeOffset date
                                                    ? date <= this._latestDate && date >= earliestDate
                                                    : pubData.CatalogedOn >= earliestDate)
                              .Where(pubData => !(pubData.Pub.IssueTagNumber > 0) || IsCandidatePub(pubData.Pub, pubData.Attributes))
                              .Select(entry => entry.Pub)
                              .ToList();
        }
        #endregion
    }
}
