/*
 * Reads a content Uri's display name and size through the context's ContentResolver, querying only
 * those two columns, and falls back to the last segment of the URL-decoded Uri string when no
 * usable name comes back.
 */
using System;
using System.Text;
using Android.Content;
using Android.Net;
using Android.Provider;
using Uri = Android.Net.Uri;
namespace Bradano.Meps.XPlat.Core.IO
{
    public static class AndroidUriEx
    {
        public static (string Filename, long Length) ExtractFileProperties(this Uri uri, Context context)
        {
            string[] projection = {
                IOpenableColumns.DisplayName,
                IOpenableColumns.Size
            };
            ContentResolver contentResolver = context.ContentResolver;
            string title = string.Empty;
            long size = 0;
            var cursor = contentResolver.Query(uri, projection, null, null, null);
            if (cursor != null)
            {
                try
                {
                    if (cursor.MoveToFirst())
                    {
                        // Indexes 0 and 1 follow the projection order, so they hold the name and
                        // the size.
                        title = cursor.GetString(0);
                        size = cursor.GetLong(1);
                    }
                }
                finally
                {
                    cursor.Close();
                }
            }
            if (string.IsNullOrWhiteSpace(title))
            {
                title = System.IO.Path.GetFileName(System.Net.WebUtility.UrlDecode(uri.ToString()));
            }
            return (title, size);
        }
    }
}
