/*
 * Empty marker type naming Windows as a key for platform-specific settings.
 */
namespace Bradano.Meps.XPlat.Plugins.Platform;

public sealed class Windows : IPlatform
{
}
