// Stand-in for Syrevia.MediaPlayerExtended.Extensions: setting a source with the track order of a
// remote file, and the seek to the start.
using System;

namespace Syrevia.MediaPlayerExtended.Extensions
{
    public static class MediaPlayerExtensions
    {
        /// <summary>
        /// A remote source's (video, audio) track indexes come from trackIndexes (-1: no such
        /// track); a local source's are read by the player itself.
        /// </summary>
        public static void SetDataSourceCompat(this MediaPlayer mediaPlayer, UriSource source, bool isRemote, Func<(int, int)> trackIndexes) =>
            mediaPlayer.SetDataSource(source, isRemote ? trackIndexes() : (0, 1));

        public static void SeekToZeroPositionCompat(this MediaPlayer mediaPlayer) => mediaPlayer.SeekTo(0);
    }
}
