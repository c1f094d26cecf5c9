/*
 * Answers media queries by walking the cached atom tree from the top-level moov down fixed paths.
 * Each query returns null, zero or (0, 0) when any step is absent. Every method calls ParseAtoms,
 * so the first query triggers the single full parse and later ones reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bradano.Meps.XPlat.Media.Parser
{
    public static class AtomReaderEx
    {
        public static string GetTitle(this AtomReader reader)
        {
            // Title path: moov, udta, meta, ilst, ©nam, data, taking the first match at each
            // level.
            var moov = reader.ParseAtoms().FirstOrDefault(q => q.Name == "moov");
            var udta = moov?.Children.FirstOrDefault(q => q.Name == "udta");
            var meta = udta?.Children.FirstOrDefault(q => q.Name == "meta");
            var ilst = meta?.Children.FirstOrDefault(q => q.Name == "ilst");
            var nam = ilst?.Children.FirstOrDefault(q => q.Name == "©nam");
            var titleData = nam?.Children.FirstOrDefault(q => q.Name == "data");

            return titleData?.GetMetadataString();
        }

        public static TimeSpan GetDuration(this AtomReader reader)
        {
            var moov = reader.ParseAtoms().FirstOrDefault(q => q.Name == "moov");
            var mvhd = moov?.Children.FirstOrDefault(q => q.Name == "mvhd");
            return mvhd?.GetDuration() ?? TimeSpan.Zero;
        }

        public static (double, double) GetTrackResolution(this AtomReader reader, int trackIndex)
        {
            var moov = reader.ParseAtoms().FirstOrDefault(q => q.Name == "moov");
            // trackIndex counts tkhd atoms across all trak children in file order, so index 1 is
            // the second track header found.
            var trakTkhd = moov?.Children
                .Where(q => q.Name == "trak")
                .SelectMany(q => q.Children)
                .Where(q => q.Name == "tkhd")
                .Skip(trackIndex)
                .FirstOrDefault();
            return trakTkhd?.GetTrackResolution() ?? (0.0, 0.0);
        }

        public static IReadOnlyList<TrackType> GetTrackTypes(this AtomReader reader)
        {
            var moov = reader.ParseAtoms().FirstOrDefault(q => q.Name == "moov");
            // Null when there is no moov; otherwise one entry per minf, in file order.
            // DetectTrackType throws when a minf has no stsd.
            return moov?.Children
                .Where(q => q.Name == "trak")
                .SelectMany(q => q.Children)
                .Where(q => q.Name == "mdia")
                .SelectMany(q => q.Children)
                .Where(q => q.Name == "minf")
                .Select(q => q.DetectTrackType())
                .ToList();
        }
    }
}
