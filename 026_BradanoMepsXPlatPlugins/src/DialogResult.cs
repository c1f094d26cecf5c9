namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// What a dialog answers: the button that closed it (null when dismissed) and the texts entered.
/// </summary>
internal sealed class DialogResult : IConfirmDialogResult, IEntryDialogResult, ILoginDialogResult
{
	public DialogResult(IDialogButton? button, string? text = null, string? password = null)
	{
		Button = button;
		Text = text;
		Password = password;
	}

	public IDialogButton? Button { get; }

	public bool Accepted => Button?.Action == DialogButtonAction.Primary;

	public bool Dismissed => Button == null;

	public string? Text { get; }

	public string? Login => Text;

	public string? Password { get; }
}
