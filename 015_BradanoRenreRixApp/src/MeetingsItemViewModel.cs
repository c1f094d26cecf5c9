/*
 * Builds one meetings entry for the home screen from the first catalog publication of a given
 * document class that matches a target date and language, and tracks whether that publication is
 * installed. The two factory methods choose the class, title, icon and a function that finds the
 * meeting document inside an opened publication. GetPublicationData chains CatalogedPublications
 * and InstalledPublication into a stream of (item, publication) pairs. The constructor subscribes
 * to that stream and rewrites Publication, MediaItem and Overview on each emission. Select reads
 * those properties once when it runs and forwards to whichever command applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.Home;
using Bradano.Meps.Jwpub;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App
{
    namespace ViewModels.Home.Meetings
    {
        // The 'internal sealed' part here is load-bearing
        // Without it, ReactiveUI will unregister the instance when you subscribe/unsubscribe to properties
        // More info here: https://github.com/reactiveui/ReactiveUI/issues/1904#issuecomment-484346176
        internal sealed class MeetingsItemViewModel : ReactiveObject, IHomeViewModel.IMeetingsSectionViewModel.IMeetingsItemViewModel
        {
            private MeetingsItemViewModel(
                string title,
                string icon,
                ILibraryItemViewModelGenerator libraryItemGenerator,
                IRemoteMediaOperationsGenerator remoteOpsGenerator,
                IObservable<(IPublicationItemViewModel pubItem, IPublication? pub)> pubData,
                Func<IPublication, Document?> documentProvider)
            {
                this.Title = title;
                this.Icon = icon;
                // Take(1) on each WhenAnyValue reads the current value once instead of following
                // later changes. With no Publication, OfNonnullType yields nothing and
                // DefaultIfEmpty still returns a single Unit, so the command completes. The media
                // item's Select wins when present. Otherwise a publication still downloading is
                // left alone, and any other publication runs its own Select.
                this.Select = ReactiveCommand.CreateFromObservable(() => this
                    .WhenAnyValue(vm => vm.Publication)
                    .Take(1)
                    .OfNonnullType<IPublicationItemViewModel>()
                    .SelectMany(pubItem => this
                        .WhenAnyValue(vm => vm.MediaItem)
                        .Take(1)
                        .SelectMany(mediaItem => mediaItem?.Select?.Execute()
                            ?? (pubItem.VisualState == LibraryItemVisualState.Downloading
                                ? Observable.Return(Unit.Default)
                                : pubItem.Select.Execute())))
                    .DefaultIfEmpty(Unit.Default));
                // Each emission replaces the whole displayed state, so all three properties are
                // set on every path below.
                pubData.Subscribe(args =>
                {
                    // The previous view models are disposed before they are overwritten, because
                    // nothing else keeps a reference to them once replaced.
                    this.Publication?.Dispose();
                    this.MediaItem?.Dispose();

                    this.Publication = args.pubItem;
                    // A null item means no catalog publication matched the date and language.
                    if (args.pubItem is null)
                    {
                        this.Overview = AppResources.message_content_not_available;
                        this.MediaItem = null;
                        return;
                    }

                    // A document is found only when the publication is installed and opened, and
                    // the provider finds a document for the date. A catalog entry that is not
                    // installed falls through to the download prompt.
                    if (args.pub is IPublication pub && documentProvider(pub) is Document meetingsDoc)
                    {
                        this.Overview = meetingsDoc.Title;

                        // Only a video attached to the meeting document becomes the playable media
                        // item. Without one, the entry shows just the overview text.
                        if (pub.FindMultimediaForDocument(meetingsDoc, MajorMediaType.Video) is Multimedia invitation)
                        {
                            this.MediaItem = libraryItemGenerator
                                .CreateDocument(meetingsDoc.TocTitle, pub, meetingsDoc, invitation,
                                    remoteOpsGenerator.CreateIndividualMultimediaOperations(pub));
                        }
                        else
                        {
                            this.MediaItem = null;
                        }
                    }
                    else
                    {
                        this.Overview = AppResources.action_download;
                        this.MediaItem = null;
                    }
                });
            }

            /// <summary>
            /// The catalog is queried by the study edition class, but the document is the first
            /// linked dated document classed as a study article.
            /// </summary>
            public static IHomeViewModel.IMeetingsSectionViewModel.IMeetingsItemViewModel CreateBradanoMeeting(
                DateTime targetDate,
                LanguageId language,
                ILibraryItemViewModelGenerator libraryItemGenerator,
                IRemoteMediaOperationsGenerator remoteOpsGenerator,
                ICatalogClient catalogClient,
                IPublicationCollection pubCollection,
                IInstallationTracker installationTracker)
                => new MeetingsItemViewModel(AppResources.navigation_meetings_bradano_study,
                    "pub_type_bradano.png",
                    libraryItemGenerator,
                    remoteOpsGenerator,
                    GetPublicationData(DocumentClassification.BradanoStudyEdition, targetDate,
                        language, catalogClient, pubCollection, installationTracker, libraryItemGenerator),
                    pub => pub.GetLinkedDatedDocuments(targetDate).FirstOrDefault(doc => doc.Class == DocumentClassification.BradanoStudyArticle));

            /// <summary>
            /// Unlike the study meeting, one class is used both for the catalog query and for the
            /// document, and documents come from GetDatedDocuments rather than linked ones.
            /// </summary>
            public static IHomeViewModel.IMeetingsSectionViewModel.IMeetingsItemViewModel
                CreateLifeAndMinistryMeeting(DateTime targetDate,
                    LanguageId language,
                    ILibraryItemViewModelGenerator libraryItemGenerator,
                    IRemoteMediaOperationsGenerator remoteOpsGenerator,
                    ICatalogClient catalogClient,
                    IPublicationCollection pubCollection,
                    IInstallationTracker installationTracker)
                => new MeetingsItemViewModel(AppResources.navigation_meetings_life_and_ministry,
                    "pub_type_meeting_workbook.png",
                    libraryItemGenerator,
                    remoteOpsGenerator,
                    GetPublicationData(DocumentClassification.MeetingWorkbook, targetDate,
                        language, catalogClient, pubCollection, installationTracker, libraryItemGenerator),
                    pub => pub
                        .GetDatedDocuments(targetDate)
                        .FirstOrDefault(doc => doc.Class == DocumentClassification.MeetingWorkbook));


            public string Title { get; }
            /// <summary>
            /// Stays empty until the publication stream emits for the first time.
            /// </summary>
            [Reactive]
            public string Overview { get; private set; } = string.Empty;
            public string Icon { get; }
            [Reactive]
            public IPublicationItemViewModel? Publication { get; private set; }
            /// <summary>
            /// Null when nothing is installed, no document matches, or the document has no video.
            /// </summary>
            [Reactive]
            public IMediaItemViewModel? MediaItem { get; private set; }
            public ReactiveCommand<Unit, Unit> Select { get; }

            /// <summary>
            /// Runs once for every catalog the client emits. If the language is not in a catalog,
            /// OfNonnullType yields nothing and DefaultIfEmpty emits an empty sequence. That way
            /// downstream still gets a "nothing found" value instead of no value at all. The
            /// classification is passed to the language pack as its uint value.
            /// </summary>
            private static IObservable<IEnumerable<ICatalogPublication>> CatalogedPublications(
                DocumentClassification docClass, DateTime targetDate, LanguageId language, ICatalogClient catalogClient)
                => catalogClient.CurrentCatalog.SelectMany(catalog => catalog
                    .FindLanguage(language)
                    .OfNonnullType()
                    .SelectMany(languagePack => languagePack
                        .GetPublicationsMatching((uint) docClass, targetDate))
                    .DefaultIfEmpty(Enumerable.Empty<ICatalogPublication>()));


            /// <summary>
            /// Emits each time the tracker reports on this publication key. A present card opens
            /// the installed publication asynchronously, and a null card (not installed) emits null
            /// right away.
            /// </summary>
            private static IObservable<IPublication?> InstalledPublication(
                ICatalogPublication catalogPub,
                IInstallationTracker installationTracker,
                IPublicationCollection pubCollection)
                => installationTracker
                    .TrackInstallation(catalogPub.GetPublicationKey())
                    .SelectMany(pubCard => pubCard switch
                    {
                        { } => pubCollection.OpenPublicationAsync(pubCard!.PublicationKey).ToObservable(),
                        _ => Observable.Return<IPublication?>(null)
                    });

            /// <summary>
            /// Defer starts the catalog query only when subscribed, so each subscriber gets its own
            /// query. Only the first matching catalog publication is kept. Switch drops install
            /// tracking for an earlier catalog result once a newer catalog emits. The three
            /// outcomes map as follows. No catalog match gives (null, null), which shows "not
            /// available". A match that is not installed gives a plain publication item with a null
            /// publication, which shows "download". An installed match gives a downloaded item
            /// built from its publication card.
            /// </summary>
            private static IObservable<(IPublicationItemViewModel? pubItem, IPublication? pub)> GetPublicationData(
                DocumentClassification docClass,
                DateTime targetDate,
                LanguageId language,
                ICatalogClient catalogClient,
                IPublicationCollection pubCollection,
                IInstallationTracker installationTracker,
                ILibraryItemViewModelGenerator libraryItemGenerator)
                => Observable.Defer(() =>
                    CatalogedPublications(docClass, targetDate, language, catalogClient)
                        .Select(catalogPubs => catalogPubs.FirstOrDefault())
                        .Select(catalogPub => catalogPub switch
                        {
                            { } => InstalledPublication(catalogPub, installationTracker, pubCollection)
                                .Select(pub => (catalogPub, pub)),
                            _ => Observable.Return((catalogPub, pub: (IPublication?) null))
                        })
                        .Switch()
                        .Select(pubData => (item: pubData.catalogPub switch
                        {
                            { } catalogPub => pubData.pub switch
                            {
                                { } pub => libraryItemGenerator.CreateDownloadedPublication(pub.PublicationCard,
                                    catalogPub),
                                _ => libraryItemGenerator.CreatePublication(catalogPub)
                            },
                            _ => null
                        }, pub: pubData.pub)));
        }
    }
}
