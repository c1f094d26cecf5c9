/*
 * Holds the starting text and placeholder of one dialog input field.
 */
namespace Bradano.Meps.XPlat.Plugins;

internal sealed class DialogEntry : IDialogEntry
{
	public string Placeholder { get; set; }

	public string Text { get; set; }
}
