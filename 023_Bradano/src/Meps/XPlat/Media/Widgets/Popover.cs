using System;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace Bradano.Meps.XPlat.Media.Widgets
{
    /// <summary>
    /// A popup of a given size showing a view above its anchor; it tells when it is shown and when
    /// it is dismissed.
    /// </summary>
    public class Popover
    {
        private readonly PopupWindow _popup;
        private readonly Action _onShown;

        public Popover(Context context, View contentView, int width, int height, Action onShown, Action onDismissed)
        {
            _popup = new PopupWindow(contentView, width, height, true);
            _popup.DismissEvent += (sender, e) => onDismissed?.Invoke();
            _onShown = onShown;
        }

        public void Show(View anchor, int xoff, int yoff)
        {
            var bounds = new Rect();
            anchor.GetGlobalVisibleRect(bounds);
            _popup.ShowAtLocation(anchor, GravityFlags.NoGravity, bounds.Left + xoff, bounds.Top - _popup.Height + yoff);
            _onShown?.Invoke();
        }

        public void Dismiss() => _popup.Dismiss();
    }
}
