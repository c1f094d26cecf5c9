namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// Builds an alert: Create() then the Set… calls, each returning the dialog.
/// </summary>
public sealed class AlertDialog : IAlertDialog
{
	public string Title { get; private set; }

	public string Message { get; private set; }

	public IDialogButton AcceptButton { get; private set; }

	public static AlertDialog Create() => new AlertDialog();

	public AlertDialog SetTitle(string title)
	{
		Title = title;
		return this;
	}

	public AlertDialog SetMessage(string message)
	{
		Message = message;
		return this;
	}

	public AlertDialog SetAcceptButton(string text)
	{
		AcceptButton = new DialogButton(text, DialogButtonAction.Primary);
		return this;
	}
}
