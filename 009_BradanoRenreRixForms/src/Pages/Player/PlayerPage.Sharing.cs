/*
 * Handles the player page's dialogs, navigation pushes, sharing and coaching, all acting on the
 * page's shared `viewModel` field. Push helpers wrap view models in pages and push them on
 * `Navigation`. The share menu and the share-position prompt read the current item's share
 * commands and observables, then hand any resulting share view model to `ShareHelper` or the popup
 * service. Playback can be started together with a published coaching tip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ReactiveUI;

using Prism.Events;

using CommonServiceLocator;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;

using Bradano.Meps.XPlat.Plugins;

using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.Views.Popups;
using Bradano.RenreRix.Forms.Pages.Viewer;
using Bradano.RenreRix.Forms.Pages.Publications;

using Bradano.RenreRix.App.Services.Coaching;

namespace Bradano.RenreRix.Forms.Pages.Player
{
	public partial class PlayerPage : ContentPage, IDisposable
	{
		private async Task showVideoNotFound()
		{
			// The alert is awaited before exiting, so the page leaves only after the user closes
			// it.
			await Dialogs.AlertAsync(AlertDialog.Create().NoMedia(viewModel.Title));
			await ExitAsync();
		}

		/// <summary>
		/// Things that happen when this view's controls become visible or not
		/// </summary>
		private async Task onControlsVisibilityChangedAsync(bool visible, IPlayerViewModel viewModel)
		{
			await OnControlsVisibilityChangedAsync(visible, viewModel);
		}

		private Task pushPlayerAsync(IPlayerViewModel vm)
		{
			// Pushes the view model as a top-level player with trim mode neither allowed nor
			// opened.
			return Navigation.PushPlayerAsync(
				vm,
				isNestedPlayer: false,
				allowTrimMode: false,
				openInTrimMode: false
			);
		}

		private Task pushImageViewerAsync(IImageViewerViewModel vm)
		{
			var viewer = new ImageViewerPage
			{
				BindingContext = vm
			};

			return Navigation.PushAsync(viewer);
		}

		private Task pushPublicationTocAsync(IPublicationTocViewModel vm)
		{
			return Navigation.PushAsync(new PublicationTocPage(vm));
		}

		private void showShareMenu()
		{
			// Each command's first CanExecute value yields an option or null. `Take(2)` completes
			// after both answers, so `ToList` builds the menu once. Example: link allowed and file
			// not gives a one-option list; the list can also be empty.
			viewModel.CurrentItem.ShareLink.CanExecute.Take(1)
				.Select(canShare => canShare
					? createShareOption()
					: null
				)
				.Merge(viewModel.CurrentItem.ShareFile.CanExecute.Take(1)
					.Select(canShare => canShare
						? createShareOptionWithoutLinks()
						: null
					)
				)
				.Take(2)
				.Where(option => option != null)
				.ToList()
				.Select(options => options.ToMenu(showClose: true))
				.ObserveOn(RxApp.MainThreadScheduler)
				.SelectMany(menu =>
					ServiceLocator.Current.GetInstance<IPopupService>()
						.Show(menu, popupPage: this)
						.ToObservable()
				)
				.Subscribe();
		}

		private void playAndTriggerCoachingTip()
		{
			viewModel.Execute(PlayerAction.Play);

			// Playback is requested first, then a tip carrying three animated payloads is
			// published through the event aggregator.
			ServiceLocator.Current.GetInstance<IEventAggregator>()
				.GetEvent<CoachingTipTriggeredEvent<IReadOnlyList<CoachingTipPresentationPayloadLottie>>>()
				.Publish(new CoachingTip<IReadOnlyList<CoachingTipPresentationPayloadLottie>>(
					CoachingTipTrigger.UserInVideoPlayerRequestsCoaching,
					new List<CoachingTipPresentationPayloadLottie>
					{
						new CoachingTipPresentationPayloadLottie(
							AppResources.message_coaching_play_pause,
							AppResources.message_coaching_play_pause_description,
							"coach_play.json"
						),
						new CoachingTipPresentationPayloadLottie(
							AppResources.message_coaching_next_prev_marker,
							AppResources.message_coaching_next_prev_marker_description,
							"coach_nextprev.json"
						),
						new CoachingTipPresentationPayloadLottie(
							AppResources.message_coaching_change_speed,
							AppResources.message_coaching_change_speed_description,
							"coach_speed.json"
						)
					},
					true
				));
		}

		private async Task<Unit> showSharePositionPromptAsync(IShareCurrentPositionPromptViewModel prompt)
		{
			var cancel = new DialogButtonViewModel(
				AppResources.action_cancel,
				displayAsDefault: false
			);

			// The share button is wired to the prompt's `Share` and is marked as the default.
			var dialog = DialogPopupViewModel.Create(prompt.Title, cancel, new DialogButtonViewModel(
					AppResources.action_share,
					displayAsDefault: true,
					prompt.Share
				)
			);

			// `Replay(1)` keeps the dismissal once connected, so `FirstAsync` below still sees it
			// even though it subscribes after the dialog closes.
			var dismiss = dialog.Dismiss.Replay(1);
			// Share requests from the prompt or the current item are taken until cancel. The
			// replay holds a request made while the dialog was open, so it can be read after
			// dismissal.
			var shareLink = prompt.SharePositionRequested.Merge(viewModel.CurrentItem.ShareLinkRequested).TakeUntil(cancel.Command).Replay(1);

			// Cancelling ends the share-link sequence and disconnects its replay, so
			// FirstOrDefaultAsync then completes with null and nothing is shared.
			using (var dismissConnection = dismiss.Connect())
			using (var shareLinkRequestedConnection = shareLink.Connect())
			using (var cancelSubscription = cancel.Command
				.Take(1)
				.Subscribe(_ => shareLinkRequestedConnection.Dispose()))
			{
				await DialogPopup.Show(new Views.Player.ShareCurrentPositionPromptView { BindingContext = prompt }, dialog);

				await dismiss.FirstAsync();

				// On iOS only, the share step waits `ToastTimeoutDuration` after dismissal.
				if (Xamarin.Forms.Device.RuntimePlatform == Device.iOS)
					await Task.Delay(ToastTimeoutDuration);

				// Yields null when the sequence ended without a request, for example after cancel.
				var shareViewModel = await shareLink.FirstOrDefaultAsync();

				if (shareViewModel != null)
				{
					await Bradano.RenreRix.Forms.Interactions.ShareHelper.Show(shareViewModel, this);
				}
			}

			return Unit.Default;
		}

		private async Task shareCurrentItemAsync()
		{
			if (viewModel.CurrentItem.SelectedChild == null)
			{
				// With no selected child, the subscription lives only while `ShareLink` executes,
				// so a request raised during that run opens the share UI.
				using (viewModel.CurrentItem.ShareLinkRequested.Subscribe(shareViewModel => ShareHelper.Show(shareViewModel, this)))
				{
					await viewModel.CurrentItem.ShareLink.Execute();
				}
			}
			else
			{
				// With a selected child, the disposable from `shareMarker()` is held while
				// `ShareLink` executes and is released after.
				using (shareMarker())
				{
					await viewModel.CurrentItem.ShareLink.Execute();
				}
			}
		}
	}
}
