/*
 * Adds toolbar actions to a Xamarin.Forms home page and connects each newly bound home view
 * model's streams and interactions to navigation, dialogs, sharing and popups. The constructor
 * adds a refresh item that runs the model's refresh command. Outside UWP it also adds a settings
 * item and subscribes to settings navigation requests. OnBindingContextChanged first clears the
 * subscriptions held in one shared CompositeDisposable, then registers handlers for the current
 * model, so only that model stays wired. Most page pushes are observed on the main-thread
 * scheduler before navigating.
 */
using System;
using System.Reactive.Disposables;
using Rg.Plugins.Popup.Services;
using Bradano.Meps.XPlat.Plugins;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Pages.Player;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Pages.Settings;
using static Bradano.RenreRix.App.Strings.AppResources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Settings;
using Library = Bradano.RenreRix.App.Library;
using System.Reactive.Linq;
using ReactiveUI;
using System.Reactive.Threading.Tasks;
using System.Linq;

namespace Bradano.RenreRix.Forms.Pages.Home
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage
    {
        /// <summary>
        /// Holds the subscriptions and interaction handlers of the current binding context; it is
        /// cleared rather than disposed, so it can be refilled on every context change.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public HomePage()
        {
            InitializeComponent();

			this.ToolbarItems.Add(new ToolbarItem(action_refresh, "appbar_refresh.png".ToPlatformPath(), () =>
			{
				// Execute on a ReactiveUI command does nothing until subscribed, so the empty
				// Subscribe is what actually starts the refresh; with no home view model bound,
				// the tap is ignored.
				if (this.BindingContext is IHomeViewModel viewModel)
					viewModel.RefreshCatalogs.Execute().Subscribe();
			}));

			// On UWP neither the settings toolbar item nor the settings request subscription is
			// created.
			if (Device.RuntimePlatform != Device.UWP)
			{
				ToolbarItem settingsItem = new ToolbarItem(action_settings, "appbar_settings.png".ToPlatformPath(), () =>
				{
					this.Navigation.PushAsync(new SettingsPage());
				});
				this.ToolbarItems.Add(settingsItem);

				// A request for Settings (a prompt's Settings choice) opens the same page, unless it is
				// in front already; the tab bar shows the Home tab for it.
				CommonServiceLocator.ServiceLocator.Current.GetInstance<Prism.Events.IEventAggregator>()
					.GetEvent<NavigationRequestEvent<Type>>()
					.Subscribe(_ => this.Navigation.PushAsync(new SettingsPage()), Prism.Events.ThreadOption.UIThread, true,
						type => type == typeof(ISettingsViewModel) && !(this.Navigation.NavigationStack.LastOrDefault() is SettingsPage));
			}
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Clearing before the type check means a null or non-home context leaves no handlers
			// from the previous model active.
			this._disposables.Clear();

			if (!(this.BindingContext is IHomeViewModel viewModel))
				return;

			// Each play request pushes a player page for the emitted player; ToObservable folds
			// the push task into the stream so SelectMany can merge it.
			viewModel.PlayRequested
				.ObserveOn(RxApp.MainThreadScheduler)
				.SelectMany((IPlayerViewModel player) => this.Navigation.PushAsync(new PlayerPage(player)).ToObservable())
				.Subscribe()
				.DisposeWith(this._disposables);

			viewModel.Inform
				.RegisterHandler(interaction => interaction.HandleInform(interaction.Input.Dialog, interaction.Input.Title))
				.DisposeWith(this._disposables);

			viewModel.Prompt
				.RegisterHandler(async interaction =>
				{
					// Pending-update and associated-media prompts get dedicated dialogs; every
					// other dialog value goes to the gatekeeper handler.
					switch (interaction.Input.Dialog)
					{
						case PromptDialog.PendingUpdate:
							await interaction.HandlePendingUpdatePrompt(interaction.Input.Title);
							break;
						case PromptDialog.AssociatedMedia:
							var confirmDelete = await Dialogs.ConfirmAsync(ConfirmDialog.Create().DeletePublicationPrompt());
							// Any answer other than acceptance, including dismissal, is reported
							// as Cancel.
							interaction.SetOutput(confirmDelete.Accepted ? PromptOption.Yes : PromptOption.Cancel);
							break;
						default:
							await interaction.HandleGatekeeperPrompt(interaction.Input.Dialog);
							break;
					}
				})
				.DisposeWith(this._disposables);

			// The teaching toolbox and what's-new sections are optional and are wired only when
			// present; only the teaching toolbox page is shown with SimpleDisplay set.
			if (viewModel.TeachingToolbox != null)
				viewModel.TeachingToolbox.Navigate
					.ObserveOn(RxApp.MainThreadScheduler)
					.SelectMany(whatsNew => this.Navigation.PushAsync(new ExpandedHomeSectionPage
					{
						BindingContext = whatsNew,
						SimpleDisplay = true
					}).ToObservable())
					.Subscribe()
					.DisposeWith(this._disposables);

			if (viewModel.WhatsNew != null)
				viewModel.WhatsNew.Navigate
					.ObserveOn(RxApp.MainThreadScheduler)
					.SelectMany(whatsNew => this.Navigation.PushAsync(new ExpandedHomeSectionPage
					{
						BindingContext = whatsNew
					}).ToObservable())
					.Subscribe()
					.DisposeWith(this._disposables);

			viewModel.NavigateToPublication
				.ObserveOn(RxApp.MainThreadScheduler)
				.SelectMany(toc => this.Navigation.PushAsync(new PublicationTocPage(toc)).ToObservable())
				.Subscribe()
				.DisposeWith(this._disposables);

			// Unlike the navigation streams, the share streams are not moved to the main-thread
			// scheduler and run on whatever thread emits them.
			viewModel.ShareFile
				.Subscribe(shareViewModel =>
				{
					ShareHelper.Show(shareViewModel, this);
				})
				.DisposeWith(this._disposables);

			viewModel.ShareLink
				.Subscribe(shareViewModel =>
				{
					ShareHelper.Show(shareViewModel, this);
				})
				.DisposeWith(this._disposables);

			// An online link opens outside the app, as Xamarin.Forms opens links.
			if (viewModel.Online != null)
				viewModel.Online.WebLinkNavigationRequested
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(uri => Device.OpenUri(uri))
					.DisposeWith(this._disposables);

			// Each request loads the playlist model's children before the selector popup is pushed
			// with that model bound; Select yields a task per request that Subscribe does not
			// await.
			viewModel.SelectPlaylistRequested.ObserveOn(RxApp.MainThreadScheduler).Select(async vm =>
			{
				await vm.LoadChildrenAsync();
				await PopupNavigation.Instance.PushAsync(new PlaylistSelectorPage { BindingContext = vm }, sendAppearingEvents: true);
			})
			.Subscribe()
			.DisposeWith(this._disposables);

			// On iOS no import handler is registered for this page.
			if (Device.RuntimePlatform != Device.iOS)
			{
				viewModel.ImportFile.RegisterHandler(async interaction =>
				{
					var result = await Dialogs.BrowseFileAsync(BrowsedFileType.PersonalMedia);

					// Only a Cancelled brokered state maps to Cancelled; every other state maps to
					// Success, and the interaction input is not examined.
					var output = (result, interaction.Input) switch
					{
						var results when results.result.BrokeredFileState == BrokeredFileState.Cancelled => Library.MediaImportResult.Cancelled,
						_ => Library.MediaImportResult.Success
					};

					interaction.SetOutput(output);
				}).DisposeWith(this._disposables);
			}
		}
	}
}
