/*
 * How a dialog closed: the button pressed, if any, and accepted or dismissed flags.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface IDialogResult
{
	IDialogButton? Button { get; }
	
	bool Accepted { get; }
	
	bool Dismissed { get; }
}
