namespace Bradano.Meps.XPlat.Core.Gatekeeper {

    /// <summary>
    /// Marks a class that reads or sets gates through the Gatekeeper() and GatekeeperAsync()
    /// extensions.
    /// </summary>
    public interface IGatekeeperClient {
    }

}
