// Stand-in for Syrevia.MediaPlayerExtended.UriSource: a media address (file, content or http) with the
// request headers for a remote one.
using System.Collections.Generic;
using Android.Content;
using Android.Media;

namespace Syrevia.MediaPlayerExtended
{
    public class UriSource : Java.Lang.Object
    {
        public UriSource(Context context, Android.Net.Uri uri)
            : this(context, uri, null)
        {
        }

        public UriSource(Context context, Android.Net.Uri uri, IDictionary<string, string> headers)
        {
            Context = context;
            Uri = uri;
            Headers = headers;
        }

        public Context Context { get; }

        public Android.Net.Uri Uri { get; }

        public IDictionary<string, string> Headers { get; }

        internal bool IsRemote => Uri.Scheme == "http" || Uri.Scheme == "https";

        /// <summary>Reads the media's metadata; throws Java.Lang.RuntimeException when it is no media.</summary>
        internal MediaMetadataRetriever CreateRetriever()
        {
            var retriever = new MediaMetadataRetriever();
            if (IsRemote)
            {
                retriever.SetDataSource(Uri.ToString(), Headers ?? new Dictionary<string, string>());
            }
            else
            {
                retriever.SetDataSource(Context, Uri);
            }

            return retriever;
        }
    }
}
