/*
 * A dialog with one text field plus accept and cancel buttons.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface IEntryDialog : IDialog
{
	IDialogEntry Entry { get; }
	
	IDialogButton AcceptButton { get; }
	
	IDialogButton CancelButton { get; }
}
