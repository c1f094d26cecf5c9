namespace Bradano.Meps.XPlat.Media.Models
{
    using System;

    /// <summary>
    /// Provides platform-specific settings for player controls when implementing <see cref="IPlayer"/>.
    /// </summary>
    public class PlayerConfiguration
    {
        /// <summary>
        /// Used whenever SetControlsHeight has not been called; the constructor applies it so a
        /// fresh configuration never reports a height of zero.
        /// </summary>
        private const int DefaultControlsHeight = 110;
        private const bool DefaultResetProjectionWhenDestroyed = true;

        /// <summary>
        /// Internal so callers outside this assembly must go through Create, which keeps the
        /// defaults applied in one place.
        /// </summary>
        internal PlayerConfiguration()
        {
            ControlsHeight = DefaultControlsHeight;
            // ControlsOffset, UseSafeAreaInsets and both inset overrides are left at zero, false
            // and null, which callers read as not configured.
            ResetProjectionWhenDestroyed = DefaultResetProjectionWhenDestroyed;
        }

        /// <summary>
        /// Target controls height for applicable platforms; defaults to <code>110</code>.
        /// </summary>
        public int ControlsHeight { get; private set; }

        /// <summary>
        /// Overriding controls offset; defaults to <code>0</code>.
        /// </summary>
        public int ControlsOffset { get; private set; }

        /// <summary>
        /// Determines which safe area insets to use (iPhone X); defaults to none.
        /// <para/>Individual insets may be customized in <see cref="SetSafeAreaInsets(int?, int?)"/> method.
        /// <para/>If custom insets are ommitted, default insets are used.
        /// </summary>
        public bool UseSafeAreaInsets { get; private set; }

        /// <summary>
        /// Inset override, value is used if provided and no overriding controls offset (via <see cref="ControlsOffset"/>) has been given.
        /// <para/>Only applies to portrait orientation.
        /// </summary>
        public int? SafeAreaBottomInsetPortrait { get; private set; }

        /// <summary>
        /// Inset override, value is used if provided and no overriding controls offset (via <see cref="ControlsOffset"/>) has been given.
        /// <para/>Only applies to landscape orientation.
        /// </summary>
        public int? SafeAreaBottomInsetLandscape { get; private set; }

        /// <summary>
        /// Determines whether display projection is reset when player object is destroyed.
        /// </summary>
        public bool ResetProjectionWhenDestroyed { get; private set; }

        /// <summary>
        /// Creates a new instance of <see cref="PlayerConfiguration"/>.
        /// </summary>
        public static PlayerConfiguration Create() => new PlayerConfiguration();

        /// <summary>
        /// Configures controls height.
        /// <para/>The controls height can be set during video playback.
        /// <para/>The controls height does not apply to all platforms.
        /// </summary>
        /// <param name="height">Controls height.</param>
        public PlayerConfiguration SetControlsHeight(int height)
        {
            // Zero or a negative height is rejected, so ControlsHeight stays positive once the
            // constructor has run.
            if (height <= 0)
            {
                throw new ArgumentException("Controls height must be greater than zero.", nameof(height));
            }

            // Each setter returns this so calls chain, e.g.
            // Create().SetControlsHeight(90).SetSafeAreaInsets(34).
            ControlsHeight = height;
            return this;
        }

        /// <summary>
        /// Configures a specific controls offset.
        /// <para/>The controls offset is only necessary when overlay controls need to be positioned
        /// at a specific offset from the bottom.
        /// <para/>The controls offset can be set during video playback.
        /// </summary>
        /// <param name="offset">The bottom inset of the controls if positioned at the bottom, or safe area inset.</param>
        public PlayerConfiguration SetControlsOffset(int offset)
        {
            // Zero is rejected even though it is the default, so an offset cannot be set back to
            // zero once given.
            if (offset <= 0)
            {
                throw new ArgumentException("Controls offset must be greater than zero.", nameof(offset));
            }

            ControlsOffset = offset;
            return this;
        }

        /// <summary>
        /// Enables or disables safe area insets (only applicable to iOS/iPhone X).
        /// <para/>The safe area insets are automatically applied when the player page is pushed to the navigation stack.
        /// <para/>The safe area insets are no longer applied when the player page is popped from the navigation stack.
        /// <para/>You may override the safe area insets for presented or pushed player pages individually
        /// (i.e. aside from following <see cref="SafeAreaBottomInsetPortrait"/> and <see cref="SafeAreaBottomInsetLandscape"/> configuration)
        /// by passing specific values in the <paramref name="bottomInsetPortrait"/> and <paramref name="bottomInsetLandscape"/> parameters.
        /// <para/>The safe area insets can be set during video playback.
        /// </summary>
        /// <param name="bottomInsetPortrait">Bottom inset override for portrait orientation. If null, uses the default.</param>
        /// <param name="bottomInsetLandscape">Bottom inset override for landscape orientation. If null, uses the default.</param>
        public PlayerConfiguration SetSafeAreaInsets(int? bottomInsetPortrait = default(int?), int? bottomInsetLandscape = default(int?))
        {
            // Always turns insets on; no method here sets UseSafeAreaInsets back to false.
            UseSafeAreaInsets = true;
            // Both overrides are overwritten on every call, so passing only the portrait value
            // clears an earlier landscape value to null.
            SafeAreaBottomInsetPortrait = bottomInsetPortrait;
            SafeAreaBottomInsetLandscape = bottomInsetLandscape;
            return this;
        }

        /// <summary>
        /// Configures whether or not display projection should be reset to its normal value when the player object is destroyed.
        /// </summary>
        /// <param name="reset">Indicates whether or not display projection id reset when the player object is destroyed.</param>
        public PlayerConfiguration SetResetProjectionWhenDestroyed(bool reset)
        {
            ResetProjectionWhenDestroyed = reset;
            return this;
        }
    }
}
