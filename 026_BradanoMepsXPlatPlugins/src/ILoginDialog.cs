/*
 * A dialog with separate login and password fields plus accept and cancel buttons.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface ILoginDialog : IDialog
{
	IDialogEntry LoginEntry { get; }
	
	IDialogEntry PasswordEntry { get; }
	
	IDialogButton AcceptButton { get; }
	
	IDialogButton CancelButton { get; }
}
