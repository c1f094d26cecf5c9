/*
 * Turns player actions and events coming from the view model into calls on the Player and Trimmer
 * controls, page bar flags and navigation. Trim mode starts and ends when TrimmerViewModel
 * changes; while it lasts, some player events are handled on the page instead of being passed to
 * the view model, and closing asks for confirmation if the trim has changed. Showing and hiding
 * the controls share a semaphore so their animations run one at a time, and toasts share one
 * cancellation source so a newer toast replaces an older one. ExitAsync disposes the page and pops
 * it from navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using PlayerEvent = Bradano.Meps.XPlat.Media.Models.PlayerEvent;

namespace Bradano.RenreRix.Forms.Pages.Player
{
    public partial class PlayerPage
    {
        /// <summary>
        /// Each action becomes a direct call on Player or a change of page flags; actions not
        /// listed fall through and do nothing.
        /// </summary>
        private async Task OnPlayerActionAsync(PlayerAction action, IPlayerViewModel viewModel)
        {
            switch (action)
            {
                case PlayerAction.Play:
                    Player.Play();
                    break;
                case PlayerAction.Pause:
                    // The pause waits for the first Ready state from _currentSourceState and then
                    // pauses once; if Ready never arrives, no pause is issued.
                    _currentSourceState
                        .Where(state => state == SourceState.Ready)
                        .Take(1)
                        .Subscribe(_ => Player.Pause());
                    break;
                case PlayerAction.Load:
                case PlayerAction.Reload:
                case PlayerAction.SwitchSources:
                case PlayerAction.LoadReload:
                    // All four load actions copy every timing, cue, repeat and source value from
                    // the view model, so nothing from the previously loaded item carries over.
                    Player.StartTime = viewModel.StartTime;
                    Player.EndTime = viewModel.EndTime;
                    Player.StartOffset = viewModel.StartOffset;
                    Player.CueTimes = viewModel.CueTimes;
                    // A load pending in trim mode never autoplays; for example, a pending flag of
                    // true with viewModel.AutoPlay true gives AutoPlay false.
                    Player.AutoPlay = !_pendingLoadInTrimMode && viewModel.AutoPlay;
                    Player.Repeat = viewModel.Repeat;
                    Player.Source = MediaSourceConversions.ToMediaSource(viewModel.Source);
                    // Select is deferred, so each resolution is converted when the player
                    // enumerates the sequence, not here.
                    Player.SourceResolutions = viewModel.SourceResolutions
                        .Select(source => MediaSourceConversions.ToMediaSource(source));
                    // Only Reload and LoadReload force a reload; Load and SwitchSources rely on
                    // the new property values alone.
                    if (action == PlayerAction.Reload || action == PlayerAction.LoadReload)
                    {
                        Player.Reload();
                    }
                    // The pending trim flag is used by a single load, so the load after it follows
                    // viewModel.AutoPlay again.
                    if (_pendingLoadInTrimMode)
                    {
                        _pendingLoadInTrimMode = false;
                    }
                    break;
                case PlayerAction.ShowControls:
                    PageProperties.SetPageFlags(this, PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent);
                    break;
                case PlayerAction.SystemUiHidden:
                    PageProperties.SetPageFlags(this, PageFlags.StatusBarHidden | PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.NavigationBarHidden | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent | PageFlags.TabBarHidden);
                    break;
                case PlayerAction.ResetControls:
                    Player.ResetControls();
                    break;
                case PlayerAction.Exit:
                    // The page exits only when the view model has no cue times; with any cue times
                    // this action does nothing.
                    if (!viewModel.CueTimes.Any())
                    {
                        await ExitAsync();
                    }
                    break;
            }
        }

        /// <summary>
        /// A non-null trimmer view model enters trim mode and a null one leaves it; both paths
        /// reset the cancel command, controls and bar flags.
        /// </summary>
        private void OnTrimmerViewModelChanged(ITrimmerViewModel trimmerViewModel)
        {
            if (trimmerViewModel != null)
            {
                IsInTrimMode = true;
                // Only the first TrimModeExited value counts: any exit clears TrimmerViewModel,
                // and the page itself is left only when the value is true. The subscription is
                // held in _disposables.
                trimmerViewModel.TrimModeExited
                    .Take(1)
                    .Do(_ => TrimmerViewModel = null)
                    .Where(exit => exit)
                    .Select(async _ => await ExitAsync())
                    .Subscribe()
                    .DisposeWith(_disposables);

                // When the trimmer already has this path it is reloaded; otherwise the media
                // source is cast to VideoSource and assigned.
                if (Trimmer.Source?.Path == trimmerViewModel.MediaSource)
                {
                    Trimmer.Reload();
                }
                else
                {
                    Trimmer.Source = (VideoSource)trimmerViewModel.MediaSource;
                }

                // Example: StartTime 0s and TrimStartTime 5s means that once the player first
                // reports Ready it seeks to 5s; equal times cause no seek.
                if (trimmerViewModel.TrimStartTime > trimmerViewModel.StartTime)
                {
                    Player.SourceStateChanged
                        .Where(state => state == SourceState.Ready)
                        .Take(1)
                        .Subscribe(_ => Player.Seek(trimmerViewModel.TrimStartTime));
                }

                // Cancel opens the discard confirmation for this trimmer. Outside trim mode the
                // command's can-execute is always false, so it stays disabled.
                CancelTrimCommand = ReactiveCommand.Create(() => ConfirmTrimClose(trimmerViewModel));
            }
            else
            {
                IsInTrimMode = false;
                CancelTrimCommand = ReactiveCommand.Create(() => { }, Observable.Return(false));
            }

            // Outside trim mode the bars are overlaid and transparent; inside it they are also
            // hidden, together with the status bar, and the controls are turned off.
            AllowControls = !IsInTrimMode;
            PageProperties.SetPageFlags(this, !IsInTrimMode
                ? PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent
                : PageFlags.StatusBarHidden | PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.NavigationBarHidden | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent | PageFlags.TabBarHidden);
        }

        /// <summary>
        /// While a trimmer is active, Play, Next, Previous and Close are handled here and never
        /// reach the view model; other events go on to the lookup.
        /// </summary>
        private void OnPlayerEvent(PlayerEvent ev, IPlayerViewModel viewModel)
        {
            var trimmer = TrimmerViewModel;
            if (trimmer != null)
            {
                switch (ev)
                {
                    case PlayerEvent.Play:
                        // Example with a trim of 5s–20s: playing from 0s or from 25s first seeks
                        // to 5s, while playing from 10s leaves the position alone.
                        if (viewModel.Position == TimeSpan.Zero || viewModel.Position >= trimmer.TrimEndTime)
                        {
                            viewModel.SeekTo(trimmer.TrimStartTime);
                        }
                        return;
                    case PlayerEvent.Next:
                    case PlayerEvent.Previous:
                        return;
                    case PlayerEvent.Close:
                        ConfirmTrimClose(trimmer);
                        return;
                }
            }

            // Only the events the app knows are passed on.
            if (PlayerEventLookup.TryGetValue(ev, out var appEvent))
            {
                viewModel.OnPlayerEvent(appEvent);
            }
        }

        private async void ConfirmTrimClose(ITrimmerViewModel trimmer)
        {
            // An unchanged trim exits at once; a changed one exits only if the discard dialog is
            // accepted, and otherwise trim mode stays on.
            bool exit = !trimmer.HasTrimChanged;
            if (!exit)
            {
                exit = (await Dialogs.ConfirmAsync(ConfirmDiscardTrimDialog)).Accepted;
            }
            if (exit)
            {
                trimmer.Exit();
            }
        }

        private async Task OnControlsVisibilityChangedAsync(bool visible, IPlayerViewModel viewModel)
        {
            // The semaphore keeps one show or hide running at a time, so a fade-in and a fade-out
            // never overlap.
            await _controlsSemaphore.WaitAsync();
            try
            {
                if (visible)
                {
                    PageProperties.SetPageFlags(this, PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent);
                    // Flags change first, then the top and bottom animations run together, and the
                    // call waits for both to finish.
                    await Task.WhenAll(AnimateTopControlsAsync(true, viewModel), AnimateBottomControlsAsync(true, viewModel));
                    return;
                }

                PageProperties.SetPageFlags(this, PageFlags.StatusBarHidden | PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.NavigationBarHidden | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent | PageFlags.TabBarHidden);
                await Task.WhenAll(AnimateTopControlsAsync(false, viewModel), AnimateBottomControlsAsync(false, viewModel));
            }
            finally
            {
                // The visibility is recorded and the semaphore released even if an animation
                // throws, so later calls are not blocked.
                _controlsVisible = visible;
                _controlsSemaphore.Release();
            }
        }

        private async Task ShowToastWithTimeoutAsync(string message)
        {
            // A toast that is already showing has its fade stopped and its delay cancelled, so the
            // new message takes its place.
            var toast = Toast;
            if (toast.IsVisible)
            {
                toast.AbortAnimation("FadeTo");
                _toastCancellationTokenSource?.Cancel();
            }

            // Each call keeps its own token source, and the finally block compares it by reference
            // to tell whether this call still owns the toast.
            var cancellationTokenSource = new CancellationTokenSource();
            _toastCancellationTokenSource = cancellationTokenSource;
            ToastLabel.Text = message;
            toast.IsVisible = true;
            toast.Opacity = 1d;

            try
            {
                // The message stays for ToastTimeoutDuration milliseconds and then fades over 250
                // ms; a cancellation caused by a newer toast is swallowed.
                await Task.Delay(TimeSpan.FromMilliseconds(ToastTimeoutDuration), cancellationTokenSource.Token);
                await toast.FadeTo(0d, 250u);
            }
            catch (TaskCanceledException)
            {
            }
            finally
            {
                // The toast is hidden however the wait ends, unless a newer toast has taken over.
                if (_toastCancellationTokenSource == cancellationTokenSource)
                {
                    toast.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// The title scrim fades in or out with the controls.
        /// </summary>
        private async Task AnimateTopControlsAsync(bool visible, IPlayerViewModel viewModel)
        {
            if (visible)
            {
                // The scrim becomes visible before it fades in and is hidden only after the
                // fade-out ends, so the fade can be seen both ways.
                TitleScrim.IsVisible = true;
                await TitleScrim.FadeTo(1, ControlsFadeDuration);
            }
            else
            {
                await TitleScrim.FadeTo(0, ControlsFadeDuration);
                TitleScrim.IsVisible = false;
            }
        }

        /// <summary>
        /// The marker list fades in or out with the controls, when there are markers.
        /// </summary>
        private async Task AnimateBottomControlsAsync(bool visible, IPlayerViewModel viewModel)
        {
            // With no media markers the marker list is left as it is, and the call returns a
            // completed task.
            if (!viewModel.HasMediaMarkers)
            {
                return;
            }

            if (visible)
            {
                MediaMarkers.IsVisible = true;
                await MediaMarkers.FadeTo(1, ControlsFadeDuration);
            }
            else
            {
                await MediaMarkers.FadeTo(0, ControlsFadeDuration);
                MediaMarkers.IsVisible = false;
            }
        }

        /// <summary>
        /// While playing, the pause button shows (the trim bar's play button follows IsPlaying).
        /// </summary>
        private void ShowPauseButton()
        {
            viewModel.IsPlaying = true;
        }

        /// <summary>
        /// The share menu's option for the current item's link; with a marker selected the item
        /// asks first whether to share its position.
        /// </summary>
        private IMenuOptionViewModel createShareOption()
        {
            // The share action runs as an async action of the menu option.
            return MenuOptionViewModel.WithAsyncAction(AppResources.action_open_in_share, shareCurrentItemAsync);
        }

        /// <summary>
        /// The share menu's option for the current item's file.
        /// </summary>
        private IMenuOptionViewModel createShareOptionWithoutLinks()
        {
            return MenuOptionViewModel.WithAsyncAction(AppResources.action_open_in_share_file, () => handleShareFile(viewModel));
        }

        /// <summary>
        /// While the returned handle is held, the selected marker's share prompt is shown when the
        /// current item asks for it.
        /// </summary>
        private IDisposable shareMarker()
        {
            // Prompts are moved to the main thread before the dialog is shown, and each prompt is
            // handled as it arrives; disposing the handle stops listening.
            return viewModel.CurrentItem.ShowShareCurrentPositionPrompt
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(prompt => showSharePositionPromptAsync(prompt))
                .Subscribe();
        }

        /// <summary>
        /// Pauses playback before the page is left for another.
        /// </summary>
        private Task StopPlaybackAsync()
        {
            // Pause is called synchronously, and a completed task is returned for callers that
            // await.
            Player.Pause();
            return Task.CompletedTask;
        }

        private Task ExitAsync()
        {
            // Dispose runs before the flags are restored to the plain overlaid and transparent
            // set; Android pops with the default animation, other platforms without one.
            Dispose();
            PageProperties.SetPageFlags(this, PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent);
            if (Device.RuntimePlatform != "Android")
            {
                return Navigation.PopAsync(false);
            }
            return Navigation.PopAsync();
        }
    }

    /// <summary>
    /// The player page's menus from their options.
    /// </summary>
    internal static class PlayerMenuEx
    {
        /// <summary>
        /// A menu of the options, ending with a close entry when asked, which closes the menu and
        /// does nothing else.
        /// </summary>
        public static ISimpleOptionMenuViewModel ToMenu(this IEnumerable<IMenuOptionViewModel> options, bool showClose)
        {
            // The close entry is added last; with showClose false the options are used as given,
            // and ToArray takes them in their current order.
            var all = showClose
                ? options.Append(MenuOptionViewModel.WithAction(AppResources.action_close, () => { }))
                : options;
            return SimpleOptionMenuViewModel.Create(all.ToArray());
        }
    }
}
