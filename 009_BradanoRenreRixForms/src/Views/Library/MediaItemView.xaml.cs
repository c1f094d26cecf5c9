/*
 * Presents one media item as a tappable grid and turns taps into view-model commands, supplying
 * the UI side of the interactions those commands raise. When the binding context changes, the item
 * view model is taken from a media card or a downloaded-item card and kept in a field. Each tap
 * handler checks the command's current CanExecute value, then attaches handlers through
 * AttachInteractions only while the command runs. Those handlers show popups, share sheets,
 * prompts, the player and the playlist selector.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Media.Downloaded;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Services.Popup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using Rg.Plugins.Popup.Services;
using CommonServiceLocator;
using Splat;

namespace Bradano.RenreRix.Forms.Views.Library
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MediaItemView : Grid, IEnableLogger
	{
		public static readonly BindableProperty ShowLanguageNameAndFileSizeProperty = BindableProperty.Create(
			nameof(ShowLanguageNameAndFileSize),
			typeof(bool),
			typeof(MediaItemView),
			false);

		public MediaItemView()
		{
			InitializeComponent();
		}

		public bool ShowLanguageNameAndFileSize
		{
			get { return (bool)GetValue(ShowLanguageNameAndFileSizeProperty); }
			set { SetValue(ShowLanguageNameAndFileSizeProperty, value); }
		}

		/// <summary>
		/// Item view model whose commands the tap handlers run; null when the binding context is
		/// neither card type, which turns every tap into a no-op.
		/// </summary>
		private IMediaItemViewModel _mediaItem;

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			switch (BindingContext)
			{
				case IMediaCardViewModel card:
					_mediaItem = card.MediaItem;
					break;
				case IDownloadedMediaItemViewModel downloadedCard:
					_mediaItem = downloadedCard.MediaItem;
					break;
				// Clearing the field here stops taps from acting on an item left over from an
				// earlier binding context.
				default:
					_mediaItem = null;
					break;
			}
		}

		private async void OnTapped(object sender, EventArgs e)
		{
			if (_mediaItem is IMediaItemViewModel mediaItem)
			{
				// FirstAsync reads the current value of the CanExecute stream, so a command that
				// cannot run yet is skipped before any handlers are attached.
				bool canPlay = await mediaItem.Select.CanExecute.FirstAsync();
				if (canPlay)
				{
					// Handlers live only for this execution, so repeated taps never stack
					// duplicate subscriptions on the same view model.
					using (AttachInteractions(mediaItem))
					{
						await mediaItem.Select.Execute();
					}
				}
			}
		}

		private async void OnMenuTapped(object sender, EventArgs e)
		{
			if (_mediaItem is IMediaItemViewModel mediaItem)
			{
				bool canShowMoreMenu = await mediaItem.ShowMoreMenu.CanExecute.FirstAsync();
				if (canShowMoreMenu)
				{
					using (AttachInteractions(mediaItem))
					{
						await mediaItem.ShowMoreMenu.Execute();
					}
				}
			}
		}

		private async void OnDownloadTapped(object sender, EventArgs e)
		{
			if (_mediaItem is IMediaItemViewModel mediaItem)
			{
				bool canShowDownloadMenu = await mediaItem.ShowDownloadMenu.CanExecute.FirstAsync();
				if (canShowDownloadMenu)
				{
					using (AttachInteractions(mediaItem))
					{
						await mediaItem.ShowDownloadMenu.Execute();
					}
				}
			}
		}

		/// <summary>
		/// Groups every subscription and interaction handler in one disposable, so the caller's
		/// using block removes them all together.
		/// </summary>
		private IDisposable AttachInteractions(IMediaItemViewModel viewModel)
		{
			return new CompositeDisposable(
				viewModel.ShowDownloadMenuRequested.Select(async moreMenu =>
				{
					// The subscription does not await the Task this lambda returns, so the outer
					// set can be disposed while the popup is still open; this nested set keeps
					// handlers attached until Show returns.
					using (AttachInteractions(viewModel))
					{
						await PopupHelper.Show(ServiceLocator.Current.GetInstance<IPopupService>(), moreMenu, this);
					}
				}).Subscribe(),
				viewModel.ShowMoreMenuRequested.Select(async moreMenu =>
				{
					// Share requests are handled only while the more menu is open, and are ignored
					// when IsOnPageHandlingItemRequests reports true.
					using (AttachInteractions(viewModel))
					using (viewModel.ShareFile.Where(_ => !this.IsOnPageHandlingItemRequests()).Subscribe(shareViewModel =>
					{
						ShareHelper.Show(shareViewModel, this);
					}))
					using (viewModel.ShareLink.Where(_ => !this.IsOnPageHandlingItemRequests()).Subscribe(shareViewModel =>
					{
						ShareHelper.Show(shareViewModel, this);
					}))
					{
						await PopupHelper.Show(ServiceLocator.Current.GetInstance<IPopupService>(), moreMenu, this);
					}
				}).Subscribe(),
				viewModel.Prompt.RegisterHandler(async interaction =>
				{
					// A pending-update prompt gets the pending-updates label; every other prompt
					// goes to the gatekeeper handler.
					if(interaction.Input == PromptDialog.PendingUpdate)
					{
						await PromptHandlers.HandlePendingUpdatePromptAsync(interaction, AppResources.label_pending_updates);
					}
					else
					{
						await PromptHandlers.HandleGatekeeperPromptAsync(interaction);
					}
				}),
				viewModel.Inform.RegisterHandler(interaction =>
					PromptHandlers.HandleInformAsync(interaction, viewModel.Title)),
				viewModel.PlayRequested
					.Where(_ => !this.IsOnPageHandlingItemRequests())
					.ObserveOn(RxApp.MainThreadScheduler)
					.Select(vm => Navigation.PushPlayerAsync(vm))
					.Subscribe(),
				viewModel.SelectPlaylistRequested
					.Where(_ => !this.IsOnPageHandlingItemRequests())
					.ObserveOn(RxApp.MainThreadScheduler)
					.Select(async vm =>
					{
						// Children load first so the selector page opens with its playlist view
						// model already filled.
						await vm.LoadChildrenAsync();
						await PopupNavigation.Instance.PushAsync(new PlaylistSelectorPage
						{
							BindingContext = vm
						});
					})
					.Subscribe(),
				viewModel.MediaImport.ImportFile.RegisterHandler(interaction =>
				{
					// A cancelled brokered file is reported as Cancelled and any other state as
					// Success.
					return interaction.HandleImportAsync(result => result.BrokeredFileState == global::Bradano.Meps.XPlat.Core.FileBrokerage.BrokeredFileState.Cancelled ? MediaImportResult.Cancelled : MediaImportResult.Success);
				}),
				viewModel.MediaImport.Inform.RegisterHandler(interaction =>
					PromptHandlers.HandleInformAsync(interaction, viewModel.Title))
			);
		}
	}
}
