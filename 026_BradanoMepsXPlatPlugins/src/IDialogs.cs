/*
 * Asynchronous calls that show each dialog kind, each taking either a dialog object or plain
 * strings for title, message and button labels. Confirm, entry and login calls yield a result
 * typed for their kind; alerts yield a plain Task with no result.
 */
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Plugins;

public interface IDialogs
{
	Task AlertAsync(IAlertDialog dialog);

	Task AlertAsync(string title, string message, string accept);

	Task<IConfirmDialogResult> ConfirmAsync(IConfirmDialog dialog);
	
	Task<IConfirmDialogResult> ConfirmAsync(string title, string message, string accept, string cancel);
	
	Task<IConfirmDialogResult> ConfirmAsync(string title, string message, string accept, string secondary, string cancel);
	
	Task<IEntryDialogResult> EntryAsync(IEntryDialog dialog);
	
	Task<IEntryDialogResult> EntryAsync(string title, string message, string accept, string cancel);
	
	Task<ILoginDialogResult> LoginAsync(ILoginDialog dialog);

	Task<ILoginDialogResult> LoginAsync(string title, string message, string accept, string cancel);
}
