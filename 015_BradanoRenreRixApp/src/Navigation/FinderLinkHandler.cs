/*
 * Turns a parsed finder link into a navigation request. It prefers content that is already
 * installed and falls back to the online catalogue or the media mediator when none is found.
 * TryHandleFinderLink checks the path, parses the link and dispatches on its type. Each branch
 * builds one of the nested navigator classes, or returns null when nothing matches. The navigators
 * only capture what they need, and no work happens until a caller invokes Load, which asks a
 * generator for a view model and announces it through one of the FinderLinkNavigator observables.
 * Callers must subscribe to those observables before calling Load, because the subjects behind
 * them don't replay earlier values.
 */
#nullable enable
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.FinderUriGenerator;
using Bradano.Meps.FinderUriGenerator.Data;
using Bradano.Meps.FinderUriGenerator.Identifiers;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.Navigation
{
    public sealed class FinderLinkHandler : IFinderLinkHandler
    {
        /// <summary>
        /// Every service below, including those the navigators use later, is looked up through this
        /// same locator at the moment it is needed rather than cached.
        /// </summary>
        private readonly IServiceLocator _serviceLocator;

        /// <summary>
        /// Passing no locator falls back to the global ServiceLocator.Current as it stands at
        /// construction, so later changes to the global locator don't reach this instance.
        /// </summary>
        public FinderLinkHandler(IServiceLocator serviceLocator = null)
        {
            this._serviceLocator = serviceLocator ?? ServiceLocator.Current;
        }

        /// <summary>
        /// Returns null when the link has the wrong path, can't be parsed, has an unhandled type,
        /// or names content found neither installed nor in the catalogue. Catalogue and mediator
        /// lookups are awaited as observables: the awaited value is the last item the pipeline
        /// emits, and DefaultIfEmpty turns an empty pipeline into null instead of an exception.
        /// </summary>
        public async Task<INavigationRequest> TryHandleFinderLink(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            // Only the exact path /finder is handled; any other path, including one with a
            // trailing slash, yields null rather than an error.
            if (uri.AbsolutePath != "/finder") return null;

            FinderLinkData linkData = FinderUriParser.GetIdentifier(uri);
            if (linkData == null) return null;

            // Resolved once here and captured by the local function and the catalogue lambdas
            // below.
            IMepsUnit mepsUnit = this._serviceLocator.GetInstance<IMepsUnit>();

            // Builds the key from the link's language, symbol and issue. A missing issue tag
            // becomes 0, and an unknown language symbol makes the whole key null.
            IPublicationKey? GetLinkPublicationKey()
            {
                Language linkLanguage = mepsUnit.GetLanguage(linkData.LanguageSymbol);
                if (linkLanguage == null) return null;
                return new PublicationKey((int)linkLanguage.Id, linkData.PubSymbol, linkData.IssueTagNumber.GetValueOrDefault());
            }

            // Link types without a case fall to the default and yield null.
            switch (linkData.Type)
            {
                default:
                    return null;

                // A verse range first tries an installed Bible, then a Bible listed in the
                // catalogue for the link's language.
                case FinderLinkType.Range:
                {
                    BibleLocation bibleRangeStart = linkData.StartBibleLocation;
                    if (bibleRangeStart == null) return null;

                    // A link without a publication symbol uses the user's current Bible. With a
                    // symbol, the Bible is opened by key, and an unresolvable language skips
                    // opening, leaving this null so the catalogue path runs.
                    IBible installedBible = linkData.PubSymbol == null
                        ? await this._serviceLocator.GetInstance<IBibleService>().GetCurrentBibleAsync()
                        : GetLinkPublicationKey() is IPublicationKey linkKey
                            ? await this._serviceLocator.GetInstance<IPublicationCollection>().OpenBibleAsync(linkKey)
                            : null;

                    // A missing end location collapses the range to its start, as for a link to a
                    // single verse.
                    if (installedBible != null)
                        return new BibleChapterNavigator(
                            installedBible,
                            bibleRangeStart,
                            linkData.EndBibleLocation ?? bibleRangeStart,
                            this._serviceLocator);

                    // An unresolved language leaves this null, so no catalogue language matches.
                    LanguageId? language = mepsUnit.GetLanguage(linkData.LanguageSymbol)?.Id;
                    // Only the first catalogue snapshot and its first language list are read, so
                    // the pipeline finishes after one pass. A language not in the list, or no
                    // catalogue Bible with the link's symbol, empties the sequence and the result
                    // becomes null. The end location is passed on unchanged; CreateBibleLink
                    // treats a null end as the start verse.
                    return await this._serviceLocator.GetInstance<ICatalogClient>().CurrentCatalog
                        .Take(1)
                        .SelectMany(catalog => catalog.Languages.Take(1))
                        .Select(languages => languages.FirstOrDefault(l => l.MepsLanguageId == (int?)language))
                        .Where(l => l != null)
                        .SelectMany(languageSet => languageSet.Bibles.Take(1))
                        .Select(catalogBibles => catalogBibles.FirstOrDefault(bible => bible.Publication.KeySymbol == linkData.PubSymbol))
                        .Where(catalogBible => catalogBible != null)
                        .Select(catalogBible => new RemoteBibleChapterNavigator(
                            catalogBible,
                            linkData.StartBibleLocation,
                            linkData.EndBibleLocation,
                            this._serviceLocator))
                        .DefaultIfEmpty();
                }

                // Needs both a language symbol and a document id. The installed publication must
                // contain the document and be in the link's language.
                case FinderLinkType.Document:
                {
                    var publicationCollection = this._serviceLocator.GetInstance<IPublicationCollection>();
                    string languageSymbol = linkData.LanguageSymbol;
                    if (languageSymbol == null || !linkData.DocumentId.HasValue) return null;
                    int mepsDocumentId = linkData.DocumentId.Value;
                    // Null when the symbol is unknown; the nullable comparison below then matches
                    // no card, because an int never equals null.
                    LanguageId? language = mepsUnit.GetLanguage(linkData.LanguageSymbol)?.Id;
                    var installedPub = (await publicationCollection.GetPublicationCardsContainingDocumentAsync(mepsDocumentId))
                        .FirstOrDefault(pub => pub.PublicationKey.MepsLanguage == (int?)language);

                    // Opening can still fail, and a null result falls through to the catalogue.
                    IPublication installedPublication = installedPub == null
                        ? null
                        : await publicationCollection.OpenPublicationAsync(installedPub.PublicationKey);

                    if (installedPublication != null)
                        return new DocumentNavigator(
                            mepsDocumentId, linkData.StartParagraph, linkData.EndParagraph,
                            installedPublication,
                            this._serviceLocator);

                    // An unknown language becomes a single null item, which Take(1) accepts and
                    // OfNonnullType then drops, giving a null result. Otherwise the first language
                    // content found is searched for publications holding the document, and the
                    // first of them is wrapped in a remote navigator.
                    return await this._serviceLocator.GetInstance<ICatalogClient>().CurrentCatalog
                        .SelectMany(catalog =>
                        {
                            LanguageId? catalogLanguage = mepsUnit.GetLanguage(languageSymbol)?.Id;
                            return catalogLanguage == null
                                ? Observable.Return<ILanguageContent>(null)
                                : catalog.FindLanguage(catalogLanguage.Value).Take(1);
                        })
                        .Take(1)
                        .OfNonnullType<ILanguageContent>()
                        .SelectMany(languageContent => languageContent.GetPublicationsWithDocumentId((uint)mepsDocumentId))
                        .Select(pubs => pubs.FirstOrDefault())
                        .Where(pub => pub != null)
                        .Select(pub => new RemoteDocumentNavigator(
                            mepsDocumentId,
                            linkData.StartParagraph,
                            linkData.EndParagraph,
                            pub,
                            this._serviceLocator))
                        .DefaultIfEmpty();
                }

                // Whole-Bible and Bible-book links both resolve to the publication itself;
                // PublicationNavigator later picks the view to open from the link type.
                case FinderLinkType.Bible:
                case FinderLinkType.BibleBook:
                {
                    Language language = mepsUnit.GetLanguage(linkData.LanguageSymbol);
                    if (language == null) return null;

                    // A six-digit issue tag gains two trailing zero digits, e.g. 123456 becomes
                    // 12345600. Tags of other lengths, and a missing tag, are left as they are.
                    int? issueId = linkData.IssueTagNumber;
                    if (issueId != null && issueId.ToString().Length == 6)
                        issueId *= 100;

                    // An installed card must match the language id, the English symbol and the
                    // issue, with a missing issue compared as 0.
                    var installedPub = (await this._serviceLocator.GetInstance<IPublicationCollection>().GetPublicationCardsAsync())
                        .FirstOrDefault(card => card.PublicationKey.MepsLanguage == (int)language.Id &&
                                                card.UniqueEnglishSymbol == linkData.PubSymbol &&
                                                card.PublicationKey.IssueTagNumber == issueId.GetValueOrDefault());

                    // The catalogue is consulted only when no installed card matches.
                    if (installedPub != null)
                        return new PublicationNavigator(
                            linkData,
                            installedPub,
                            this._serviceLocator);
                    // Only the first language content from the catalogue is used, and a null one
                    // is dropped. A link without a symbol produces a null publication that
                    // OfNonnullType removes, giving a null result. Each catalogue publication
                    // found becomes a navigator, and the await keeps the last one.
                    return await this._serviceLocator.GetInstance<ICatalogClient>().CurrentCatalog
                        .SelectMany(catalog => catalog.FindLanguage(language.Id))
                        .Take(1)
                        .Where(languageContent => languageContent != null)
                        .SelectMany(languageContent => linkData.PubSymbol == null
                            ? Observable.Return<ICatalogPublication>(null)
                            : languageContent.FindPublicationWithEnglishSymbol(linkData.PubSymbol, (uint?)issueId))
                        .OfNonnullType<ICatalogPublication>()
                        .Select(publication => new PublicationNavigator(linkData, publication, this._serviceLocator))
                        .DefaultIfEmpty();
                }

                // Each item the mediator finds is checked against the local media collection: an
                // existing card gives a local player, and a missing card gives a streaming one.
                case FinderLinkType.Media:
                {
                    // Resolved once and shared by whichever navigator is created.
                    var playerGenerator = this._serviceLocator.GetInstance<IPlayerViewModelGenerator>();

                    // No Take(1) bounds this pipeline, so the await lasts until the mediator's
                    // sequence completes and returns the navigator for the last non-null item.
                    return await this._serviceLocator.GetInstance<IRenviniaMediator>().FindMediaItem(linkData)
                        .Where(mediatorItem => mediatorItem != null)
                        .SelectMany(mediatorItem =>
                            this._serviceLocator.GetInstance<IMediaCollection>()
                                .GetMediaCardAsync((MediaKey)mediatorItem.ToMediaKey(this._serviceLocator.GetInstance<IMepsUnit>()))
                                .ToObservable()
                                .Select(mediaCard => mediaCard == null
                                    ? (INavigationRequest)new StreamingMediatorNavigator(playerGenerator, mediatorItem)
                                    : new InstalledMediatorNavigator(playerGenerator, mediaCard)))
                        .DefaultIfEmpty();
                }
            }
        }

        /// <summary>
        /// Builds the player's Bible link from the start book and chapter. Without a start verse no
        /// verse range is set. Otherwise the range runs from the start verse to the end's verse, or
        /// to the start verse when the end or its verse is missing; e.g. start verse 16 with a null
        /// end gives 16 to 16. Only the end's verse is read, and its book and chapter are ignored.
        /// </summary>
        private static BibleFinderLink CreateBibleLink(BibleLocation start, BibleLocation end) =>
            new BibleFinderLink(
                start.Book, start.Chapter,
                !start.Verse.HasValue ? (LinkRange?)null : new LinkRange(
                    start.Verse.Value,
                    end?.Verse ?? start.Verse.Value));

        /// <summary>
        /// Opens a whole publication, either from an installed card or, for a catalogue entry, by
        /// offering a download first. The chosen action is stored in _load, so Load only has to run
        /// it.
        /// </summary>
        private sealed class PublicationNavigator : FinderLinkNavigator
        {
            private readonly FinderLinkData _link;
            private readonly IServiceLocator _serviceLocator;
            /// <summary>
            /// Set by the private constructor to an action that reports false, then replaced by
            /// whichever public constructor chained to it.
            /// </summary>
            private readonly Func<Task<bool>> _load;

            public PublicationNavigator(FinderLinkData link, IPublicationCard pubCard, IServiceLocator serviceLocator) : this(link, serviceLocator) =>
                this._load = () => Navigate(pubCard);

            public PublicationNavigator(FinderLinkData link, ICatalogPublication publication, IServiceLocator serviceLocator) : this(link, serviceLocator) =>
                this._load = () => PromptDownload(publication);

            private PublicationNavigator(FinderLinkData link, IServiceLocator serviceLocator)
            {
                this._link = link;
                this._serviceLocator = serviceLocator;
                this._load = () => Task.FromResult(false);
            }

            public override Task<bool> Load(IDialogInteractionViewModel interactions) => this._load();

            /// <summary>
            /// Reports true as soon as the prompt is raised, not when the download finishes. The
            /// pipeline ends after its first result. A Download choice waits for the installation
            /// tracker to deliver a non-null card and then navigates, while Cancel yields false;
            /// either result is discarded.
            /// </summary>
            private Task<bool> PromptDownload(ICatalogPublication publication)
            {
                var downloadPrompt = this._serviceLocator.GetInstance<IPublicationNavigationViewModelGenerator>()
                    .CreateDownloadPrompt(publication);

                downloadPrompt.Download.SelectMany(_ =>
                        this._serviceLocator.GetInstance<IInstallationTracker>()
                            .TrackInstallation(publication.GetPublicationKey()))
                    .Where(pubCard => pubCard != null)
                    .SelectMany(Navigate)
                    .Merge(downloadPrompt.Cancel.Select(_ => false))
                    .Take(1)
                    .Subscribe();

                // The subscription above is made before the prompt goes out, so a choice made
                // while the prompt is shown reaches the pipeline.
                this.RaiseDownloadPrompt(downloadPrompt);

                return Task.FromResult(true);
            }

            /// <summary>
            /// A publication type value of 1 takes the branch that opens the card as a Bible and
            /// routes by link type; every other type shows the table of contents. Returns false
            /// only when that Bible can't be opened.
            /// </summary>
            private async Task<bool> Navigate(IPublicationCard pubCard)
            {
                if (pubCard.PublicationType.Value == 1)
                {
                    IBible bible = await this._serviceLocator.GetInstance<IPublicationCollection>()
                        .OpenBibleAsync(pubCard.PublicationKey);
                    if (bible != null)
                    {
                        var mepsUnit = this._serviceLocator.GetInstance<IMepsUnit>();
                        // A Bible-book link needs a book number. The book is looked up with the
                        // first Bible info and the link's language. When there is no book number
                        // or no such book, no event is raised here, and the method still returns
                        // true.
                        if (this._link.Type == FinderLinkType.BibleBook && this._link.Book is int book)
                        {
                            var bibleBook = mepsUnit.GetBibleBook(
                                book,
                                mepsUnit.GetBibleInfos().First(),
                                mepsUnit.GetLanguage(this._link.LanguageSymbol).Id);
                            if (bibleBook != null)
                                this.RaiseNavigateToBibleBook(this._serviceLocator.GetInstance<IBibleNavigationViewModelGenerator>()
                                    .CreateBibleBook(bible, bibleBook));
                        }

                        if (this._link.Type == FinderLinkType.Bible)
                        {
                            // The current Bible is set before the root view model is created,
                            // since CreateBibleRoot is given no Bible of its own.
                            await this._serviceLocator.GetInstance<IBibleService>().SetCurrentBibleAsync(bible.PublicationKey);
                            this.RaiseNavigateToBible(this._serviceLocator.GetInstance<IRootNavigationViewModelGenerator>()
                                .CreateBibleRoot());
                        }
                    }
                    else
                        return false;
                }
                else
                    this.RaiseNavigateToToc(await this._serviceLocator.GetInstance<IPublicationNavigationViewModelGenerator>()
                        .CreateToc(pubCard));

                return true;
            }
        }

        /// <summary>
        /// Plays a Bible range from a catalogue Bible that isn't installed. Load returns true only
        /// when the generator produces a player, which is then raised on PlayVideo.
        /// </summary>
        private sealed class RemoteBibleChapterNavigator : FinderLinkNavigator
        {
            private readonly ICatalogBible _bible;
            private readonly BibleLocation _start;
            private readonly BibleLocation _end;
            private readonly IServiceLocator _serviceLocator;

            public RemoteBibleChapterNavigator(ICatalogBible bible, BibleLocation start, BibleLocation end,
                IServiceLocator serviceLocator)
            {
                this._bible = bible;
                this._start = start;
                this._end = end;
                this._serviceLocator = serviceLocator;
            }

            public override async Task<bool> Load(IDialogInteractionViewModel interactions)
            {
                var playerVm = await this._serviceLocator.GetInstance<IPlayerViewModelGenerator>()
                    .FromRemoteBibleLink(
                        this._bible,
                        CreateBibleLink(this._start, this._end),
                        interactions);
                if (playerVm != null)
                {
                    this.RaisePlayVideo(playerVm);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Works like the remote Bible navigator, but plays from an installed Bible and calls the
        /// installed-link generator method.
        /// </summary>
        private sealed class BibleChapterNavigator : FinderLinkNavigator
        {
            private readonly IBible _bible;
            private readonly BibleLocation _start;
            private readonly BibleLocation _end;
            private readonly IServiceLocator _serviceLocator;

            public BibleChapterNavigator(IBible bible, BibleLocation start, BibleLocation end,
                IServiceLocator serviceLocator)
            {
                this._bible = bible;
                this._start = start;
                this._end = end;
                this._serviceLocator = serviceLocator;
            }

            public override async Task<bool> Load(IDialogInteractionViewModel interactions)
            {
                var playerVm = await this._serviceLocator.GetInstance<IPlayerViewModelGenerator>().FromInstalledBibleLink(
                    this._bible,
                    CreateBibleLink(this._start, this._end),
                    interactions);
                if (playerVm != null)
                {
                    this.RaisePlayVideo(playerVm);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Plays part of a document from a catalogue publication. With no start paragraph the
        /// document link carries no range; a missing end makes a single-paragraph range, e.g. start
        /// 4 gives 4 to 4.
        /// </summary>
        private sealed class RemoteDocumentNavigator : FinderLinkNavigator
        {
            private readonly int _mepsDocumentId;
            private readonly int? _startParagraph;
            private readonly int? _endParagraph;
            private readonly ICatalogPublication _publication;
            private readonly IServiceLocator _serviceLocator;

            public RemoteDocumentNavigator(int mepsDocumentId, int? startParagraph, int? endParagraph,
                ICatalogPublication publication, IServiceLocator serviceLocator)
            {
                this._mepsDocumentId = mepsDocumentId;
                this._startParagraph = startParagraph;
                this._endParagraph = endParagraph;
                this._publication = publication;
                this._serviceLocator = serviceLocator;
            }

            public override async Task<bool> Load(IDialogInteractionViewModel interactions)
            {
                var playerVm = await this._serviceLocator.GetInstance<IPlayerViewModelGenerator>()
                    .FromDocumentFinderLink(
                        new DocumentFinderLink(
                            this._mepsDocumentId,
                            this._startParagraph == null
                                ? (LinkRange?)null
                                : new LinkRange(this._startParagraph.Value, this._endParagraph ?? this._startParagraph.Value)),
                        this._publication,
                        interactions);
                if (playerVm != null)
                {
                    this.RaisePlayVideo(playerVm);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Counterpart for a document inside an installed publication, with the same paragraph
        /// range rules and the same true-only-on-player result.
        /// </summary>
        private sealed class DocumentNavigator : FinderLinkNavigator
        {
            private readonly int _mepsDocumentId;
            private readonly int? _startParagraph;
            private readonly int? _endParagraph;
            private readonly IPublication _publication;
            private readonly IServiceLocator _serviceLocator;

            public DocumentNavigator(int mepsDocumentId, int? startParagraph, int? endParagraph,
                IPublication publication, IServiceLocator serviceLocator)
            {
                this._mepsDocumentId = mepsDocumentId;
                this._startParagraph = startParagraph;
                this._endParagraph = endParagraph;
                this._publication = publication;
                this._serviceLocator = serviceLocator;
            }

            public override async Task<bool> Load(IDialogInteractionViewModel interactions)
            {
                var playerVm = await this._serviceLocator.GetInstance<IPlayerViewModelGenerator>().FromDocumentFinderLink(
                    new DocumentFinderLink(
                        this._mepsDocumentId,
                        this._startParagraph == null
                            ? (LinkRange?)null
                            : new LinkRange(this._startParagraph.Value, this._endParagraph ?? this._startParagraph.Value)),
                    this._publication,
                    interactions);
                if (playerVm != null)
                {
                    this.RaisePlayVideo(playerVm);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Plays a mediator item that has no local card, passing the dialog interactions on to the
        /// generator.
        /// </summary>
        private sealed class StreamingMediatorNavigator : FinderLinkNavigator
        {
            private readonly IPlayerViewModelGenerator _playerGenerator;
            private readonly IMediaItem _mediatorItem;

            public StreamingMediatorNavigator(IPlayerViewModelGenerator playerGenerator, IMediaItem mediatorItem)
            {
                this._playerGenerator = playerGenerator;
                this._mediatorItem = mediatorItem;
            }

            public override async Task<bool> Load(IDialogInteractionViewModel interactions)
            {
                var playerVm = await this._playerGenerator.FromRemoteMediatorMedia(this._mediatorItem, interactions);
                if (playerVm != null)
                {
                    this.RaisePlayVideo(playerVm);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Plays a locally installed media card; the dialog interactions given to Load are not
        /// used.
        /// </summary>
        private sealed class InstalledMediatorNavigator : FinderLinkNavigator
        {
            private readonly IPlayerViewModelGenerator _playerGenerator;
            private readonly IMediaCard _installedVideo;

            public InstalledMediatorNavigator(IPlayerViewModelGenerator playerGenerator, IMediaCard installedVideo)
            {
                this._playerGenerator = playerGenerator;
                this._installedVideo = installedVideo;
            }

            public override async Task<bool> Load(IDialogInteractionViewModel interactions)
            {
                var playerVm = await this._playerGenerator.FromInstalledMediatorMedia(this._installedVideo);
                if (playerVm != null)
                {
                    this.RaisePlayVideo(playerVm);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Base for every navigator. Load does the work and announces its outcome on one of the
        /// observables below. These are backed by plain subjects, which don't replay, so a
        /// subscriber added after Load raised an event misses it.
        /// </summary>
        private abstract class FinderLinkNavigator : INavigationRequest
        {
            public IObservable<IPlayerViewModel> PlayVideo { get; }
            public IObservable<IPublicationTocViewModel> NavigateToToc { get; }
            public IObservable<IBibleBookTocViewModel> NavigateToBibleBook { get; }
            public IObservable<IBibleViewModel> NavigateToBible { get; }
            public IObservable<IDownloadPublicationPromptViewModel> PromptPublicationDownload { get; }

            public abstract Task<bool> Load(IDialogInteractionViewModel interactions);

            /// <summary>
            /// AsObservable in the constructor hides these subjects from consumers, so only
            /// subclasses can push values, through the Raise methods.
            /// </summary>
            private readonly Subject<IPlayerViewModel> _playVideo = new Subject<IPlayerViewModel>();
            private readonly Subject<IPublicationTocViewModel> _navigateToToc = new Subject<IPublicationTocViewModel>();
            private readonly Subject<IBibleBookTocViewModel> _navigateToBibleBook = new Subject<IBibleBookTocViewModel>();
            private readonly Subject<IBibleViewModel> _navigateToBible = new Subject<IBibleViewModel>();
            private readonly Subject<IDownloadPublicationPromptViewModel> _downloadPrompt = new Subject<IDownloadPublicationPromptViewModel>();

            protected FinderLinkNavigator()
            {
                this.PlayVideo = this._playVideo.AsObservable();
                this.NavigateToToc = this._navigateToToc.AsObservable();
                this.NavigateToBibleBook = this._navigateToBibleBook.AsObservable();
                this.NavigateToBible = this._navigateToBible.AsObservable();
                this.PromptPublicationDownload = this._downloadPrompt.AsObservable();
            }

            /// <summary>
            /// Each Raise method emits synchronously to the current subscribers before returning,
            /// and none of the subjects is ever completed.
            /// </summary>
            protected void RaisePlayVideo(IPlayerViewModel player) => this._playVideo.OnNext(player);
            protected void RaiseNavigateToToc(IPublicationTocViewModel toc) => this._navigateToToc.OnNext(toc);
            protected void RaiseNavigateToBibleBook(IBibleBookTocViewModel book) => this._navigateToBibleBook.OnNext(book);
            protected void RaiseNavigateToBible(IBibleViewModel bible) => this._navigateToBible.OnNext(bible);
            protected void RaiseDownloadPrompt(IDownloadPublicationPromptViewModel prompt) => this._downloadPrompt.OnNext(prompt);
        }
    }
}
