/*
 * Shows a one-line label in an Android PopupWindow placed around a screen point, sized from the
 * length of its text, with optional alpha fades. SetText and SetPosition set the shared label and
 * placement, and ShowFor reads them later. Each ShowFor closes any earlier popup and builds a new
 * one. Dismiss closes the current popup, either at once or after the label fades out.
 */
using Android.App;
using Android.Widget;
using Bradano.Meps.XPlat.Media.Extensions;

namespace Bradano.Meps.XPlat.Media.Widgets
{
    /// <summary>
    /// A short text in a popup over the activity, centred on a point and fading in and out when
    /// asked to.
    /// </summary>
    public class Tooltip
    {
        /// <summary>
        /// Milliseconds, used for both the fade in and the fade out.
        /// </summary>
        private const int FadeDuration = 150;
        private readonly Activity _activity;
        private readonly TextView _label;
        private TooltipPosition _position = TooltipPosition.Above;
        private PopupWindow _popup;

        public Tooltip(Activity activity)
        {
            _activity = activity;
            _label = new TextView(activity);
        }

        public bool IsShowing => _popup?.IsShowing == true;

        public Tooltip SetText(string text)
        {
            _label.Text = text;
            return this;
        }

        public Tooltip SetPosition(TooltipPosition position)
        {
            _position = position;
            return this;
        }

        public void ShowFor(int x, int y, bool animate)
        {
            // Only one popup is on screen at a time, so the earlier one is closed before its field
            // is replaced.
            _popup?.Dismiss();

            // Allows about 8 dp per character plus 16 dp of padding: a five-letter text gives 16 +
            // 40 = 56 dp, and null text gives 16 dp.
            var width = (int)_activity.ToDpPixels(16 + 8 * (_label.Text?.Length ?? 0));
            var height = (int)_activity.ToDpPixels(28);
            _popup = new PopupWindow(_label, width, height);
            // Subtracting half the width centres the popup on x. Above puts its bottom edge at y;
            // any other position puts its top edge at y.
            _popup.ShowAtLocation(_activity.Window.ContentView, GravityFlags.NoGravity, x - width / 2, _position == TooltipPosition.Above ? y - height : y);

            if (animate)
            {
                // Starts from fully transparent so the fade runs from 0 to 1.
                _label.Alpha = 0;
                _label.Animate().Alpha(1).SetDuration(FadeDuration);
            }
        }

        public void Dismiss(bool animate)
        {
            var popup = _popup;
            if (popup == null)
            {
                return;
            }

            if (animate)
            {
                // The popup closes only when the fade ends, so it stays on screen for the whole
                // 150 ms.
                _label.Animate().Alpha(0).SetDuration(FadeDuration).WithEndAction(new Java.Lang.Runnable(popup.Dismiss));
            }
            else
            {
                popup.Dismiss();
            }
        }
    }
}
