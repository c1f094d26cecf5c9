/*
 * Immutable holder for a chosen video source, all available sources keyed by an integer
 * resolution, and the media duration. It also defines the settings key and the default value used
 * for the preferred streaming resolution.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.Meps.XPlat.Media.Models;
using static Bradano.Meps.XPlat.Plugins.Unit;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public sealed class StreamOptions
    {
        public const string PreferredStreamingResolutionSettingKey = "preferred_streaming_resolution";

        public const int DefaultResolution = 360;

        /// <summary>
        /// The arguments are stored as given, with no validation. The dictionary reference is
        /// shared with the caller rather than copied.
        /// </summary>
        public StreamOptions(VideoSource source, IReadOnlyDictionary<int, VideoSource> sourceResolutions, TimeSpan duration)
        {
            Source = source;
            SourceResolutions = sourceResolutions;
            Duration = duration;
        }

        public VideoSource Source { get; }
        public IReadOnlyDictionary<int, VideoSource> SourceResolutions { get; }
        public TimeSpan Duration { get; }
    }
}
