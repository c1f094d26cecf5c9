/*
 * Builds a publication's table-of-contents page. The constructor connects one view model's
 * observables and interactions to dialogs, toolbar actions and navigation, then starts loading in
 * the background. Long-lived subscriptions and the view model itself are gathered in one
 * CompositeDisposable, and Dispose releases them together. Whenever the selected child becomes a
 * section, each media item it exposes gets handlers from AttachInteractions. Those handlers are
 * cleared when another section is selected, so only the current section's items react through this
 * page.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using ReactiveUI;
using Splat;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Services.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Size = Xamarin.Forms.Size;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Interaction;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Forms.Pages.Publications
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicationTocPage : IDisposable, IEnableLogger
    {
        /// <summary>
        /// Language toolbar item; its icon is swapped by a later subscription whenever
        /// HasPendingUpdate flips.
        /// </summary>
        private readonly ToolbarItem _languageSelector;

        private readonly ToolbarItem _downloadAll;
        /// <summary>
        /// Owns the view model and the constructor's long-lived subscriptions; Dispose ends them
        /// all at once.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        private readonly ToolbarItem _share;

        public PublicationTocPage(IPublicationTocViewModel viewModel)
        {
            InitializeComponent();
            // The view model is tied to the page's lifetime, so disposing the page also disposes
            // it.
            viewModel.DisposeWith(_disposable);

            Title = viewModel.Title;

            // Resolved once and read on every size change below, so the suspension check always
            // sees the current lifecycle state.
            var appLifecycleService = ServiceLocator.Current.GetInstance<IAppLifecycleService>();

            // SizeChanged is only listened to after HasHeroImage reports true; each true value
            // adds another listener through SelectMany. Zero sizes and resizes while the app is
            // suspended are dropped. DistinctUntilChanged collapses repeats: two SizeChanged
            // events both at 400x800 refresh the hero image once.
            viewModel
                .WhenAnyValue(vm => vm.HasHeroImage)
                .Where(hasHero => hasHero)
                .SelectMany(_ => Observable.FromEventPattern(h => SizeChanged += h, h => SizeChanged -= h))
                .Where(size =>
                    Width > 0 &&
                    Height > 0 &&
                    appLifecycleService.LifecycleState != AppLifecycleState.Suspended)
                .Select(size => new Size(Width, Height))
                .DistinctUntilChanged()
                .Subscribe(size => viewModel.RefreshHeroImage(size.Width, size.Height))
                .DisposeWith(_disposable);

            // Network and missing-content notices are answered at once without showing anything;
            // every other inform kind goes to the shared handler.
            viewModel
                .Inform
                .RegisterHandler(async interaction =>
                {
                    switch (interaction.Input)
                    {
                        case InformDialog.NoInternet:
                        case InformDialog.RequestTimedOut:
                        case InformDialog.ContentNotFound:
                            // SetOutput completes the interaction, so the view model's call
                            // returns without any dialog being shown.
                            interaction.SetOutput(Unit.Default);
                            break;
                        default:
                            await PromptHandlers.HandleInformAsync(interaction);
                            break;
                    }
                }).DisposeWith(_disposable);

            // Each prompt kind maps to its own confirm dialog, and the pressed button is then
            // turned into a PromptOption for the view model.
            viewModel
                .Prompt
                .RegisterHandler(async interaction =>
                {
                    IConfirmDialogResult result;

                    switch (interaction.Input)
                    {
                        case PromptDialog.OfflineMode:
                            result = await Dialogs.ConfirmAsync(ConfirmDialog.Create().OfflineModePrompt());
                            break;

                        case PromptDialog.StreamOverCellular:
                            result = await Dialogs.ConfirmAsync(ConfirmDialog.Create().StreamOverCellularPrompt());
                            break;

                        case PromptDialog.DownloadOverCellular:
                            result = await Dialogs.ConfirmAsync(ConfirmDialog.Create().DownloadOverCellularPrompt());
                            break;

                        default:
                            // A prompt kind not listed here throws inside the handler instead of
                            // producing an answer.
                            throw new ArgumentOutOfRangeException("Alert not implemented.");
                    }

                    // Only the accept button ("just once") lets the item go ahead; any other button
                    // or a dismissal answers Cancel.
                    switch (result.Button.Action)
                    {
                        case DialogButtonAction.Positive:
                            interaction.SetOutput(PromptOption.JustOnce);
                            break;
                        case DialogButtonAction.Negative:
                            interaction.SetOutput(PromptOption.Cancel);
                            break;
                        default:
                            interaction.SetOutput(PromptOption.Cancel);
                            break;
                    }
                }).DisposeWith(_disposable);

            BindingContext = viewModel;

            // Holds the handlers attached to the current section's media items. It is cleared
            // rather than disposed on each new section, so it stays usable, and is disposed only
            // when the whole pipeline ends.
            var interactionsDisposable = new CompositeDisposable();
            viewModel
                .WhenAnyValue(vm => vm.SelectedChild)
                .DistinctUntilChanged()
                .OfType<IPubSectionViewModel>()
                .Do(_ => interactionsDisposable.Clear())
                .SelectMany<IPubSectionViewModel, IMediaItemViewModel>(section =>
                {
                    // Non-list sections expose their media items as a flat grid list.
                    // List sections nest them in groups and wrap each one, so both levels
                    // are flattened and MediaItem is taken.
                    if (section.SectionType != PubSectionType.List)
                    {
                        // The grid list itself is observed, so a replaced list re-emits and its
                        // items get handlers too; items from an earlier list keep theirs until the
                        // section changes.
                        return section
                            .WhenAnyValue(vm => vm.GridItemViewModels)
                            .SelectMany(children => children);
                    }

                    // As with the grid, a replaced ChildViewModels list is flattened again and its
                    // items get handlers as well.
                    return section
                        .WhenAnyValue(vm => vm.ChildViewModels)
                        .SelectMany(children => children)
                        .SelectMany(group => group)
                        .Select(item => item.MediaItem);
                })
                .Select(AttachInteractions)
                .Do(sub => sub.DisposeWith(interactionsDisposable))
                .Finally(() => interactionsDisposable.Dispose())
                .Subscribe()
                .DisposeWith(_disposable);

            // Reads the command's current CanExecute once and runs the command only when it is
            // true. The resulting menu is shown as a popup anchored to the top toolbar, but only
            // if it has at least one option.
            _downloadAll = new ToolbarItem(
                AppResources.action_download_all,
                "appbar_download.png".ToPlatformPath(),
                () =>
                {
                    viewModel
                        .ShowDownloadAll
                        .CanExecute
                        .FirstAsync()
                        .Where(canExecute => canExecute)
                        .SelectMany(_ => viewModel.ShowDownloadAll.Execute())
                        .Where(menu => menu.Options.Any())
                        .Select(menu =>
                            ServiceLocator.Current
                                .GetInstance<IPopupService>()
                                .Show(menu, this, ToolbarContext.Top))
                        .Subscribe();
                });

            // The icon is picked at construction from HasPendingUpdate and then kept in step by
            // the HasPendingUpdate subscription further down.
            _languageSelector = new ToolbarItem(
                AppResources.action_languages,
                GetLanguageIcon(viewModel),
                async () =>
                {
                    await LanguageSelection.ShowAsDialog(
                        viewModel.PublicationLanguage,
                        Navigation,
                        this);
                });

            // iOS uses the white share icon; every other platform uses the plain one.
            _share = new ToolbarItem(
                AppResources.action_open_in_share,
                (Device.RuntimePlatform == "iOS" ? "appbar_share_white.png" : "appbar_share.png").ToPlatformPath(),
                async () =>
                {
                    // The subscription lives only while ShareLink executes. A share view model
                    // produced during that run is shown over this page, and ShareLinkRequested
                    // values arriving after it finishes are not handled by this tap.
                    using (viewModel
                        .ShareLinkRequested
                        .Subscribe(shareViewModel => { shareViewModel.Show(this); }))
                    {
                        await viewModel.ShareLink.Execute();
                    }
                });

            ToolbarItems.Add(_downloadAll);
            ToolbarItems.Add(_languageSelector);
            ToolbarItems.Add(_share);

            // ObservableForProperty skips the current value, which the icon already reflects, so
            // only real flips of HasPendingUpdate swap the icon.
            viewModel
                .ObservableForProperty(vm => vm.HasPendingUpdate)
                .Select(change => change.Value)
                .DistinctUntilChanged()
                .Subscribe(hasPendingUpdate => { _languageSelector.IconImageSource = GetLanguageIcon(viewModel); })
                .DisposeWith(_disposable);

            // Loading runs on a thread-pool task that is not awaited, so the constructor returns
            // before any content arrives.
            Task.Run(() => viewModel.TryLoadingAsync());
        }

        public void Dispose()
        {
            _disposable.Dispose();
        }

        /// <summary>
        /// For example, HasPendingUpdate true yields appbar_language_update.png passed through
        /// ToPlatformPath; false yields appbar_language.png.
        /// </summary>
        private static string GetLanguageIcon(IPublicationTocViewModel viewModel)
        {
            return viewModel.HasPendingUpdate
                ? "appbar_language_update.png".ToPlatformPath()
                : "appbar_language.png".ToPlatformPath();
        }

        /// <summary>
        /// Hooks one media item's prompts, share requests, notices, play requests and playlist
        /// requests to this page. The returned disposable removes the handlers it holds, and the
        /// constructor collects it per section.
        /// </summary>
        private IDisposable AttachInteractions(IMediaItemViewModel viewModel)
        {
            var disposable = new CompositeDisposable(
                viewModel
                    .Prompt
                    .RegisterHandler(async interaction =>
                    {
                        // Pending-update prompts get a dialog that names the item's title; any
                        // other prompt goes to the gatekeeper handler.
                        if (interaction.Input == PromptDialog.PendingUpdate)
                        {
                            await PromptHandlers.HandlePendingUpdatePromptAsync(interaction, viewModel.Title);
                        }
                        else
                        {
                            await interaction.HandleGatekeeperPromptAsync();
                        }
                    }),

                viewModel
                    .ShareFile
                    .Subscribe(shareViewModel => shareViewModel.Show(this)),

                viewModel
                    .ShareLink
                    .Subscribe(shareViewModel => shareViewModel.Show(this)),

                viewModel.Inform.RegisterHandler(interaction => PromptHandlers.HandleInformAsync(interaction, viewModel.Title)),

                viewModel
                    .PlayRequested
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Select(async vm =>
                    {
                        switch (Device.RuntimePlatform)
                        {
                            // On Android, no player is pushed if a PlayerPage is already last on
                            // this page's navigation stack, so repeated play requests do not stack
                            // players.
                            case Device.Android:
                                if (Navigation.NavigationStack.LastOrDefault() is Forms.Pages.Player.PlayerPage)
                                {
                                    break;
                                }

                                await Navigation.PushPlayerAsync(vm);
                                break;

                            // On UWP the player is pushed onto the application's current
                            // navigation rather than onto this page's.
                            case Device.UWP:
                                await Extensions
                                    .ApplicationExtensions
                                    .GetCurrentNavigation(Application.Current)
                                    .PushPlayerAsync(vm);
                                break;

                            default:
                                await Navigation.PushPlayerAsync(vm);
                                break;
                        }
                    })
                    .Subscribe(),

                viewModel
                    .SelectPlaylistRequested
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Select(async vm =>
                    {
                        // The playlist's children are loaded before the selector popup opens, so
                        // the popup is bound to a filled view model.
                        await vm.LoadChildrenAsync();
                        await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(
                            new Forms.Pages.Playlists.PlaylistSelectorPage
                            {
                                BindingContext = vm
                            });
                    })
                    .Subscribe());

            // File import handlers are registered on every platform except iOS. A Cancelled
            // brokered file state maps to MediaImportResult.Cancelled, and any other state maps to
            // Success.
            if (Device.RuntimePlatform != Device.iOS)
            {
                viewModel
                    .MediaImport
                    .ImportFile
                    .RegisterHandler(interaction =>
                        interaction.HandleImportAsync(result =>
                            result.BrokeredFileState == BrokeredFileState.Cancelled ?
                                MediaImportResult.Cancelled :
                                MediaImportResult.Success));
                viewModel.MediaImport.Inform.RegisterHandler(interaction => PromptHandlers.HandleInformAsync(interaction, viewModel.Title));
            }

            return disposable;
        }
    }
}
