using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Bradano.RenreRix.App.Playlists;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Pages.Media;
using Bradano.Meps.XPlat.Media.Forms;
using Bradano.RenreRix.App.Interaction;
using System.Reactive;
using CommonServiceLocator;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.Meps.XPlat.Media.Utilities;
using Xamarin.Essentials;
using Bradano.Meps.XPlat.IO;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.Strings;
using Rg.Plugins.Popup.Services;

namespace Bradano.RenreRix.Forms.Pages.Playlists
{
    public partial class PlaylistPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Bindable flag for highlighting the add-to-playlist action; defaults to false and flows
        /// one way from source to page.
        /// </summary>
        public static readonly BindableProperty AddToPlaylistHighlightedProperty =
            BindableProperty.Create(nameof(AddToPlaylistHighlighted), typeof(bool), typeof(PlaylistPage), false, BindingMode.OneWay);

        /// <summary>
        /// Shows the unsupported-file alert without awaiting it, so the caller continues while the
        /// alert is still open.
        /// </summary>
        private static void ShowFileNotSupportedAlert() => Dialogs.AlertAsync(AppResources.message_file_not_supported_title, AppResources.message_file_unknown_type, AppResources.action_ok);

        /// <summary>
        /// Maps the chosen dialog button to a PromptOption: accept ("just once") to JustOnce, the
        /// settings button to Settings, anything else to Cancel.
        /// </summary>
        async Task<PromptOption> ShowNetworkGateDialogAsync(PromptDialog d)
        {
            // The iOS delay is skipped while playing all, so only a prompt raised outside that
            // mode waits before showing.
            if (Device.RuntimePlatform == Device.iOS && !_playingAll)
            {
                // NOTE: we need to give it time to "load" before presenting a popup, otherwise iOS is unhappy.
                await Task.Yield();
                // Oh the magic of iOS... We yield here, but need to yield a second time... any less than the given time frame, lots of issues. Any more and it's noticeable.
                await Task.Delay(1000);
                await Task.Yield();
            }

            // Any value other than OfflineMode shows the stream-over-cellular prompt.
            switch ((await Dialogs.ConfirmAsync(d == PromptDialog.OfflineMode ? ConfirmDialog.Create().OfflineModePrompt() : ConfirmDialog.Create().StreamOverCellularPrompt())).Button.Action)
            {
                case DialogButtonAction.Primary: return PromptOption.JustOnce;
                case DialogButtonAction.Secondary: return PromptOption.Settings;
                default: return PromptOption.Cancel;
            }
        }
    }
}
