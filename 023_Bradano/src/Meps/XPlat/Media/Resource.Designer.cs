namespace Bradano.Meps.XPlat.Media
{
    /// <summary>
    /// Ids of the media controls' layouts (Resources/layout), the views in them, their drawables
    /// (Resources/drawable) and the Trimmer's styled attributes, as aapt numbers them.
    /// </summary>
    public partial class Resource
    {
        public static class Layout
        {
            public const int player_layout = 0x7f0b0030;
            public const int player_image_controls_layout = 0x7f0b0031;
            public const int player_video_controls_layout = 0x7f0b0032;
            public const int settings_layout = 0x7f0b0033;
            public const int settings_source_layout = 0x7f0b0034;
            public const int settings_playback_rate_layout = 0x7f0b0035;
            public const int settings_source_cell = 0x7f0b0036;
            public const int trimmer_layout = 0x7f0b0037;
            public const int viewer_layout = 0x7f0b0038;
        }

        public static class Id
        {
            public const int playerSurface = 0x7f080230;
            public const int imageView = 0x7f080231;
            public const int imageControls = 0x7f080232;
            public const int videoControls = 0x7f080233;
            public const int loadingIndicator = 0x7f080234;
            public const int previousButton = 0x7f080235;
            public const int playPauseButton = 0x7f080236;
            public const int nextButton = 0x7f080237;
            public const int elapsedTime = 0x7f080238;
            public const int seekBar = 0x7f080239;
            public const int remainingTime = 0x7f08023a;
            public const int settingsButton = 0x7f08023b;
            public const int settingsButtonLabel = 0x7f08023c;
            public const int skipBackButton = 0x7f08023d;
            public const int skipForwardButton = 0x7f08023e;
            public const int sourceButtonView = 0x7f08023f;
            public const int sourceButtonKeyLabel = 0x7f080240;
            public const int sourceButtonValueLabel = 0x7f080241;
            public const int playbackRateButtonView = 0x7f080242;
            public const int playbackRateButtonKeyLabel = 0x7f080243;
            public const int playbackRateButtonValueLabel = 0x7f080244;
            public const int sourceRecyclerView = 0x7f080245;
            public const int playbackRateLabel = 0x7f080246;
            public const int playbackRateSeekBar = 0x7f080247;
            public const int sourceCellLabel = 0x7f080248;
            public const int timelineView = 0x7f080249;
            public const int rangeSeekBarView = 0x7f08024a;
            public const int captionLabel = 0x7f08024b;
        }

        public static class Drawable
        {
            public const int player_play = 0x7f070030;
            public const int player_pause = 0x7f070031;
            public const int vector_drawable_trim_left_handle = 0x7f070032;
            public const int vector_drawable_trim_right_handle = 0x7f070033;
            public const int vector_drawable_trim_position_bar = 0x7f070034;
        }

        public static class Styleable
        {
            public static readonly int[] Trimmer = { 0x7f040030, 0x7f040031, 0x7f040032, 0x7f040033, 0x7f040034, 0x7f040035, 0x7f040036, 0x7f040037, 0x7f040038, 0x7f040039, 0x7f04003a, 0x7f04003b, 0x7f04003c, 0x7f04003d, 0x7f04003e };
            public const int Trimmer_borderRadius = 0;
            public const int Trimmer_enableSplitter = 1;
            public const int Trimmer_leftHandleDrawable = 2;
            public const int Trimmer_rightHandleDrawable = 3;
            public const int Trimmer_selectedBorderColor = 4;
            public const int Trimmer_selectedBorderWidth = 5;
            public const int Trimmer_shadowAlpha = 6;
            public const int Trimmer_shadowColor = 7;
            public const int Trimmer_splitterAlpha = 8;
            public const int Trimmer_splitterColor = 9;
            public const int Trimmer_splitterWidth = 10;
            public const int Trimmer_timelineMarginLeft = 11;
            public const int Trimmer_timelineMarginRight = 12;
            public const int Trimmer_timelinePaddingLeft = 13;
            public const int Trimmer_timelinePaddingRight = 14;
        }
    }
}
