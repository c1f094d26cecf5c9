using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Bradano.Meps.XPlat.Media.Controls
{
    /// <summary>
    /// An image view drawn at a zoom between MinScale and MaxScale about a focus point, reporting
    /// single taps.
    /// </summary>
    public class ZoomImageView : ImageView
    {
        private readonly Subject<Unit> _tapped = new Subject<Unit>();
        private GestureDetector _gestureDetector;
        private float _focusX;
        private float _focusY;

        public ZoomImageView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) => Init();

        public ZoomImageView(Context context) : this(context, null)
        {
        }

        public ZoomImageView(Context context, IAttributeSet attrs) : base(context, attrs) => Init();

        public float MinScale { get; set; } = 1f;

        public float MaxScale { get; set; } = 3f;

        public float CurrentZoom { get; private set; } = 1f;

        public IObservable<Unit> Tapped => _tapped.AsObservable();

        public void Zoom(float scale, float focusX, float focusY)
        {
            CurrentZoom = Math.Clamp(scale, MinScale, MaxScale);
            (_focusX, _focusY) = (focusX, focusY);
            Invalidate();
        }

        public override bool OnTouchEvent(MotionEvent e) => _gestureDetector.OnTouchEvent(e) || true;

        /// <summary>
        /// The fitted picture, scaled by the zoom about the focus point.
        /// </summary>
        protected override void OnDraw(Canvas canvas)
        {
            if (Drawable == null || Drawable.IntrinsicWidth <= 0 || Drawable.IntrinsicHeight <= 0 || Width == 0 || Height == 0)
            {
                return;
            }

            var scale = Math.Min((float)Width / Drawable.IntrinsicWidth, (float)Height / Drawable.IntrinsicHeight) * CurrentZoom;
            var (width, height) = (Drawable.IntrinsicWidth * scale, Drawable.IntrinsicHeight * scale);
            var left = _focusX - (_focusX - (Width - width / CurrentZoom) / 2) * CurrentZoom;
            var top = _focusY - (_focusY - (Height - height / CurrentZoom) / 2) * CurrentZoom;
            Drawable.SetBounds((int)left, (int)top, (int)(left + width), (int)(top + height));
            Drawable.Draw(canvas);
        }

        private void Init() => _gestureDetector = new GestureDetector(Context, new TapListener(_tapped));

        private class TapListener : GestureDetector.SimpleOnGestureListener
        {
            private readonly IObserver<Unit> _tapped;

            public TapListener(IObserver<Unit> tapped)
            {
                _tapped = tapped;
            }

            public override bool OnSingleTapUp(MotionEvent e)
            {
                _tapped.OnNext(Unit.Default);
                return true;
            }
        }
    }
}
