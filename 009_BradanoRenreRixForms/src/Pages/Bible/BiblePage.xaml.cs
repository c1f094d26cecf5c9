/*
 * Wires the Bible view model to this page's toolbar, its update-progress panel, navigation and
 * dialogs, and sizes the two book grids through a layout controller. A replayed observable tracks
 * whether the page is the visible tab. On UWP it follows tab navigation events; elsewhere it
 * follows the parent TabbedPage's current page. Prompts, the language selector dialog and the
 * onboarding flow all wait on that signal before showing anything. Subscriptions added to
 * _disposables last until Dispose is called.
 */
using Prism.Events;
using ReactiveUI;
using Splat;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Extensions;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Services.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using Bradano.RenreRix.Forms.Layouts;
using Bradano.RenreRix.App.ViewModels;
using CommonServiceLocator;
using static Bradano.RenreRix.Forms.Services.Dialog.IDialogPresenter;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.Forms.Extensions;

namespace Bradano.RenreRix.Forms.Pages.Bible
{
    public partial class BiblePage: ContentPage, IEnableLogger, IDisposable
    {
        private readonly BiblePageLayoutController _layoutController;
        /// <summary>
        /// Holds the subscriptions tied to the page's lifetime; the share button, prompt and dialog
        /// subscriptions are not added here.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly IEventAggregator _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();

        public BiblePage(IBibleViewModel viewModel)
        {
            InitializeComponent();

            // Created before BindingContext is assigned at the end of the constructor, because
            // OnGridBindingContextChanged calls it.
            _layoutController = new BiblePageLayoutController(this);

            var lifecycleService = ServiceLocator.Current.GetInstance<IAppLifecycleService>();

            // Each book view model emitted pushes a BibleBookPage; the resulting push task is
            // produced but its outcome is not observed.
            viewModel.NavigateToBook
                .Select(bookPageVm => Navigation.PushAsync(new BibleBookPage(bookPageVm)))
                .Subscribe()
                .DisposeWith(_disposables);

            var languageButton = new ToolbarItem(AppResources.action_languages, "appbar_language.png".ToPlatformPath(), () =>
            {
                // Subscribing is what makes the ReactiveCommand run; Execute alone does not start
                // it.
                viewModel.ShowLanguageSelectorCommand.Execute().Subscribe();
            });
            ToolbarItems.Add(languageButton);

            // The share button is added the first time CanExecute reports true, and Take(1) keeps
            // it from being added again.
            viewModel.ShareLink
                .CanExecute
                .Where(canShare => canShare)
                .Take(1)
                .Subscribe(b =>
                {
                    // iOS uses the white variant of the share icon.
                    ToolbarItems.Add(new ToolbarItem(AppResources.action_open_in_share, (Device.RuntimePlatform == Device.iOS ? "appbar_share_white.png" : "appbar_share.png").ToPlatformPath(), () =>
                    {
                        viewModel
                            .ShareLink
                            .Execute()
                            .Subscribe(shareLink => ShareHelper.Show(shareLink, this));
                    }));
                });


            // Swaps the language icon to its update variant while an update is pending, on the
            // main thread because it changes a toolbar item.
            viewModel.HasPendingUpdate
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(hasPendingUpdate => languageButton.IconImageSource = (hasPendingUpdate ? "appbar_language_update.png" : "appbar_language.png").ToPlatformPath())
                .DisposeWith(_disposables);

            // A newer Bible installing shows its progress above the books until it is complete or
            // hidden.
            viewModel.BibleUpdateProgress
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(progress =>
                {
                    // Each new progress view model rebinds and reveals the panel. Switch then
                    // drops the previous one's completion stream, so an older update finishing
                    // cannot hide the panel while a newer one is running.
                    BibleUpdateProgressView.BindingContext = progress;
                    BibleUpdateProgressView.IsVisible = true;
                    // Ends on whichever comes first: Complete becoming true or the hide command
                    // executing.
                    return progress.WhenAnyValue(vm => vm.Complete).Where(complete => complete).Select(_ => Unit.Default)
                        .Merge(progress.HideCommand)
                        .Take(1);
                })
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => BibleUpdateProgressView.IsVisible = false)
                .DisposeWith(_disposables);

