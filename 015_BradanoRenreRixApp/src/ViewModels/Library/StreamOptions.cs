/*
 * Holds the chosen video source for streaming, the alternative sources keyed by resolution and the
 * media duration. It also carries the setting key and default value for the preferred streaming
 * resolution.
 */
using System;
using System.Collections.Generic;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class StreamOptions
    {
        public const string PreferredStreamingResolutionSettingKey = "preferred_streaming_resolution";

        public const int DefaultResolution = 360;

        public StreamOptions(
            VideoSource source,
            IReadOnlyDictionary<int, VideoSource> sourceResolutions,
            TimeSpan duration)
        {
            Source = source;
            SourceResolutions = sourceResolutions;
            Duration = duration;
        }

        public VideoSource Source { get; }
        /// <summary>
        /// Keys are resolutions; the values are stored as passed and are not checked against
        /// Source.
        /// </summary>
        public IReadOnlyDictionary<int, VideoSource> SourceResolutions { get; }

        public TimeSpan Duration { get; }
    }
}
