namespace Bradano.Meps.XPlat.Plugins.Platform;

/// <summary>
/// The options of one platform for one element type; extension methods on it set the options.
/// </summary>
public interface IPlatformSpecificKeys<TPlatform, out TElement> : IPlatformSpecificKeys
	where TPlatform : IPlatform
{
}
