namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// Which role a dialog button plays, independent of its label.
/// </summary>
public enum DialogButtonAction
{
	Primary,
	Secondary,
	Cancel,
}
