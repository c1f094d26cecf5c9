/*
 * Classifies a path as remote only when it parses as an absolute http or https URI; ImageSource
 * and VideoSource use this to set IsRemote and RemoteUri.
 */
namespace Bradano.Meps.XPlat.Media.Models
{
    using System;

    /// <summary>
    /// Provides string extensions to support media model.
    /// </summary>
    public static class StringEx
    {
        internal static bool IsRemoteUri(this string path, out Uri uri)
        {
            // An absolute URI with any other scheme, such as file, counts as local.
            var isRemote = Uri.TryCreate(path, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            if (!isRemote)
            {
                // Discards a parsed non-http URI so local sources report a null RemoteUri.
                uri = null;
            }
            return isRemote;
        }
    }
}
