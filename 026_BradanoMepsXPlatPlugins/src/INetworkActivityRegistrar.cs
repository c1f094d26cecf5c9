/*
 * Declares the calls that mark one network activity starting and stopping.
 */
namespace Bradano.Meps.XPlat.Plugins
{
    internal interface INetworkActivityRegistrar
    {
        void RegisterActivity();

        void UnregisterActivity();
    }
}