            // On UWP, published tab events say whether the Bible tab is selected, and
            // StartWith(true) treats the page as current until an event arrives. Replay(1) hands
            // late subscribers the latest value.
            var isPageCurrentTab = Device.RuntimePlatform == Device.UWP
                ? Observable.Create<bool>(o => ServiceLocator.Current.GetInstance<IEventAggregator>()
                    .GetEvent<TabbedNavigationEvent<NavigationPage>>()
                    .Subscribe(e => o.OnNext(e.Tab == NavigationTab.Bible), ThreadOption.PublisherThread, true)
                ).StartWith(true)
                    .Replay(1)
                : Observable.FromEventPattern(h => Appearing += h, h => Appearing -= h)
                    .Select(b => this.FindParentByType<TabbedPage>())
                    .StartWith(this.FindParentByType<TabbedPage>())
                    .OfNonnullType<TabbedPage>()
                    .Select(tabbedPage => Observable.FromEventPattern(h => tabbedPage.CurrentPageChanged += h, h => tabbedPage.CurrentPageChanged -= h)
                        .Select(b => (tabbedPage.CurrentPage as NavigationPage)?.CurrentPage == this)
                        .StartWith((tabbedPage.CurrentPage as NavigationPage)?.CurrentPage == this)
                    )
                    .Switch()
                    .DistinctUntilChanged()
                    .Replay(1);

            // Connecting now starts tracking immediately, so later subscribers still get the
            // latest state; the connection is released with the page.
            isPageCurrentTab.Connect().DisposeWith(_disposables);

            // The prompt waits until the page is the current tab. A PendingUpdate prompt then gets
            // the pending-update dialog with the Bible title, and any other input goes to the
            // gatekeeper handler.
            viewModel.Prompt.RegisterHandler(async context =>
            {
                // Don't prompt when the tab is not shown
                await isPageCurrentTab
                    .Where(showing => showing)
                    .Take(1)
                    .Select(showing =>
                    {
                        if (context.Input != PromptDialog.PendingUpdate)
                        {
                            return PromptHandlers.HandleGatekeeperPromptAsync(context);
                        }

                        return PromptHandlers.HandlePendingUpdatePromptAsync(context, viewModel.Title);
                    })
                    .SelectMany(task => task.ToObservable());
            });

            // Nothing opens until the page has been current once. Each later true value
            // re-subscribes to the same command results, and every execution's selector opens a
            // dialog.
            isPageCurrentTab
                .Where(current => current)
                .Select(b => viewModel.ShowLanguageSelectorCommand)
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(languageSelector =>
                {
                    // Collects the handlers that belong to this one dialog, so they can be
                    // released together.
                    var promptHandlers = new CompositeDisposable();

                    var dialog = ServiceLocator.Current.GetInstance<IDialogPresenter>().CreateBibleLanguageSelector(languageSelector);

                    // Each publication in the language list gets its own share, prompt and inform
                    // handlers while the dialog exists.
                    foreach (var pubItem in languageSelector.Languages.ChildViewModels.Select(item => item.Publication))
                    {
                        pubItem
                            .ShareLink
                            .ObserveOn(RxApp.MainThreadScheduler)
                            .Subscribe(shareViewModel => ShareHelper.Show(shareViewModel, this))
                            .DisposeWith(promptHandlers);

                        pubItem
                            .Prompt
                            .RegisterHandler(async context =>
                            {
                                // Inputs not listed here fall through with no action.
                                switch (context.Input)
                                {
                                    case PromptDialog.PendingUpdate:
                                        await PromptHandlers.HandlePendingUpdatePromptAsync(context, pubItem.ShortTitle);
                                        break;
                                    case PromptDialog.DownloadOverCellular:
                                    case PromptDialog.StreamOverCellular:
                                    case PromptDialog.OfflineMode:
                                        await PromptHandlers.HandleGatekeeperPromptAsync(context);
                                        break;
                                    case PromptDialog.AssociatedMedia:
                                        await PromptHandlers.HandleAssociatedMediaPrompt(context);
                                        break;
                                }
                            })
                            .DisposeWith(promptHandlers);

                        pubItem
                            .Inform
                            .RegisterHandler(async interaction => await PromptHandlers.HandleInformAsync(interaction))
                            .DisposeWith(promptHandlers);
                    }

                    // Releases this dialog's handlers on the first Bible change or dismissal,
                    // whichever comes first.
                    viewModel.BibleChanged.Merge(dialog.Dismissed).Take(1).Subscribe(_ => promptHandlers.Dispose());

                    return dialog;
                })
                .Do(dialog => dialog.Show())
                .SelectMany(dialog => viewModel.BibleChanged
                    .Select(_ => dialog)
                    .Merge(_eventAggregator.GetEvent<NavigationRequestEvent<Type>>()
                        .AsObservable()
                        .Where(type => type == typeof(ISettingsViewModel))
                        .Select(_ => dialog))
                    .Take(1))
                .Subscribe(dialog => dialog.Dismiss());

