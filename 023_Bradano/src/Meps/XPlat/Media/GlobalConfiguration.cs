using System;

namespace Bradano.Meps.XPlat.Media
{
    /// <summary>
    /// Provides global configuration of some library features.
    /// </summary>
    public static class GlobalConfiguration
    {
        /// <summary>
        /// Left null unless set; nothing here assigns a default.
        /// </summary>
        public static string UserAgent { get; set; }

        /// <summary>
        /// On Android some weird coding decisions in the native library make it impossible to skip forward/backward
        /// while compltetely paused.  This lets you nudge it a bit forward/backward when you pause with the intent
        /// of navigating a video frame-by-frame.
        /// </summary>
        public static TimeSpan FrameSeekAdjustment { get; set; }

        /// <summary>
        /// A single shared instance; change labels by setting its properties rather than replacing
        /// it.
        /// </summary>
        public static UIStrings Strings { get; } = new UIStrings();

        public sealed class UIStrings
        {
            public string SourceButtonLabel { get; set; } = "Source";
            public string PlaybackRateButtonLabel { get; set; } = "Playback Rate";
        }
    }
}
