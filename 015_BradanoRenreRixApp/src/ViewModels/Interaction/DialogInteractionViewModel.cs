/*
 * Exposes two ReactiveUI interactions: Inform shows a dialog that returns no answer, and Prompt
 * returns the PromptOption chosen; views register the handlers.
 */
using System.Reactive;
using Bradano.RenreRix.App.Interaction;


namespace Bradano.RenreRix.App.ViewModels.Interaction {

	public sealed class DialogInteractionViewModel : IDialogInteractionViewModel {

		public ReactiveUI.Interaction<InformDialog, Unit> Inform { get; } = new ReactiveUI.Interaction<InformDialog, Unit>();
		public ReactiveUI.Interaction<PromptDialog, PromptOption> Prompt { get; } = new ReactiveUI.Interaction<PromptDialog, PromptOption>();

	}
}
