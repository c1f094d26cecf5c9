/*
 * An entry dialog's outcome: the shared result fields plus the entered text.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface IEntryDialogResult : IDialogResult
{
	string Text { get; }
}
