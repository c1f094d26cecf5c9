/*
 * Empty marker type naming Android as a key for platform-specific settings.
 */
namespace Bradano.Meps.XPlat.Plugins.Platform;

public sealed class Android : IPlatform
{
}
