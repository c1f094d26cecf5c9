using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App.Interaction
{
    /// <summary>
    /// The gate prompts a guard asks before streaming: true only when the user lets it run once.
    /// </summary>
    public static class DialogInteractionEx
    {
        public static async Task<bool> StreamingOff(this IDialogInteractionViewModel interactions) =>
            await interactions.Prompt.Handle(PromptDialog.OfflineMode) == PromptOption.JustOnce;

        public static async Task<bool> StreamOverCellular(this IDialogInteractionViewModel interactions) =>
            await interactions.Prompt.Handle(PromptDialog.StreamOverCellular) == PromptOption.JustOnce;
    }
}
