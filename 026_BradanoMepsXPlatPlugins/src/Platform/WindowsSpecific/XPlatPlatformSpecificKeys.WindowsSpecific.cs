/*
 * Windows-only confirm dialog option: UseVerticalLayout stores true under the VerticalLayout key
 * and returns the same config, allowing chained calls.
 */
namespace Bradano.Meps.XPlat.Plugins.Platform.WindowsSpecific;

public static class ConfirmDialogSpecifics
{
	public const string VerticalLayout = "UseVerticalLayout";
	
	public static IPlatformSpecificKeys<Windows, IConfirmDialog> UseVerticalLayout(this IPlatformSpecificKeys<Windows, IConfirmDialog> config)
	{
		config.KeyedSpecifics.Add(VerticalLayout, true);
		return config;
	}
}
