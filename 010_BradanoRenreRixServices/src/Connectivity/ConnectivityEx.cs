namespace Bradano.RenreRix.Services.Connectivity
{
    /// <summary>
    /// Extension holder for connectivity helpers. It has no members.
    /// </summary>
    public static class ConnectivityEx
    {
    }
}
