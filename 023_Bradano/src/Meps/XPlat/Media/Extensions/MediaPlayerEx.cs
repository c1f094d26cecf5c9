/*
 * Wraps MediaPlayer calls so that an IllegalStateException from the player becomes a false result
 * and an optional warning instead of an exception. A true result only means the call returned
 * without throwing. Only IllegalStateException is caught, so any other exception still reaches the
 * caller. The logger is optional, and nothing is logged when it is null.
 */
using Java.Lang;
using Syrevia.MediaPlayerExtended;
using Splat;

namespace Bradano.Meps.XPlat.Media.Extensions
{
    internal static class MediaPlayerEx
    {
        /// <summary>
        /// True only means PrepareAsync returned without throwing, not that preparation has
        /// finished.
        /// </summary>
        public static bool TryPrepareAsync(this MediaPlayer mediaPlayer, IEnableLogger logger = default)
        {
            try
            {
                mediaPlayer.PrepareAsync();
                return true;
            }
            catch (IllegalStateException e)
            {
                logger?.Log().Warn(e, "Player in invalid state to prepare for playback.");
                return false;
            }
        }

        public static bool TryStart(this MediaPlayer mediaPlayer, IEnableLogger logger = default)
        {
            try
            {
                mediaPlayer.Start();
                return true;
            }
            catch (IllegalStateException e)
            {
                logger?.Log().Warn(e, "Player in invalid state to start or resume playback.");
                return false;
            }
        }

        public static bool TryPause(this MediaPlayer mediaPlayer, IEnableLogger logger = default)
        {
            try
            {
                mediaPlayer.Pause();
                return true;
            }
            catch (IllegalStateException e)
            {
                logger?.Log().Warn(e, "Cannot pause playback. Player engine has not been initialized.");
                return false;
            }
        }

        public static bool TryStop(this MediaPlayer mediaPlayer, IEnableLogger logger = default)
        {
            try
            {
                mediaPlayer.Stop();
                return true;
            }
            catch (IllegalStateException e)
            {
                logger?.Log().Warn(e, "Cannot stop playback. Player engine has not been initialized.");
                return false;
            }
        }

        /// <summary>
        /// msec is passed on unchanged, with no range check here.
        /// </summary>
        public static bool TrySeekTo(this MediaPlayer mediaPlayer, int msec, IEnableLogger logger = default)
        {
            try
            {
                mediaPlayer.SeekTo(msec);
                return true;
            }
            catch (IllegalStateException e)
            {
                logger?.Log().Warn(e, "Cannot seek to position. Player engine has not been initialized.");
                return false;
            }
        }

        /// <summary>
        /// False covers two cases: media that is not playing, and a player that threw. Callers
        /// cannot tell these apart from the result; only the log entry differs.
        /// </summary>
        public static bool TryIsPlaying(this MediaPlayer mediaPlayer, IEnableLogger logger = default)
        {
            try
            {
                return mediaPlayer.IsPlaying;
            }
            catch(IllegalStateException e)
            {
                logger?.Log().Warn(e, "Cannot check whether media is playing. Player engine has not been initialized.");
                return false;
            }
        }
    }
}
