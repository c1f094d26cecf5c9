/*
 * A dialog text field, described by its placeholder and its text.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface IDialogEntry
{
	string Placeholder { get; }
	
	string Text { get; }
}
