// Stand-in for Android.Widget (Mono.Android): the widgets the app's layouts hold, kept in memory and
// drawn by their window; popups shown in a window of their own.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    /// <summary>Places its children as a FrameLayout does (the app's layouts give no relative rules it needs).</summary>
    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public RelativeLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        public Color TextColor { get; private set; }

        public void SetTextColor(Color color) => TextColor = color;
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public virtual int Progress { get; set; }

        public int Max { get; set; } = 100;

        public bool Indeterminate { get; set; }

        public Drawable ProgressDrawable { get; set; } = new Drawable();

        public Drawable IndeterminateDrawable { get; set; } = new Drawable();
    }

    /// <summary>Progress between 0 and Max; a change, by code or by a touch along the bar, is reported.</summary>
    public class SeekBar : ProgressBar
    {
        private int _progress;

        public SeekBar(Context context) : base(context)
        {
        }

        public Drawable Thumb { get; set; } = new Drawable();

        public override int Progress
        {
            get => _progress;
            set => SetProgress(value, false);
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public override bool OnTouchEvent(MotionEvent e)
        {
            // Unlike Android's SeekBar, which measures a touch against the width inside its
            // padding, this stub maps x over the whole Width and treats every action alike: x 150
            // on a 300-wide bar with Max 100 gives 50.
            SetProgress(Width == 0 ? 0 : (int)(e.GetX() * Max / Width), true);
            return true;
        }

        private void SetProgress(int value, bool fromUser)
        {
            value = Math.Clamp(value, 0, Math.Max(0, Max));
            if (value == _progress)
            {
                return;
            }

            _progress = value;
            Invalidate();
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, value, fromUser));
        }

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser)
            {
                SeekBar = seekBar;
                Progress = progress;
                FromUser = fromUser;
            }

            public SeekBar SeekBar { get; }

            public int Progress { get; }

            public bool FromUser { get; }
        }
    }

    /// <summary>Shows its drawable fitted into the view.</summary>
    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public enum ScaleType
        {
            FitCenter,
            Matrix
        }

        public Drawable Drawable { get; private set; }

        public ScaleType ImageScaleType { get; private set; } = ScaleType.FitCenter;

        public void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
            Invalidate();
        }

        public virtual void SetScaleType(ScaleType scaleType) => ImageScaleType = scaleType;

        /// <summary>
        /// The drawable is always fitted and centred, even when the scale type is Matrix, which
        /// Android draws by the image matrix instead.
        /// </summary>
        protected override void OnDraw(Canvas canvas)
        {
            if (Drawable == null || Drawable.IntrinsicWidth <= 0 || Drawable.IntrinsicHeight <= 0 || Width == 0 || Height == 0)
            {
                return;
            }

            var scale = Math.Min((float)Width / Drawable.IntrinsicWidth, (float)Height / Drawable.IntrinsicHeight);
            var (w, h) = ((int)(Drawable.IntrinsicWidth * scale), (int)(Drawable.IntrinsicHeight * scale));
            Drawable.SetBounds((Width - w) / 2, (Height - h) / 2, (Width + w) / 2, (Height + h) / 2);
            Drawable.Draw(canvas);
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public ImageButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // Any Up action clicks here, even one outside the view, whereas Android clicks only
            // when the press stays inside its bounds.
            if (e.ActionMasked == MotionEventActions.Up)
            {
                PerformClick();
            }

            return true;
        }
    }

    /// <summary>A popup: its content in a window of its own, of the popup's size, until dismissed.</summary>
    public class PopupWindow : Java.Lang.Object
    {
        private readonly Window _window;

        public PopupWindow(View contentView, int width, int height, bool focusable = false)
        {
            ContentView = contentView;
            Width = width;
            Height = height;
            Focusable = focusable;
            _window = new Window(contentView.Context);
        }

        /// <summary>A focusable popup takes the back key, which dismisses it.</summary>
        public bool Focusable { get; }

        public View ContentView { get; }

        public int Width { get; }

        public int Height { get; }

        public bool IsShowing => _window.ContentView != null;

        /// <summary>Where the popup shows, in window coordinates.</summary>
        public (int X, int Y) Location { get; private set; }

        public event EventHandler DismissEvent;

        public void ShowAsDropDown(View anchor, int xoff, int yoff)
        {
            var bounds = new Rect();
            anchor.GetGlobalVisibleRect(bounds);
            Show(bounds.Left + xoff, bounds.Bottom + yoff);
        }

        /// <summary>
        /// This stub ignores parent and gravity and uses x and y as given, whereas Android takes
        /// them as offsets from the gravity's position in the parent's window.
        /// </summary>
        public void ShowAtLocation(View parent, GravityFlags gravity, int x, int y) => Show(x, y);

        public void Dismiss()
        {
            if (!IsShowing)
            {
                return;
            }

            (ContentView.Parent as ViewGroup)?.RemoveView(ContentView);
            _window.SetContentView(null);
            Android.App.AndroidDevice.Popups.Remove(this);
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        private void Show(int x, int y)
        {
            Location = (x, y);
            _window.Size = (Math.Max(1, Width), Math.Max(1, Height));
            _window.SetContentView(ContentView);
            Android.App.AndroidDevice.Popups.Add(this);
        }
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        Top = 0x30,
        Left = 0x03
    }
}
