namespace Bradano.RenreRix.Forms
{
    /// <summary>
    /// ResourcePathExtension.ToPlatformPath called on the path itself, as the pages and views call
    /// it.
    /// </summary>
    public static class PlatformPathExtensions
    {
        public static string ToPlatformPath(this string path, bool fromLibrary = false) =>
            Markup.ResourcePathExtension.ToPlatformPath(path, fromLibrary);
    }
}
