namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// Which role a dialog button plays, independent of its label.
/// </summary>
public enum DialogButtonAction
{
	Primary,
	Secondary,
	Cancel,

	// The names callers give the same roles: Android's positive, neutral and negative buttons, and
	// the accept ("OK") and settings buttons of the network prompts.
	Positive = Primary,
	Ok = Primary,
	Neutral = Secondary,
	Setting = Secondary,
	Negative = Cancel,
}
