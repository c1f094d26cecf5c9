/*
 * Shows a Bible book's table of contents page and connects its toolbar buttons (languages,
 * download all, share) to commands on the view model. The constructor builds the toolbar and swaps
 * the language icon when an update is pending. It then sets the binding context, starts loading on
 * a background task, and registers page-wide handlers for the view model's Inform and Prompt
 * interactions. Subscriptions and handlers meant to last as long as the page go into one
 * disposable collection, which Dispose releases. OnSizeAllocated narrows the chapter layout so it
 * holds only whole columns.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using ReactiveUI;
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.Views.Popups;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Bradano.RenreRix.Forms.Extensions.XPlatDialogsExtensions;

namespace Bradano.RenreRix.Forms.Pages.Bible
{
    public partial class BibleBookPage : ContentPage, Splat.IEnableLogger, IDisposable
    {
        /// <summary>
        /// Used only by OnSizeAllocated: each column takes ColumnWidth plus ColumnSpacing, and at
        /// most MaxColumns columns fit in a row.
        /// </summary>
        private const int MaxColumns = 10;
        private const int ColumnWidth = 60;
        private const int ColumnSpacing = 2;

        /// <summary>
        /// Total horizontal margin taken off the page width before columns are counted: 32 on
        /// phones, 48 on every other idiom.
        /// </summary>
        private static readonly int LayoutMargin = Device.Idiom == TargetIdiom.Phone ? 32 : 48;
        private static readonly IPopupService PopupService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IPopupService>();
        private readonly ToolbarItem _languageSelector;
        /// <summary>
        /// Holds the page-lifetime subscriptions and interaction handlers until Dispose is called.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public BibleBookPage(IBibleBookTocViewModel viewModel)
        {
            InitializeComponent();

            _languageSelector = new ToolbarItem(
                AppResources.action_languages,
                "appbar_language.png".ToPlatformPath(),
                async () =>
                {
                    // Reads CanExecute once, so a tap while the command is unavailable does
                    // nothing.
                    if (!await viewModel.SelectLanguageCommand.CanExecute.FirstAsync())
                    {
                        return;
                    }

                    var languages = await viewModel.SelectLanguageCommand.Execute();
                    var dialogViewModel = DialogPopupViewModel.Create(AppResources.action_languages);

                    // The language list is loaded first so that its child publications exist when
                    // handlers are attached below.
                    await languages.Languages.TryLoadingAsync();

                    // These handlers last only while the language dialog is open, not for the
                    // page's lifetime.
                    var promptHandlers = new CompositeDisposable();

                    foreach (var pubItem in languages.Languages.ChildViewModels.Select(item => item.Publication))
                    {
                        // A pending-update prompt is shown with the publication's short title.
                        // Offline and download-over-cellular prompts go through the gatekeeper
                        // handler. Any other prompt completes without setting an output.
                        pubItem.Prompt.RegisterHandler(context =>
                            {
                                switch (context.Input)
                                {
                                    case PromptDialog.PendingUpdate:
                                        return context.HandlePendingUpdatePromptAsync(pubItem.ShortTitle);
                                    case PromptDialog.OfflineMode:
                                    case PromptDialog.DownloadOverCellular:
                                        return context.HandleGatekeeperPromptAsync();
                                    case PromptDialog.AssociatedMedia:
                                        return context.HandleAssociatedMediaPrompt();
                                    default:
                                        return Task.CompletedTask;
                                }
                            })
                            .DisposeWith(promptHandlers);
                    }

                    // The prompt handlers are disposed on whichever comes first: the dialog being
                    // dismissed, or the first Bible change, which also dismisses the dialog.
                    // Take(1) keeps this to a single disposal.
                    Observable.Merge(
                            dialogViewModel.Dismiss,
                            viewModel.BibleChanged
                                .Take(1)
                                .SelectMany(b => dialogViewModel.Dismiss.Execute()))
                        .Take(1)
                        .Subscribe(b => promptHandlers.Dispose());

                    await CommonServiceLocator.ServiceLocator.Current
                        .GetInstance<IDialogPresenter>()
                        .CreateBibleLanguageSelector(languages)
                        .Show();
                });

            ToolbarItems.Add(new ToolbarItem(
                AppResources.action_download_all,
                "appbar_download.png".ToPlatformPath(),
                async () =>
                {
                    if (!await viewModel.DownloadAllCommand.CanExecute.FirstAsync())
                    {
                        return;
                    }

                    var optionsMenu = await viewModel.DownloadAllCommand.Execute();
                    // A null result means there is no menu to show.
                    if (optionsMenu is null)
                    {
                        return;
                    }

                    // ReactiveUI calls the most recently registered handler first, so this one
                    // takes precedence over the page-wide Inform handler while the menu is open.
                    // It is removed on the first dismissal or the first selection of any option.
                    var informSubscription = viewModel.Inform
                        .RegisterHandler(context => context.HandleInformAsync())
                        .DisposeWith(_disposables);

                    Observable.Merge(
                            optionsMenu.Dismiss,
                            optionsMenu.Options.Select(option => option.Select).Merge())
                        .Take(1)
                        .Subscribe(_ => informSubscription.Dispose());

                    await PopupService.Show(optionsMenu, this);
                }));

            // Items appear in the order they are added: download, languages, share.
            ToolbarItems.Add(_languageSelector);

            ToolbarItems.Add(new ToolbarItem(
                AppResources.action_open_in_share,
                (Device.RuntimePlatform == Device.iOS ? "appbar_share_white.png" : "appbar_share.png").ToPlatformPath(),
                () =>
                {
                    // Each tap runs the command again and shows the share sheet for the link it
                    // returns.
                    viewModel.ShareLink
                        .Execute()
                        .Subscribe(shareLink => Interactions.ShareHelper.Show(shareLink, this));
                }));

            // The icon is set on the main thread because HasPendingUpdate may emit on any thread.
            viewModel.HasPendingUpdate
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(updateAvailable => _languageSelector.IconImageSource = updateAvailable
                    ? "appbar_language_update.png".ToPlatformPath()
                    : "appbar_language.png".ToPlatformPath())
                .DisposeWith(_disposables);

            BindingContext = viewModel;
            // Loading runs on the thread pool and is not awaited, so the constructor returns at
            // once. Any result or exception from the task is discarded here.
            _ = Task.Run(() => viewModel.TryLoadingAsync());

            viewModel
                .Inform
                .RegisterHandler(async interaction =>
                {
                    switch (interaction.Input)
                    {
                        // These three sign-language notices are acknowledged at once with Unit,
                        // and no dialog is shown.
                        case InformDialog.FacilitatedBySignInterpreter:
                        case InformDialog.MeetingInSignLanguage:
                        case InformDialog.TranslatingIntoSignLanguage:
                            interaction.SetOutput(Unit.Default);

                            break;
                        default:
                            await interaction.HandleInformAsync();

                            break;
                    }
                })
                .DisposeWith(_disposables);

            // A pending update is handled fully by its helper and returns early. Offline,
            // streaming and download prompts ask for confirmation. Any other input throws.
            viewModel
                .Prompt
                .RegisterHandler(async interaction =>
                {
                    IConfirmDialogResult result;

                    switch (interaction.Input)
                    {
                        case PromptDialog.PendingUpdate:
                            await interaction.HandlePendingUpdatePromptAsync(viewModel.Title);

                            return;
                        case PromptDialog.OfflineMode:
                            result = await Dialogs.ConfirmAsync(ConfirmDialog.Create().OfflineModePrompt());

                            break;
                        case PromptDialog.StreamOverCellular:
                            result =
                                await Dialogs.ConfirmAsync(ConfirmDialog.Create().StreamOverCellularPrompt());

                            break;
                        case PromptDialog.DownloadOverCellular:
                            result =
                                await Dialogs.ConfirmAsync(ConfirmDialog.Create().DownloadOverCellularPrompt());

                            break;
                        default:
                            throw new ArgumentOutOfRangeException("Prompt not implemented.");
                    }

                    // Only the positive button gives JustOnce; negative and any other action both
                    // give Cancel.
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
                })
                .DisposeWith(_disposables);
        }

        public void Dispose()
        {
            // Disposing releases every handler and subscription registered with
            // DisposeWith(_disposables).
            _disposables?.Dispose();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // A zero width happens before layout, and would give a meaningless column count.
            if (width == 0)
            {
                return;
            }

            // Example on a phone 400 wide: contentWidth is 368 and a column with spacing is 62.
            // Math.Min(368, 620) / 62 gives 5 by integer division, so WidthRequest is 310.
            var contentWidth = (int)(width - LayoutMargin);
            var columnWidth = ColumnWidth + ColumnSpacing;
            // The Min caps the layout at ten columns. For instance, a width of 1000 on a tablet
            // gives 952 of content, which is capped at 620, so 10 columns of 620 in total.
            var numberOfColumns = Math.Min(contentWidth, columnWidth * MaxColumns) / columnWidth;

            ChapterLayout.WidthRequest = numberOfColumns * columnWidth;
        }
    }
}
