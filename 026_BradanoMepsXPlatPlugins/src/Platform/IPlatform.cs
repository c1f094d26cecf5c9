namespace Bradano.Meps.XPlat.Plugins.Platform;

/// <summary>
/// Marks the types that name a platform in option lookups.
/// </summary>
public interface IPlatform
{
}
