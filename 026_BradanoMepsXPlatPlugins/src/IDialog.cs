/*
 * Title and message text inherited by the alert, confirm, entry and login dialogs.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface IDialog
{
	string Title { get; }
	
	string Message { get; }
}
