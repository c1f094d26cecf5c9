/*
 * A one-button dialog: IDialog's title and message plus an accept button.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface IAlertDialog : IDialog
{
	IDialogButton AcceptButton { get; }
}
