/*
 * Code-behind for a tappable marker view: a tap runs the bound view model's GoToMarker command,
 * first connecting that view model's Inform and Prompt interactions to dialogs. HandlePrompt turns
 * a prompt kind into a confirm dialog and maps the pressed button back to a PromptOption.
 * HandleInform shows an alert and then completes with Unit. The view keeps the handler
 * subscriptions along with the view model they belong to.
 */
using ReactiveUI;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Forms.Views.Player
{
	[SuppressMessage(
		"Microsoft.Maintainability",
		"CA1506:AvoidExcessiveClassCoupling",
		Justification = "No tight coupling here."
	)]
	public partial class ReferenceMarkerView
	{
		/// <summary>
		/// These record which view model currently holds this view's handlers, and the two
		/// disposables remove those registrations when a different view model is tapped.
		/// </summary>
		bool _activated;
		MediaReferenceMarkerViewModel _activatedViewModel;
		IDisposable _informHandler;
		IDisposable _promptHandler;

		public ReferenceMarkerView()
		{
			InitializeComponent();
		}

		async void OnTapped(object sender, EventArgs e)
		{
			// A tap does nothing when no MediaReferenceMarkerViewModel is bound, which includes a
			// null BindingContext.
			if (BindingContext is not MediaReferenceMarkerViewModel viewModel)
			{
				return;
			}

			// Handlers are registered lazily on the first tap that has a view model and only once,
			// so a second tap cannot add duplicate handlers. A later change of BindingContext
			// moves the handlers from the previous view model to the current one.
			if (!_activated || !ReferenceEquals(_activatedViewModel, viewModel))
			{
				_activated = true;
				_informHandler?.Dispose();
				_promptHandler?.Dispose();
				_activatedViewModel = viewModel;
				_informHandler = viewModel.Inform.RegisterHandler(HandleInform);
				_promptHandler = viewModel.Prompt.RegisterHandler(HandlePrompt);
			}

			// CanExecute is an observable, and FirstAsync takes its first value, so the tap is
			// ignored whenever the command reports that it cannot execute.
			if (await viewModel.GoToMarker.CanExecute.FirstAsync())
			{
				// Execute returns an observable, and subscribing to it is what runs the command.
				// The emitted result is not used.
				viewModel.GoToMarker.Execute().Subscribe();
			}
		}

		async Task HandlePrompt(IInteractionContext<PromptDialog, PromptOption> interaction)
		{
			IConfirmDialogResult result;
			// Only four prompt kinds are handled. Any other value throws, so a new PromptDialog
			// member needs a case here.
			switch (interaction.Input)
			{
				case PromptDialog.PendingUpdate:
					var pendingUpdateResult = await Dialogs.ConfirmAsync(
						AppResources.label_pending_updates,
						AppResources.message_updated_video,
						AppResources.action_download,
						AppResources.action_later);
					interaction.SetOutput(pendingUpdateResult.Accepted
						? PromptOption.Yes
						: PromptOption.Cancel);
					// Pending update maps the accept button to Yes and returns early,
					// skipping the shared button mapping below.
					return;
				case PromptDialog.OfflineMode:
					result = await Dialogs
						.ConfirmAsync(ConfirmDialog
							.Create()
							.OfflineModePrompt());
					break;
				case PromptDialog.StreamOverCellular:
					result = await Dialogs
						.ConfirmAsync(ConfirmDialog
							.Create()
							.StreamOverCellularPrompt());
					break;
				case PromptDialog.DownloadOverCellular:
					result = await Dialogs
						.ConfirmAsync(ConfirmDialog
							.Create()
							.DownloadOverCellularPrompt());
					break;
				default:
					throw new ArgumentOutOfRangeException("Alert not implemented.");
			}

			// The three confirm prompts share this mapping. For example, a Setting button gives
			// Settings, Ok gives JustOnce, and any other button, such as a dismiss, gives Cancel.
			switch (result.Button.Action)
			{
				case DialogButtonAction.Setting:
					interaction.SetOutput(PromptOption.Settings);
					break;
				case DialogButtonAction.Ok:
					interaction.SetOutput(PromptOption.JustOnce);
					break;
				default:
					interaction.SetOutput(PromptOption.Cancel);
					break;
			}
		}

		async Task HandleInform(IInteractionContext<InformDialog, Unit> interaction)
		{
			switch (interaction.Input)
			{
				case InformDialog.NoInternet:
					await Dialogs.AlertAsync(AlertDialog.Create().NoInternet());
					break;
				case InformDialog.RequestTimedOut:
					await Dialogs.AlertAsync(AlertDialog.Create().RequestTimedOut());
					break;
				case InformDialog.InstallationFailed:
					await Dialogs.AlertAsync(AlertDialog.Create().InstallationFailed());
					break;
				case InformDialog.InstallationFailedInsufficientSpace:
					await Dialogs.AlertAsync(AlertDialog.Create().InstallationFailedInsufficientSpace());
					break;
				case InformDialog.PublicationUnavailable:
					await Dialogs.AlertAsync(AlertDialog.Create().PublicationUnavailable());
					break;
				// The verse and media alerts read Label from whatever BindingContext is set when
				// the alert is shown, through the IMediaMarkerViewModel interface.
				case InformDialog.VerseUnavailable:
					await Dialogs
						.AlertAsync(AlertDialog
							.Create()
							.VerseUnavailable(((IMediaMarkerViewModel)BindingContext).Label));
					break;
				case InformDialog.NoMedia:
					await Dialogs
						.AlertAsync(AlertDialog
							.Create()
							.NoMedia(((IMediaMarkerViewModel)BindingContext).Label));
					break;
				default:
					// Any InformDialog value without a case throws here, and the output is then
					// never set.
					throw new ArgumentOutOfRangeException("Alert not implemented.");
			}

			// The output is set only after AlertAsync completes, so the view model's interaction
			// does not finish until the alert has been awaited.
			interaction.SetOutput(Unit.Default);
		}
	}
}
