/*
 * Builds Android playback and metadata objects from a VideoSource, using Application.Context when
 * no context is given.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Media;
using Any = Android.Content;
using Syrevia.MediaPlayerExtended;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Extensions
{
    internal static class VideoSourceEx
    {
        public static UriSource CreateUriSource(this VideoSource source, Any.Context context = default, string userAgent = default)
        {
            var uri = Android.Net.Uri.Parse((string)source);
            context = context ?? Application.Context;
            // The User-Agent header is added only for remote sources with a non-null agent. Local
            // sources, and calls without an agent, get a plain UriSource.
            return userAgent != default && source.IsRemote
                ? new UriSource(context, uri, new Dictionary<string, string> { { "User-Agent", userAgent } })
                : new UriSource(context, uri);
        }

        /// <summary>
        /// The caller owns the returned retriever and must dispose it. A remote path is set with an
        /// empty header map, and a local one is parsed as a URI against the context.
        /// </summary>
        public static MediaMetadataRetriever CreateMediaMetadataRetriever(this VideoSource source, Any.Context context = default)
        {
            var metadataRetriever = new MediaMetadataRetriever();
            if (source.IsRemote)
            {
                metadataRetriever.SetDataSource(source.Path, new Dictionary<string, string>());
            }
            else
            {
                metadataRetriever.SetDataSource(context ?? Application.Context, Android.Net.Uri.Parse(source.Path));
            }

            return metadataRetriever;
        }

        public static TimeSpan GetDuration(this VideoSource source, Any.Context context)
        {
            using var retriever = source.CreateMediaMetadataRetriever(context);
            // ExtractMetadata can return null when no duration is stored, and long.Parse then
            // throws. The using declaration disposes the retriever either way.
            return TimeSpan.FromMilliseconds(long.Parse(retriever.ExtractMetadata(MetadataKey.Duration)));
        }
    }
}
