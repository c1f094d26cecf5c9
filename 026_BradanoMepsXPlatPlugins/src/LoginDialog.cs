/*
 * Builds a login dialog of two entry fields, a login name and a masked password, through chained
 * setters. Dialogs.LoginAsync copies both entries into Forms fields and returns their final text.
 */
namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// Builds a dialog asking for a login name and a password.
/// </summary>
public sealed class LoginDialog : ILoginDialog
{
	/// <summary>
	/// No setter here fills Text, so both fields open with the placeholders only.
	/// </summary>
	private readonly DialogEntry _login = new DialogEntry();
	private readonly DialogEntry _password = new DialogEntry();

	public string Title { get; private set; }

	public string Message { get; private set; }

	public IDialogEntry LoginEntry => _login;

	public IDialogEntry PasswordEntry => _password;

	public IDialogButton AcceptButton { get; private set; }

	public IDialogButton CancelButton { get; private set; }

	public static LoginDialog Create() => new LoginDialog();

	public LoginDialog SetTitle(string title)
	{
		Title = title;
		return this;
	}

	public LoginDialog SetMessage(string message)
	{
		Message = message;
		return this;
	}

	public LoginDialog SetLoginPlaceholder(string placeholder)
	{
		_login.Placeholder = placeholder;
		return this;
	}

	public LoginDialog SetPasswordPlaceholder(string placeholder)
	{
		_password.Placeholder = placeholder;
		return this;
	}

	public LoginDialog SetAcceptButton(string text)
	{
		AcceptButton = new DialogButton(text, DialogButtonAction.Primary);
		return this;
	}

	public LoginDialog SetCancelButton(string text)
	{
		CancelButton = new DialogButton(text, DialogButtonAction.Cancel);
		return this;
	}
}
