/*
 * Names the folders GetKnownFolderAsync takes; each alias below shares a value, so Cache and
 * Temporary equal Temp and cannot be told apart.
 */
namespace Bradano.RenreRix.Core.IO
{
    public enum KnownFolder
    {
        Catalog,
        Data,
        Media,
        Publications,
        UserData,
        Temp,

        // Other names callers use for the same folders.
        Userdata = UserData,
        LocalCache = UserData,
        Temporary = Temp,
        Cache = Temp,
        DownloadFolder = Temp,
        ApplicationDataLocal = Data,
        Catalogs = Catalog,
        Local = Catalog,
        DocumentsLibrary = Catalog
    }
}
