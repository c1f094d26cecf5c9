/*
 * Asks the user, through the Prompt interaction, whether playback may go ahead while offline or
 * while streaming over cellular data. Both methods follow the same flow. They await the user's
 * chosen option. If the option is Settings, they publish a navigation request for
 * ISettingsViewModel through the event aggregator. They return true only for JustOnce. PlayMode
 * lists the playback options.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using Plugin.Connectivity;
using Prism.Events;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Media;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Forms.ViewModels.Settings;
using Bradano.RenreRix.Services.Settings;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public static partial class PlayerViewModel
    {
        private sealed partial class PlaybackPrompts
        {
            internal async System.Threading.Tasks.Task<bool> ConfirmOfflineModeAsync()
            {
                // The method suspends until whatever handles the interaction supplies an option.
                PromptOption option = await interactions.Prompt.Handle(PromptDialog.OfflineMode);

                if (option == PromptOption.Settings)
                {
                    eventAggregator.GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(ISettingsViewModel));
                }

                // Settings and every other option return false. Choosing Settings therefore opens
                // settings and also declines this request.
                return option == PromptOption.JustOnce;
            }

            internal async System.Threading.Tasks.Task<bool> ConfirmStreamOverCellularAsync()
            {
                // This is the same flow as the offline check, but it shows the cellular-streaming
                // dialog.
                PromptOption option = await interactions.Prompt.Handle(PromptDialog.StreamOverCellular);

                if (option == PromptOption.Settings)
                {
                    eventAggregator.GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(ISettingsViewModel));
                }

                return option == PromptOption.JustOnce;
            }
        }

        /// <summary>
        /// Defines all of the playback options
        /// </summary>
        public enum PlayMode
        {
            Play,
            PlayAll,
            Shuffle,
            Trim
        }
    }
}
