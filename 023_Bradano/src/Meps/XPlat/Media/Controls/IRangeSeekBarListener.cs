namespace Bradano.Meps.XPlat.Media.Controls
{
    /// <summary>
    /// Told by the range seek bar when a drag starts and stops, when the playhead moves and when a
    /// trim handle changes its time.
    /// </summary>
    public interface IRangeSeekBarListener
    {
        void SeekStarted();

        void SeekStopped();

        void Seek();

        void StartOffsetChanged();

        void EndOffsetChanged();
    }
}
