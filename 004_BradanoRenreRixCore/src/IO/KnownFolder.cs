namespace Bradano.RenreRix.Core.IO
{
    /// <summary>
    /// Folders reachable through GetKnownFolderAsync. Each has a matching folder-name constant in
    /// FileStorage.
    /// </summary>
    public enum KnownFolder
    {
        Catalog,
        Data,
        Media,
        Publications,
        UserData,
        Temp
    }
}
