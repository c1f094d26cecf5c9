/*
 * A button's label paired with the DialogButtonAction role it plays.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface IDialogButton
{
	string Text { get; }
	
	DialogButtonAction Action { get; }
}
