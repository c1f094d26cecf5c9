/*
 * Reads a video marker row, a labelled time span of one multimedia item given in ticks, and
 * bundles its optional style columns into a MarkerStyle.
 */
using Bradano.Meps.Jwpub.Database;

namespace Bradano.Meps.Jwpub.Entity
{
    /// <summary>
    /// A marked span of a video.
    /// </summary>
    public sealed class VideoMarker
    {
        internal VideoMarker(Row row)
        {
            VideoMarkerId = row.Int("VideoMarkerId");
            MultimediaId = row.Int("MultimediaId");
            Label = row.Text("Label");
            StartTimeTicks = row.Long("StartTimeTicks");
            DurationTicks = row.Long("DurationTicks");
            EndTransitionDurationTicks = row.Long("EndTransitionDurationTicks");
            // A style exists only when StyleIcon is not null; without an icon Style is null, and
            // even with one the two colours are copied as they are and may be null.
            Style = row.Text("StyleIcon") is string icon ? new MarkerStyle(icon, row.Text("StyleBackgroundColor"), row.Text("StyleColor")) : null;
        }

        public int VideoMarkerId { get; }
        public int MultimediaId { get; }
        public string Label { get; }
        public long StartTimeTicks { get; }
        public long DurationTicks { get; }
        public long EndTransitionDurationTicks { get; }
        public MarkerStyle Style { get; }
    }

    public sealed class MarkerStyle
    {
        internal MarkerStyle(string icon, string backgroundColor, string color)
        {
            Icon = icon;
            BackgroundColor = backgroundColor;
            Color = color;
        }

        public string Icon { get; }
        public string BackgroundColor { get; }
        public string Color { get; }
    }
}
