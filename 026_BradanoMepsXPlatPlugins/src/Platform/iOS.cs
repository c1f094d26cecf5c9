/*
 * Empty marker type naming iOS as a key for platform-specific settings.
 */
namespace Bradano.Meps.XPlat.Plugins.Platform;

public sealed class iOS : IPlatform
{
}
