using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Settings;
using CommonServiceLocator;
using Prism.Events;

namespace Bradano.RenreRix.App.Interaction
{
    /// <summary>
    /// The gate prompts a guard asks before streaming: true only when the user lets it run once;
    /// Settings asks for the settings page, as the settings option guards do.
    /// </summary>
    public static class DialogInteractionEx
    {
        public static async Task<bool> StreamingOff(this IDialogInteractionViewModel interactions) =>
            Answered(await interactions.Prompt.Handle(PromptDialog.OfflineMode));

        public static async Task<bool> StreamOverCellular(this IDialogInteractionViewModel interactions) =>
            Answered(await interactions.Prompt.Handle(PromptDialog.StreamOverCellular));

        private static bool Answered(PromptOption option)
        {
            if (option == PromptOption.Settings)
            {
                ServiceLocator.Current.GetInstance<IEventAggregator>().GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(ISettingsViewModel));
            }

            return option == PromptOption.JustOnce;
        }
    }
}
