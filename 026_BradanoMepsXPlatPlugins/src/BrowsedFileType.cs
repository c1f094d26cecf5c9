namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// The kind of file a browse offers.
/// </summary>
public enum BrowsedFileType
{
	/// <summary>The user's own videos, pictures and audio.</summary>
	PersonalMedia,
}
