/*
 * Produces title, duration and resolution for a video source by opening it as a local file or an
 * HTTP stream and running the atom reader over it. The stream is disposed after FromStream
 * returns; this works because the first query loads the whole parse into memory.
 */
using System;
using System.IO;
using DynamicData;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Parser
{
    public class MediaProperties
    {
        internal MediaProperties(string title, TimeSpan duration, double width, double height)
        {
            Title = title;
            Duration = duration;
            Width = width;
            Height = height;
        }

        public string Title { get; }
        public TimeSpan Duration { get; }
        public double Width { get; }
        public double Height { get; }

        public static MediaProperties FromMediaSource(VideoSource source)
        {
            using Stream stream = !source.IsRemote
                ? File.OpenRead(source.Path)
                : new SeekableHttpStream(source.Path);

            return FromStream(stream);
        }
        
        internal static MediaProperties FromStream(Stream stream)
        {
            var reader = new AtomReader(stream);
            var (width, height) = GetResolution(reader);
            return new MediaProperties(reader.GetTitle(), reader.GetDuration(), width, height);
        }

        private static (double, double) GetResolution(AtomReader reader)
        {
            var trackTypes = reader.GetTrackTypes();
            // Resolution comes from the first Video track. Its position in the type list is reused
            // as the tkhd index, which lines up when each trak has one minf and one tkhd. When
            // there is no video track, the result is (0, 0).
            var index = trackTypes?.IndexOf(TrackType.Video) ?? -1;
            return index > -1 ? reader.GetTrackResolution(index) : (0.0, 0.0);
        }
    }
}
