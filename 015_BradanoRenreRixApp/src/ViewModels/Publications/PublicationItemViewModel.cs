/*
 * Presents one publication in a library list and keeps its title, size label, download progress
 * and visual state in step with installation activity. Two factories feed a private constructor: a
 * catalog entry brings a modified time and a download delegate, while a sideloaded card has
 * neither. The constructor wires everything around one replayed stream of the installed card,
 * which the Select command, the menu, the progress pipelines and the size label all read.
 * Subscriptions live in a shared disposable bag, so Dispose must be called to stop them.
 */
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.RenreRix.Catalog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CoreUnit = Bradano.RenreRix.Meps.Unit.IMepsUnit;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    /// <summary>
    /// Also exposes Inform and Prompt interactions, so installer and download calls can receive
    /// this object and show dialogs through the view.
    /// </summary>
    public sealed class PublicationItemViewModel : ReactiveObject, IPublicationItemViewModel, IDialogInteractionViewModel, IDisposable
    {
        /// <summary>
        /// Backing fields for the reactive properties; each setter raises change notifications only
        /// when the value differs.
        /// </summary>
        private string title;
        private string shortTitle;
        private string issueTitle;
        private string fileSizeLabel;
        private double downloadProgress;
        private LibraryItemVisualState visualState;

        /// <summary>
        /// Collects the replay connection and every pipeline subscription made in the constructor,
        /// so one Dispose releases them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Pushes table-of-contents view models that Select builds; the view sees them only through
        /// the read-only NavigateToPublication.
        /// </summary>
        private readonly Subject<IPublicationTocViewModel> _navigateToPub =
            new Subject<IPublicationTocViewModel>();

        public Interaction<InformDialog, Unit> Inform { get; }
            = new Interaction<InformDialog, Unit>();
        public Interaction<PromptDialog, PromptOption> Prompt { get; }
            = new Interaction<PromptDialog, PromptOption>();

        public string Title { get => title; private set => this.RaiseAndSetIfChanged(ref title, value); }
        public string ShortTitle { get => shortTitle; private set => this.RaiseAndSetIfChanged(ref shortTitle, value); }
        public string IssueTitle { get => issueTitle; private set => this.RaiseAndSetIfChanged(ref issueTitle, value); }
        public string? LanguageName { get; }
        public string FileSizeLabel { get => fileSizeLabel; private set => this.RaiseAndSetIfChanged(ref fileSizeLabel, value); }
        public double DownloadProgress { get => downloadProgress; private set => this.RaiseAndSetIfChanged(ref downloadProgress, value); }
        public LibraryItemVisualState VisualState { get => visualState; private set => this.RaiseAndSetIfChanged(ref visualState, value); }

        public IObservable<IPublicationTocViewModel> NavigateToPublication { get; }
        public IObservable<IShareLinkViewModel> ShareLink { get; }

        public ReactiveCommand<Unit, Unit> Select { get; }
        public ReactiveCommand<Unit, ISimpleOptionMenuViewModel> SelectMenu { get; }

        /// <summary>
        /// Prefers the cover title over the plain title, casts the catalog size to long, and
        /// captures a delegate that downloads this catalog entry with the guard and dialog host it
        /// is given.
        /// </summary>
        public static PublicationItemViewModel FromCatalogedPublication(
            ICatalogPublication catalogItem,
            CoreUnit mepsUnit,
            IInstallationTracker installer,
            IConditionalExecutorProvider guards,
            IPublicationNavigationViewModelGenerator viewModelGenerator,
            IShareViewModelGenerator shareGenerator,
            IBibleService bibleService,
            Prism.Events.IEventAggregator eventAggregator,
            IMediaCollection mediaCollection,
            ILibraryInstallationService libraryInstallationService) =>
            new PublicationItemViewModel(
                catalogItem.GetPublicationKey(),
                catalogItem.CoverTitle ?? catalogItem.Title,
                catalogItem.IssueTitle,
                catalogItem.ShortTitle,
                catalogItem.IsPubliclyReserved,
                catalogItem.LastModified,
                (long)catalogItem.Size,
                mepsUnit,
                installer,
                guards,
                viewModelGenerator,
                shareGenerator,
                bibleService,
                eventAggregator,
                mediaCollection,
                libraryInstallationService,
                (guard, interactions) => installer.DownloadPublication(catalogItem, guard, interactions));

        /// <summary>
        /// Passes false for public reservation and DateTimeOffset.MinValue as the modified time, so
        /// GetVisualItemState can never report an update as pending. No download delegate is
        /// passed, so Download returns false for such an item.
        /// </summary>
        public static PublicationItemViewModel FromUncatalogedSideload(
            IPublicationCard publicationCard,
            CoreUnit mepsUnit,
            IInstallationTracker installer,
            IConditionalExecutorProvider guards,
            IPublicationNavigationViewModelGenerator viewModelGenerator,
            IShareViewModelGenerator shareGenerator,
            IBibleService bibleService,
            Prism.Events.IEventAggregator eventAggregator,
            IMediaCollection mediaCollection,
            ILibraryInstallationService libraryInstallationService) =>
            new PublicationItemViewModel(
                publicationCard.PublicationKey,
                publicationCard.IssueProperties?.CoverTitle ?? publicationCard.Title,
                publicationCard.IssueProperties?.Title,
                publicationCard.ShortTitle,
                false,
                DateTimeOffset.MinValue,
                publicationCard.ExpandedSize,
                mepsUnit,
                installer,
                guards,
                viewModelGenerator,
                shareGenerator,
                bibleService,
                eventAggregator,
                mediaCollection,
                libraryInstallationService);

        /// <summary>
        /// The lastModified value is the catalog's time, compared against the installed card's time
        /// to detect a newer version; fileSize is the base size before media is added.
        /// </summary>
        private PublicationItemViewModel(
            IPublicationKey pubKey,
            string? title,
            string? issueTitle,
            string? shortTitle,
            bool isPubliclyReserved,
            DateTimeOffset lastModified,
            long fileSize,
            CoreUnit mepsUnit,
            IInstallationTracker installer,
            IConditionalExecutorProvider guards,
            IPublicationNavigationViewModelGenerator viewModelGenerator,
            IShareViewModelGenerator shareGenerator,
            IBibleService bibleService,
            Prism.Events.IEventAggregator eventAggregator,
            IMediaCollection mediaCollection,
            ILibraryInstallationService libraryInstallationService,
            Func<IConditionalExecutor, IDialogInteractionViewModel, IObservable<bool>>? download = null)
        {
            // Nullable titles are stored with the null-forgiving operator, so the non-null
            // properties may still hold null.
            Title = title!;
            IssueTitle = issueTitle!;
            ShortTitle = shortTitle!;
            // Resolves the language from the key's language number, then takes its localized
            // display name.
            LanguageName = mepsUnit.GetLocalizedUiLanguageName(
                mepsUnit.GetLanguage(pubKey.MepsLanguage)
            );

            NavigateToPublication = _navigateToPub.AsObservable();
            var sharePublicationLink = new Subject<IShareLinkViewModel>();
            ShareLink = sharePublicationLink.AsObservable();

            var currentPubCard = installer.TrackInstallation(pubKey)
                // Replay so the menu and the "Select" (aka. "Go to") have
                // a chance of starting with the latest data. No risk of disposal
                // considering the lifetime of this class.
                .Replay(bufferSize: 1);

            // Connecting at once starts the tracking subscription, so the buffer holds a card
            // before any command reads it.
            currentPubCard.Connect()
                .DisposeWith(_disposables);

            // Checks an active download first, then either cancels it or opens, updates or
            // installs depending on the current card.
            Select = ReactiveCommand.CreateFromTask<Unit, Unit>(
                async _ =>
                {
                    var isDownloading = await installer.IsDownloading(pubKey.ToString());
                    if (isDownloading)
                    {
                        // After cancelling, the state is rebuilt from the replayed card: none
                        // gives NotInstalled, otherwise Installed or Available.
                        await installer.CancelInstallation(pubKey);

                        var currentCard = await currentPubCard.FirstAsync();
                        VisualState = currentCard == null ? LibraryItemVisualState.NotInstalled : GetVisualItemState(currentCard);
                    }
                    else
                    {
                        var currentCard = await currentPubCard.FirstAsync();

                        if (currentCard is not null)
                        {
                            // A catalog time newer than the installed card means an update exists;
                            // answering anything other than Yes falls through and opens the
                            // installed copy.
                            if (lastModified > currentCard.LastModified)
                            {
                                var promptResult = await Prompt.Handle(PromptDialog.PendingUpdate).FirstAsync();
                                if (promptResult == PromptOption.Yes)
                                {
                                    if (!await Download())
                                    {
                                        // A failed or unavailable update download sets Available,
                                        // because an older copy is still installed.
                                        VisualState = LibraryItemVisualState.Available;
                                    }
                                    return Unit.Default;
                                }
                            }

                            // Cards whose type value is 1 are made current in the Bible service,
                            // and a navigation event is published; every other type opens a table
                            // of contents.
                            if (currentCard.PublicationType.Value == 1)
                            {
                                await bibleService.SetCurrentBibleAsync(currentCard.PublicationKey);

                                eventAggregator.GetEvent<NavigationRequestEvent<Type>>()
                                    .Publish(typeof(IBibleViewModel));
                            }
                            else
                            {
                                var track = _navigateToPub!;
                                var publication = await viewModelGenerator.CreateToc(currentCard);
                                track.OnNext(publication);
                            }
                        }
                        else
                        {
                            // A publicly reserved publication asks first; any answer other than
                            // Yes leaves it uninstalled.
                            var promptResult = isPubliclyReserved ? await Prompt.Handle(PromptDialog.PubliclyReserved) : PromptOption.Yes;
                            if (promptResult == PromptOption.Yes)
                            {
                                if (!await Download())
                                {
                                    VisualState = LibraryItemVisualState.NotInstalled;
                                }
                            }
                        }
                    }

                    return Unit.Default;
                },
                this.WhenAnyValue(vm => vm.VisualState)
                    .Select(state => state != LibraryItemVisualState.Downloading));

            // The menu always offers sharing; delete appears only when a card is installed, and
            // this object is passed so the uninstall can raise dialogs.
            SelectMenu = ReactiveCommand.CreateFromObservable(() => currentPubCard.FirstAsync()
                .Select(pubCard =>
                {
                    var options = new List<MenuOptionViewModel>();
                    options.Add(MenuOptionViewModel.WithAction(
                        AppResources.action_open_in_share,
                        () => sharePublicationLink.OnNext(shareGenerator.CreateSharePublicationLink(ShortTitle, pubKey))));

                    if (pubCard != null)
                    {
                        options.Add(MenuOptionViewModel.WithDestructiveAsyncAction(
                            AppResources.action_delete,
                            () => installer.Uninstall(pubCard, this)));
                    }

                    return (ISimpleOptionMenuViewModel)SimpleOptionMenuViewModel.Create(options.ToArray());
                }));

            // The download tracker is keyed by the key's string form; four pipelines below split
            // its updates by status.
            var installationNotifier = installer.TrackDownload(pubKey.ToString());
            // Progress is accepted when it is 0, or when it rises but stays below 1. For example,
            // 0.2, 0.1, 0.5 and 1.0 update the bar only with 0.2 and 0.5.
            installationNotifier
                .Where(
                    update => update.Status == InstallationStatus.Installing
                )
                .Select(
                    update => update.ProgressPercentage
                )
                .Where(progress => progress == 0 || (progress > DownloadProgress && progress < 1))
                .Do(e => {
                    VisualState = LibraryItemVisualState.Installing;
                })
                .Do(progress => DownloadProgress = progress)
                .Subscribe()
                .DisposeWith(_disposables);

            // Error dialogs run only while updates stay in Pinging, Installing or Failed; the
            // first other status ends this pipeline. Concat shows the dialogs one after another.
            installationNotifier
                .TakeWhile(
                    update => new[] { InstallationStatus.Pinging, InstallationStatus.Installing, InstallationStatus.Failed }.Contains(update.Status)
                )
                .Where(
                    update => update.Exception is not null
                )
                .Select(
                    update => update.Exception!.GetType() == typeof(Bradano.RenreRix.Core.IO.InsufficientDiskSpaceException) ? InformDialog.InstallationFailedInsufficientSpace : InformDialog.InstallationFailed
                )
                .Select(
                    dialog => Inform.Handle(dialog)
                )
                .Concat()
                .Subscribe()
                .DisposeWith(_disposables);

            // On Installed, the next replayed card decides the state, so a newer catalog time can
            // still yield Available.
            installationNotifier
                .Where(
                    update => update.Status == InstallationStatus.Installed
                )
                .SelectMany(update => currentPubCard.Take(1))
                .Do(pubCard => {
                    VisualState = pubCard is not null ? GetVisualItemState(pubCard) : LibraryItemVisualState.NotInstalled;
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Failure and cancellation both restore the state from the card instead of leaving
            // Downloading or Installing in place.
            installationNotifier
                .Where(
                    update => update.Status == InstallationStatus.Failed || update.Status == InstallationStatus.Canceled
                )
                .SelectMany(update => currentPubCard.Take(1))
                .Do(pubCard => {
                    VisualState = pubCard is not null ? GetVisualItemState(pubCard) : LibraryItemVisualState.NotInstalled;
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Every card change, including removal to null, drives VisualState.
            currentPubCard
                .Select(currentCard => currentCard is not null ? GetVisualItemState(currentCard) : LibraryItemVisualState.NotInstalled)
                .Do(newState => VisualState = newState)
                .Subscribe()
                .DisposeWith(_disposables);
            
            // With no card, or with an update pending, only the base size counts. Otherwise the
            // sizes of the publication's media files are added; for example, 10 MB plus media of 3
            // MB and 2 MB gives 15 MB.
            async Task<long> GetSize(IPublicationCard? pubCard)
            {
                if (pubCard is null || GetVisualItemState(pubCard) == LibraryItemVisualState.Available)
                {
                    return fileSize;
                }

                return fileSize + (await mediaCollection.GetMediaCardsAsync<IMediaCard>(pubKey)).Sum(mediaCard => mediaCard.FileSize);
            }

            // Sizes each card, then follows media installs and uninstalls for this publication to
            // refresh the label.
            currentPubCard
                .SelectMany(pubCard => GetSize(pubCard))
                .Do(size => FileSizeLabel = FileSize.GetLabel(size))
                .Concat(
                    libraryInstallationService
                        .InstallationStatusUpdates
                        .Where(update => update.Request.ItemType == InstallationItem.Media)
                        .Where(update => {
                            // A media update matches when its key parses and shares this
                            // publication's key symbol, language and issue tag number.
                            return MediaKey.TryParse(update.Request.ItemKey, out var mediaKey) &&
                                mediaKey.KeySymbol == pubKey.KeySymbol &&
                                mediaKey.MepsLanguage == pubKey.MepsLanguage &&
                                mediaKey.IssueTagNumber == pubKey.IssueTagNumber;
                        })
                        .Where(update => update.Status == InstallationStatus.Installed || update.Status == InstallationStatus.Uninstalled)
                        .SelectMany(update => currentPubCard.FirstAsync())
                        .SelectMany(pubCard => GetSize(pubCard))
                        .Do(size => FileSizeLabel = FileSize.GetLabel(size))
                )
                .Subscribe()
                .DisposeWith(_disposables);

            // Any Uninstalling update, for any key, re-evaluates the state from the current card;
            // a null card is filtered out here.
            libraryInstallationService
                .InstallationStatusUpdates
                .Where(update => update.Status == InstallationStatus.Uninstalling)
                .SelectMany(update => currentPubCard.FirstOrDefaultAsync())
                .OfNonnullType<IPublicationCard>()
                .Do(pubCard => VisualState = GetVisualItemState(pubCard))
                .Subscribe()
                .DisposeWith(_disposables);
            
            // Returns Available when the catalog copy is newer than the installed card, otherwise
            // Installed.
            LibraryItemVisualState GetVisualItemState(IPublicationCard pubCard)
            {
                if (lastModified > pubCard!.LastModified)
                {
                    return LibraryItemVisualState.Available;
                }

                return LibraryItemVisualState.Installed;
            }

            async Task<bool> Download()
            {
                // Without a download delegate nothing happens and false is returned, leaving the
                // state unchanged.
                if (download is null)
                {
                    return await Observable.Return(false);
                }

                // Setting Downloading disables Select until a tracker update or the caller's
                // fallback replaces the state.
                VisualState = LibraryItemVisualState.Downloading;
                // The guard comes from the download settings for this object; only the first
                // result of the download stream is awaited.
                var result = await download(guards.CreateDownloadSettingsOptionGuard(this).Guard, this).Take(1);
                return result;
            }
        }

        /// <summary>
        /// Ends the replay connection and all pipeline subscriptions; the state stops following the
        /// installer after this.
        /// </summary>
        public void Dispose() => _disposables.Dispose();

    }
}
