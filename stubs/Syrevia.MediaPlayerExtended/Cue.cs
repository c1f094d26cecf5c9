// Stand-in for Syrevia.MediaPlayerExtended.Cue: a time in the media, with the data it was added with.
namespace Syrevia.MediaPlayerExtended
{
    public class Cue : Java.Lang.Object
    {
        internal Cue(int time, Java.Lang.Object data)
        {
            Time = time;
            Data = data;
        }

        /// <summary>Milliseconds from the start of the media.</summary>
        public int Time { get; }

        public Java.Lang.Object Data { get; }

        public bool HasData => Data != null;
    }
}