            // After onboarding completes, this follows OnboardingRequired. While it is true,
            // current-tab values pass and each true runs the language selector. When it turns
            // false, the switched stream filters everything out. For example, with onboarding
            // required and the tab becoming current, the selector opens once.
            lifecycleService.OnboardingComplete.Select(b => viewModel.OnboardingRequired)
                .Switch()
                .Select(required => isPageCurrentTab
                    .Where(_ => required)
                )
                .Switch()
                .Where(current => current)
                .SelectMany(b => viewModel.ShowLanguageSelectorCommand.Execute())
                .Subscribe()
                .DisposeWith(_disposables);

            this.LoadOnAppearing(viewModel, _disposables);

            BindingContext = viewModel;
        }

        /// <summary>
        /// These properties forward straight to BibleBookGridStack and keep no state on the page.
        /// </summary>
        public StackOrientation Orientation
        {
            get => BibleBookGridStack.Orientation;
            set => BibleBookGridStack.Orientation = value;
        }

        /// <summary>
        /// Set by OnGridBindingContextChanged when a grid's section is Hebrew Scriptures, and null
        /// until then.
        /// </summary>
        public IAdaptiveGridLayout HebrewGrid { get; private set; }

        /// <summary>
        /// Set for any section that is not Hebrew Scriptures.
        /// </summary>
        public IAdaptiveGridLayout GreekGrid { get; private set; }

        public Thickness BibleBookGridStackPadding
        {
            get => BibleBookGridStack.Padding;
            set => BibleBookGridStack.Padding = value;
        }

        public void Dispose()
        {
            // CompositeDisposable tolerates repeated disposal, so calling Dispose twice is
            // harmless.
            _disposables?.Dispose();
        }

        /// <summary>
        /// On UWP, when the page's grandparent is a TabbedPageWindows not in compact mode, its
        /// master pane width is added. For example, a width of 800 with a 320 pane gives 1120.
        /// </summary>
        private double GetAvailableWidth()
        {
            var width = Width;

            if (Device.RuntimePlatform == Device.UWP)
            {
                // Check if this needs to include a master pane width
                if ((Parent?.Parent as TabbedPageWindows) is TabbedPageWindows tabbedPage && !tabbedPage.IsCompactMode)
                {
                    width += tabbedPage.MasterPaneWidth;
                }
            }

            return width;
        }

        private void OnGridBindingContextChanged(object sender, EventArgs e)
        {
            // Expects the sender to be an AdaptiveGridLayout whose binding context is an
            // IBibleSectionViewModel.
            var grid = (AdaptiveGridLayout)sender;
            int weight;

            // Hebrew Scriptures get weight 4 and any other division weight 3. The weight is set on
            // the grid's parent StackLayout, so the weighted behavior splits space 4:3 between the
            // sections.
            switch ((grid.BindingContext as IBibleSectionViewModel).BibleBookDivision)
            {
                case global::Bradano.Meps.MepsUnit.Entity.BibleBookDivision.HebrewScriptures:
                    HebrewGrid = grid;
                    weight = 4;
                    break;
                default:
                    GreekGrid = grid;
                    weight = 3;
                    break;
            }

            ((StackLayout)grid.Parent).SetValue(global::Bradano.RenreRix.Forms.Behaviors.WeightedChildrenBehavior.WeightProperty, weight);

            // Relayouts with the page's own Width, not GetAvailableWidth.
            _layoutController.UpdateLayout(Width, Height);
        }

        /// <summary>
        /// Reacts only to Width or Height changes.
        /// </summary>
        private void OnPagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Width) || e.PropertyName == nameof(Height))
            {
                // The width is read now, and the layout update is posted to the main thread.
                var availableWidth = GetAvailableWidth();
                Device.BeginInvokeOnMainThread(() =>
                {
                    _layoutController.UpdateLayout(availableWidth, Height);
                });
            }
        }
    }
}
