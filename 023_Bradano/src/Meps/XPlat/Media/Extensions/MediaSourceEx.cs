/*
 * Picks a UriSource factory by the runtime type of a media source. Only VideoSource is handled.
 * Any other type throws NotSupportedException, and so does a null source, because null matches no
 * type pattern.
 */
using System;
using Any = Android.Content;
using Syrevia.MediaPlayerExtended;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Extensions
{
    internal static class MediaSourceEx
    {
        public static UriSource CreateUriSource(this IMediaSource source, Any.Context context = default, string userAgent = default)
        {
            return source switch
            {
                VideoSource video => video.CreateUriSource(context, userAgent),
                _ => throw new NotSupportedException()
            };
        }
    }
}
