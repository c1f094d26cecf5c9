namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// A dialog button as the builders make it.
/// </summary>
public sealed class DialogButton : IDialogButton
{
	public DialogButton(string text, DialogButtonAction action)
	{
		Text = text;
		Action = action;
	}

	public string Text { get; }

	public DialogButtonAction Action { get; }
}
