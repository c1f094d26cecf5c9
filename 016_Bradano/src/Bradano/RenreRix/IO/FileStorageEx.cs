namespace Bradano.RenreRix.IO
{
    using Bradano.Meps.XPlat.IO;

    /// <summary>Provides extension methods for <see cref="IFileStorage"/> instances.</summary>
    public static class FileStorageEx
    {
    }
}
