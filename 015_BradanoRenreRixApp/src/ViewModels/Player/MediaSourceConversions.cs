/*
 * Converts media sources between the player's PlayerMediaSource and the userdata VideoSource,
 * ImageSource, IMediaSource and playlist media-type forms. Plain strings and local paths are first
 * normalised to absolute Uris, so every PlayerMediaSource carries a Uri. The reverse conversions
 * turn that Uri back into a string: the full URI for remote sources and the local file path
 * otherwise. Unsupported media types throw rather than falling back to a default.
 */
namespace Bradano.RenreRix.App.ViewModels.Player
{
    using Bradano.RenreRix.App.Player;
    using Bradano.Meps.RenreRix.Userdata.Playlists;
    using Bradano.Meps.XPlat.Media.Models;
    using PlaylistMediaType = Bradano.Meps.RenreRix.Userdata.Playlists.PlaybackMediaType;
    using System;
    using System.IO;

    public static class MediaSourceConversions
    {
        public static PlayerMediaSource ToPlayerSource(this VideoSource videoSource) =>
            new PlayerMediaSource(
                videoSource.IsRemote ? videoSource.RemoteUri : ToUri(videoSource.Path),
                videoSource.IsRemote, 
                MediaSourceType.Video, 
                videoSource.Label);

        /// <summary>
        /// Only http and https count as remote. file URIs, and any other absolute scheme, are
        /// treated as local.
        /// </summary>
        public static PlayerMediaSource ToPlayerSource(this string source, MediaSourceType mediaType, string label = null, TimeSpan? duration = null)
        {
            Uri sourceUri = ToUri(source);
            return new PlayerMediaSource(
                sourceUri,
                sourceUri.Scheme == Uri.UriSchemeHttps || sourceUri.Scheme == Uri.UriSchemeHttp,
                mediaType,
                label,
                duration);
        }

        /// <summary>
        /// A null label goes through VideoSource's conversion from string. A labelled source uses
        /// the two-argument constructor.
        /// </summary>
        public static VideoSource ToVideoSource(this PlayerMediaSource source) =>
            source.Label == null
            ? (VideoSource)(source.IsRemote ? source.Source.AbsoluteUri : source.Source.LocalPath)
            : new VideoSource(source.IsRemote ? source.Source.AbsoluteUri : source.Source.LocalPath, source.Label);

        /// <summary>
        /// An image needs a display duration, so a source without one throws an
        /// ArgumentNullException named "duration".
        /// </summary>
        public static ImageSource ToImageSource(this PlayerMediaSource source) =>
            new ImageSource(
                source.IsRemote ? source.Source.AbsoluteUri : source.Source.LocalPath,
                source.Duration ?? throw new ArgumentNullException("duration"));

        /// <summary>
        /// Only Video and Image are mapped. Audio and any other type throw.
        /// </summary>
        public static IMediaSource ToMediaSource(this PlayerMediaSource source) =>
            source.MediaType switch
            {
                MediaSourceType.Video => ToVideoSource(source),
                MediaSourceType.Image => ToImageSource(source),
                _ => throw new InvalidOperationException($"Unsupported media source type: {source.MediaType}")
            };

        /// <summary>
        /// Maps exactly three playlist types. Any other value throws instead of guessing a type.
        /// </summary>
        public static MediaSourceType ToMediaSourceType(this PlaylistMediaType userdataMediaType) =>
            userdataMediaType switch
            {
                PlaylistMediaType.Video => MediaSourceType.Video,
                PlaylistMediaType.Audio => MediaSourceType.Audio,
                PlaylistMediaType.Image => MediaSourceType.Image,
                _ => throw new InvalidOperationException($"Cannot convert {userdataMediaType} to {nameof(MediaSourceType)}"),
            };

        private static Uri ToUri(string source) =>
            new Uri(
                Uri.IsWellFormedUriString(source, UriKind.Absolute) 
                ? source
                : $"file://{(Path.IsPathRooted(source) ? string.Empty : Path.DirectorySeparatorChar)}{source}");
    }
}
