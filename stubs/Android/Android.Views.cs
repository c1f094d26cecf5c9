// Stand-in for Android.Views (Mono.Android): views held in memory, measured, laid out and drawn by
// the window they are attached to (on the app's main thread, as Android does on a layout request or
// an invalidation), touch events dispatched to the view under the finger, a gesture detector, the
// texture view whose surface comes with the window, and a layout inflater that reads the app's
// layout files (embedded as layout/NAME.xml next to the app's Resource class).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public enum MeasureSpecMode
    {
        Unspecified = 0,
        Exactly = 0x40000000,
        AtMost = unchecked((int)0x80000000)
    }

    public class View : Java.Lang.Object
    {
        private const int MeasuredSizeMask = 0x00FFFFFF;
        private readonly List<Action> _callbacks = new List<Action>();
        private IOnTouchListener _touchListener;
        private int _measuredWidth;
        private int _measuredHeight;
        private (int, int)? _lastMeasureSpecs;
        private bool _layoutRequested = true;

        public View(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// The attribute set is ignored here, so no XML attribute reaches the view; Android's
        /// constructor reads the id, padding, visibility, background and the like from it.
        /// </summary>
        public View(Context context, IAttributeSet attrs) : this(context)
        {
        }

        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context)
        {
        }

        public View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            Context = AndroidDevice.Application;
        }

        public Context Context { get; }

        /// <summary>
        /// A view without an id has 0 here, so FindViewById(0) finds it; Android's default is NO_ID
        /// (-1), and its FindViewById gives null for that id.
        /// </summary>
        public int Id { get; set; }

        public ViewStates Visibility { get; set; }

        public float Alpha { get; set; } = 1f;

        public ViewGroup Parent { get; internal set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public Drawable Background { get; set; }

        public int LabelFor { get; set; }

        public bool Focusable { get; set; }

        public bool FocusableInTouchMode { get; set; }

        public bool WillNotDraw { get; private set; }

        public Rect ClipBounds { get; set; }

        public int PaddingLeft { get; private set; }

        public int PaddingTop { get; private set; }

        public int PaddingRight { get; private set; }

        public int PaddingBottom { get; private set; }

        public int Left { get; private set; }

        public int Top { get; private set; }

        public int Right { get; private set; }

        public int Bottom { get; private set; }

        public int Width => Right - Left;

        public int Height => Bottom - Top;

        public int MeasuredWidth => _measuredWidth & MeasuredSizeMask;

        public int MeasuredHeight => _measuredHeight & MeasuredSizeMask;

        public bool IsAttachedToWindow => AttachedWindow != null;

        /// <summary>The insets of the window the view is attached to; null while detached.</summary>
        public WindowInsets RootWindowInsets => IsAttachedToWindow ? new WindowInsets() : null;

        internal Window AttachedWindow { get; private set; }

        protected int SuggestedMinimumWidth => Math.Max(0, Background?.IntrinsicWidth ?? 0);

        protected int SuggestedMinimumHeight => Math.Max(0, Background?.IntrinsicHeight ?? 0);

        public event EventHandler Click;

        public event EventHandler<ViewAttachedToWindowEventArgs> ViewAttachedToWindow;

        public event EventHandler<ViewDetachedFromWindowEventArgs> ViewDetachedFromWindow;

        public static View Inflate(Context context, int resource, ViewGroup root) =>
            LayoutInflater.From(context).Inflate(resource, root, root != null);

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public virtual View FindViewById(int id) => Id == id ? this : null;

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            (PaddingLeft, PaddingTop, PaddingRight, PaddingBottom) = (left, top, right, bottom);
            RequestLayout();
        }

        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);

        public void SetWillNotDraw(bool willNotDraw) => WillNotDraw = willNotDraw;

        public void SetOnTouchListener(IOnTouchListener listener) => _touchListener = listener;

        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

        /// <summary>Runs the action on the main thread after the delay, unless it is removed first.</summary>
        public bool PostDelayed(Action action, long delayMillis)
        {
            lock (_callbacks)
            {
                _callbacks.Add(action);
            }

            Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => AndroidDevice.Post(() =>
            {
                bool pending;
                lock (_callbacks)
                {
                    pending = _callbacks.Remove(action);
                }

                if (pending)
                {
                    action();
                }
            }));
            return true;
        }

        public bool RemoveCallbacks(Action action)
        {
            lock (_callbacks)
            {
                // Removes one pending instance and reports whether one was pending; Android's
                // removes every pending instance of the action and always returns true.
                return _callbacks.Remove(action);
            }
        }

        /// <summary>Asks for a new measure and layout pass of the window, on the main thread.</summary>
        public void RequestLayout()
        {
            for (var view = this; view != null; view = view.Parent)
            {
                view._layoutRequested = true;
            }

            AttachedWindow?.ScheduleTraversal();
        }

        /// <summary>Asks for the window to be drawn again, on the main thread.</summary>
        public void Invalidate() => AttachedWindow?.ScheduleTraversal();

        public void PostInvalidate() => Invalidate();

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            if (!_layoutRequested && _lastMeasureSpecs == (widthMeasureSpec, heightMeasureSpec))
            {
                return;
            }

            // Android throws IllegalStateException when OnMeasure returns without calling
            // SetMeasuredDimension; here the previous measured size simply stays.
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
            _lastMeasureSpecs = (widthMeasureSpec, heightMeasureSpec);
        }

        public void Layout(int l, int t, int r, int b)
        {
            var (oldWidth, oldHeight) = (Width, Height);
            var changed = (Left, Top, Right, Bottom) != (l, t, r, b);
            (Left, Top, Right, Bottom) = (l, t, r, b);
            if (Width != oldWidth || Height != oldHeight)
            {
                OnSizeChanged(Width, Height, oldWidth, oldHeight);
            }

            OnLayout(changed, l, t, r, b);
            _layoutRequested = false;
        }

        public virtual void Draw(Canvas canvas)
        {
            if (Visibility != ViewStates.Visible)
            {
                return;
            }

            // Alpha and ClipBounds are not applied, so the view draws fully opaque and unclipped;
            // Android fades and clips the drawing by them.
            if (Background != null)
            {
                Background.SetBounds(0, 0, Width, Height);
                Background.Draw(canvas);
            }

            OnDraw(canvas);
        }

        /// <summary>The listener first, then the view's own OnTouchEvent.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e) => DispatchOwnTouchEvent(e);

        /// <summary>As Android's: a view with a click listener takes the touch, and clicks when the finger is lifted.</summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (Click != null && e.ActionMasked == MotionEventActions.Up)
            {
                PerformClick();
            }

            return Click != null;
        }

        /// <summary>The view's own handling of a touch, without its children's.</summary>
        internal bool DispatchOwnTouchEvent(MotionEvent e) =>
            _touchListener?.OnTouch(this, e) == true || OnTouchEvent(e);

        /// <summary>The part of the view on screen, in window coordinates; false when none of it shows.</summary>
        public bool GetGlobalVisibleRect(Rect r)
        {
            var (x, y) = (0, 0);
            for (var view = this; view != null; view = view.Parent)
            {
                if (view.Visibility != ViewStates.Visible)
                {
                    return false;
                }

                x += view.Left;
                y += view.Top;
            }

            // The rectangle is not clipped by the parents' bounds, so a view partly outside its
            // parent reports its whole size; Android intersects it with each parent.
            r.Set(x, y, x + Width, y + Height);
            return IsAttachedToWindow && Width > 0 && Height > 0;
        }

        public static int GetDefaultSize(int size, int measureSpec) =>
            MeasureSpec.GetMode(measureSpec) == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize(measureSpec);

        public static int ResolveSizeAndState(int size, int measureSpec, int childMeasuredState)
        {
            // childMeasuredState is ignored; Android ORs its state bits into the result.
            var specSize = MeasureSpec.GetSize(measureSpec);
            return MeasureSpec.GetMode(measureSpec) switch
            {
                MeasureSpecMode.Exactly => specSize,
                MeasureSpecMode.AtMost => size > specSize ? specSize | 0x01000000 : size,
                _ => size
            };
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
            SetMeasuredDimension(GetDefaultSize(SuggestedMinimumWidth, widthMeasureSpec), GetDefaultSize(SuggestedMinimumHeight, heightMeasureSpec));

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            _measuredWidth = measuredWidth;
            _measuredHeight = measuredHeight;
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        protected virtual void OnAttachedToWindow()
        {
        }

        protected virtual void OnDetachedFromWindow()
        {
        }

        internal virtual void DispatchAttachedToWindow(Window window)
        {
            AttachedWindow = window;
            _layoutRequested = true;
            OnAttachedToWindow();
            ViewAttachedToWindow?.Invoke(this, new ViewAttachedToWindowEventArgs(this));
        }

        internal virtual void DispatchDetachedFromWindow()
        {
            OnDetachedFromWindow();
            AttachedWindow = null;
            ViewDetachedFromWindow?.Invoke(this, new ViewDetachedFromWindowEventArgs(this));
        }

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public class ViewAttachedToWindowEventArgs : EventArgs
        {
            public ViewAttachedToWindowEventArgs(View attachedView)
            {
                AttachedView = attachedView;
            }

            public View AttachedView { get; }
        }

        public class ViewDetachedFromWindowEventArgs : EventArgs
        {
            public ViewDetachedFromWindowEventArgs(View detachedView)
            {
                DetachedView = detachedView;
            }

            public View DetachedView { get; }
        }

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~unchecked((int)0xC0000000)) | (int)mode;

            public static int GetSize(int measureSpec) => measureSpec & ~unchecked((int)0xC0000000);

            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
        }
    }

    /// <summary>
    /// Children are placed as a FrameLayout places them: each at its margins, measured against the
    /// group's size by its layout width and height.
    /// </summary>
    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();
        private View _touchTarget;

        public ViewGroup(Context context) : base(context)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int ChildCount => _children.Count;

        public View GetChildAt(int index) => _children[index];

        public void AddView(View child) => AddView(child, child.LayoutParameters ?? new MarginLayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));

        public void AddView(View child, LayoutParams layoutParams)
        {
            // A child that already has a parent is taken as it is; Android throws
            // IllegalStateException for it.
            child.LayoutParameters = layoutParams;
            child.Parent = this;
            _children.Add(child);
            if (AttachedWindow != null)
            {
                child.DispatchAttachedToWindow(AttachedWindow);
            }

            RequestLayout();
        }

        public void RemoveView(View child)
        {
            if (_children.Remove(child))
            {
                if (child.IsAttachedToWindow)
                {
                    child.DispatchDetachedFromWindow();
                }

                child.Parent = null;
                RequestLayout();
            }
        }

        public void RemoveAllViews()
        {
            foreach (var child in _children.ToList())
            {
                RemoveView(child);
            }
        }

        public override View FindViewById(int id) => base.FindViewById(id) ?? _children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            if (Visibility != ViewStates.Visible)
            {
                return;
            }

            foreach (var child in _children.ToList())
            {
                canvas.Save();
                // Children are not clipped to their bounds; Android's groups clip them by default
                // (clipChildren).
                canvas.Translate(child.Left, child.Top);
                child.Draw(canvas);
                canvas.Restore();
            }
        }

        /// <summary>
        /// A touch goes to the topmost visible child under it; the child that takes the Down gets the
        /// rest of the gesture. Untaken touches go to the group itself.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            // No group intercepts here: Android first offers each event to OnInterceptTouchEvent,
            // which may take the gesture from the child.
            if (e.ActionMasked == MotionEventActions.Down)
            {
                _touchTarget = null;
                foreach (var child in Enumerable.Reverse(_children).Where(c => c.Visibility == ViewStates.Visible))
                {
                    if (e.GetX() >= child.Left && e.GetX() < child.Right && e.GetY() >= child.Top && e.GetY() < child.Bottom
                        && child.DispatchTouchEvent(e.Offset(-child.Left, -child.Top)))
                    {
                        _touchTarget = child;
                        return true;
                    }
                }
            }
            else if (_touchTarget != null)
            {
                var target = _touchTarget;
                if (e.ActionMasked == MotionEventActions.Up || e.ActionMasked == MotionEventActions.Cancel)
                {
                    _touchTarget = null;
                }

                return target.DispatchTouchEvent(e.Offset(-target.Left, -target.Top));
            }

            return base.DispatchTouchEvent(e);
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // Padding is ignored in measuring and in OnLayout, and neither layout_gravity nor a
            // minimum size applies; FrameLayout subtracts its padding from the children's room and
            // adds it to its own size.
            var (width, height) = (MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
            var (maxWidth, maxHeight) = (0, 0);
            foreach (var child in _children.Where(c => c.Visibility != ViewStates.Gone))
            {
                var margins = child.LayoutParameters as MarginLayoutParams;
                var horizontal = (margins?.LeftMargin ?? 0) + (margins?.RightMargin ?? 0);
                var vertical = (margins?.TopMargin ?? 0) + (margins?.BottomMargin ?? 0);
                child.Measure(ChildSpec(child.LayoutParameters.Width, width - horizontal), ChildSpec(child.LayoutParameters.Height, height - vertical));
                maxWidth = Math.Max(maxWidth, child.MeasuredWidth + horizontal);
                maxHeight = Math.Max(maxHeight, child.MeasuredHeight + vertical);
            }

            SetMeasuredDimension(ResolveSizeAndState(maxWidth, widthMeasureSpec, 0), ResolveSizeAndState(maxHeight, heightMeasureSpec, 0));
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            foreach (var child in _children.Where(c => c.Visibility != ViewStates.Gone))
            {
                var margins = child.LayoutParameters as MarginLayoutParams;
                var (x, y) = (margins?.LeftMargin ?? 0, margins?.TopMargin ?? 0);
                child.Layout(x, y, x + child.MeasuredWidth, y + child.MeasuredHeight);
            }
        }

        internal override void DispatchAttachedToWindow(Window window)
        {
            base.DispatchAttachedToWindow(window);
            foreach (var child in _children.ToList())
            {
                child.DispatchAttachedToWindow(window);
            }
        }

        internal override void DispatchDetachedFromWindow()
        {
            foreach (var child in _children.ToList())
            {
                child.DispatchDetachedFromWindow();
            }

            base.DispatchDetachedFromWindow();
        }

        /// <summary>
        /// The parent's own mode is not looked at, so MatchParent always gives Exactly; Android
        /// gives AtMost under an AtMost parent and an Unspecified spec under an Unspecified one.
        /// </summary>
        private static int ChildSpec(int layoutSize, int available) => layoutSize switch
        {
            LayoutParams.MatchParent => MeasureSpec.MakeMeasureSpec(Math.Max(0, available), MeasureSpecMode.Exactly),
            LayoutParams.WrapContent => MeasureSpec.MakeMeasureSpec(Math.Max(0, available), MeasureSpecMode.AtMost),
            _ => MeasureSpec.MakeMeasureSpec(layoutSize, MeasureSpecMode.Exactly)
        };

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x00000080
    }

    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; set; }
    }

    /// <summary>
    /// A window of the app (an activity's, or a popup's): holds its content view attached, and
    /// measures, lays out and draws it on the main thread when a view asks.
    /// </summary>
    public class Window : Java.Lang.Object
    {
        private readonly object _gate = new object();
        private readonly ViewGroup _decor;
        private bool _traversalScheduled;

        public Window(Context context)
        {
            Context = context;
            _decor = new ViewGroup(context);
        }

        public Context Context { get; }

        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();

        public View ContentView { get; private set; }

        /// <summary>The window's root view, which holds its content view (the stand-in draws no frame around it).</summary>
        public View DecorView => _decor;

        /// <summary>The window's size; the display's unless a popup sets its own.</summary>
        internal (int Width, int Height) Size { get; set; } = (AndroidDevice.Display.WidthPixels, AndroidDevice.Display.HeightPixels);

        /// <summary>What the window last drew.</summary>
        public Bitmap Screen { get; private set; }

        public void AddFlags(WindowManagerFlags flags) => Attributes.Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Attributes.Flags &= ~flags;

        public void SetContentView(View view)
        {
            if (ContentView != null)
            {
                _decor.RemoveView(ContentView);
            }

            ContentView = view;
            if (view != null)
            {
                view.LayoutParameters ??= new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                if (!_decor.IsAttachedToWindow)
                {
                    _decor.DispatchAttachedToWindow(this);
                }

                _decor.AddView(view, view.LayoutParameters);
                ScheduleTraversal();
            }
        }

        internal void ScheduleTraversal()
        {
            lock (_gate)
            {
                if (_traversalScheduled)
                {
                    return;
                }

                _traversalScheduled = true;
            }

            AndroidDevice.Post(Traverse);
        }

        private void Traverse()
        {
            lock (_gate)
            {
                _traversalScheduled = false;
            }

            if (ContentView == null || !_decor.IsAttachedToWindow)
            {
                return;
            }

            _decor.Measure(View.MeasureSpec.MakeMeasureSpec(Size.Width, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(Size.Height, MeasureSpecMode.Exactly));
            _decor.Layout(0, 0, _decor.MeasuredWidth, _decor.MeasuredHeight);
            var screen = Bitmap.CreateBitmap(Size.Width, Size.Height, Bitmap.Config.Argb8888);
            _decor.Draw(new Canvas(screen));
            Screen = screen;
        }
    }

    /// <summary>Animates a view's alpha to its target over the duration, then runs the end action, on the main thread.</summary>
    public class ViewPropertyAnimator : Java.Lang.Object
    {
        private readonly View _view;
        private float? _alpha;
        private long _duration = 300;
        private Java.Lang.IRunnable _endAction;

        internal ViewPropertyAnimator(View view)
        {
            _view = view;
            AndroidDevice.Post(() => Task.Delay(TimeSpan.FromMilliseconds(_duration)).ContinueWith(_ => AndroidDevice.Post(() =>
            {
                if (_alpha.HasValue)
                {
                    // The alpha jumps to its target once the duration has passed; Android changes
                    // it step by step over the duration, eased by an interpolator.
                    _view.Alpha = _alpha.Value;
                    _view.Invalidate();
                }

                _endAction?.Run();
            })));
        }

        public ViewPropertyAnimator Alpha(float value)
        {
            _alpha = value;
            return this;
        }

        public ViewPropertyAnimator SetDuration(long duration)
        {
            _duration = duration;
            return this;
        }

        public ViewPropertyAnimator WithEndAction(Java.Lang.IRunnable runnable)
        {
            _endAction = runnable;
            return this;
        }
    }

    [Flags]
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
        Mask = 0xFF
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        private float _x;
        private float _y;

        private MotionEvent()
        {
        }

        public MotionEventActions Action { get; private set; }

        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;

        public long DownTime { get; private set; }

        public long EventTime { get; private set; }

        public float RawX { get; private set; }

        public float RawY { get; private set; }

        public int PointerCount { get; private set; } = 1;

        /// <summary>A touch at x, y of the window (the device's screen); times in milliseconds.</summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) =>
            new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, _x = x, _y = y, RawX = x, RawY = y };

        public float GetX() => _x;

        public float GetY() => _y;

        internal MotionEvent Offset(float dx, float dy) =>
            new MotionEvent { DownTime = DownTime, EventTime = EventTime, Action = Action, _x = _x + dx, _y = _y + dy, RawX = RawX, RawY = RawY, PointerCount = PointerCount };
    }

    /// <summary>
    /// Tells taps, long presses and flings apart: an Up near its Down is a tap (a long press when
    /// held 500 ms or more); one that moved fast enough is a fling.
    /// </summary>
    /// <summary>The stand-in's display has no cutout, so a window's insets hold none.</summary>
    public class WindowInsets : Java.Lang.Object
    {
        public DisplayCutout DisplayCutout => null;
    }

    public class DisplayCutout : Java.Lang.Object
    {
    }

    public class GestureDetector : Java.Lang.Object
    {
        private const int LongPressTimeout = 500;
        private readonly IOnGestureListener _listener;
        private readonly float _touchSlop;
        private readonly float _minimumFlingVelocity;
        private MotionEvent _down;

        public GestureDetector(Context context, IOnGestureListener listener)
        {
            _listener = listener;
            _touchSlop = 8 * AndroidDevice.Display.Density;
            _minimumFlingVelocity = 50 * AndroidDevice.Display.Density;
        }

        public virtual bool OnTouchEvent(MotionEvent ev)
        {
            switch (ev.ActionMasked)
            {
                case MotionEventActions.Down:
                    _down = ev;
                    return _listener.OnDown(ev);
                case MotionEventActions.Up when _down != null:
                    var (dx, dy) = (ev.RawX - _down.RawX, ev.RawY - _down.RawY);
                    // The velocity is the whole gesture's average from Down to Up; Android's comes
                    // from a velocity tracker over the latest movement samples.
                    var seconds = Math.Max(1, ev.EventTime - _down.EventTime) / 1000f;
                    var down = _down;
                    _down = null;
                    if (Math.Abs(dx) <= _touchSlop && Math.Abs(dy) <= _touchSlop)
                    {
                        // A long press is found only when the finger lifts; Android reports it
                        // while the finger is still held, once the timeout passes, and then sends
                        // no tap on Up.
                        if (ev.EventTime - down.EventTime >= LongPressTimeout)
                        {
                            _listener.OnLongPress(down);
                            return true;
                        }

                        return _listener.OnSingleTapUp(ev);
                    }

                    return (Math.Abs(dx / seconds) >= _minimumFlingVelocity || Math.Abs(dy / seconds) >= _minimumFlingVelocity)
                        && _listener.OnFling(down, ev, dx / seconds, dy / seconds);
                default:
                    return false;
            }
        }

        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnDown(MotionEvent e) => false;

            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;

            public virtual void OnLongPress(MotionEvent e)
            {
            }

            public virtual bool OnSingleTapUp(MotionEvent e) => false;
        }
    }

    public class Surface : Java.Lang.Object
    {
        public Surface(SurfaceTexture surfaceTexture)
        {
            SurfaceTexture = surfaceTexture;
        }

        public SurfaceTexture SurfaceTexture { get; }
    }

    /// <summary>Its surface texture comes once it is attached to a window, and goes when it is detached.</summary>
    public class TextureView : View
    {
        private SurfaceTexture _surfaceTexture;

        public TextureView(Context context) : base(context)
        {
        }

        public TextureView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TextureView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public TextureView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public ISurfaceTextureListener SurfaceTextureListener { get; set; }

        internal override void DispatchAttachedToWindow(Window window)
        {
            base.DispatchAttachedToWindow(window);
            AndroidDevice.Post(() =>
            {
                if (IsAttachedToWindow && _surfaceTexture == null)
                {
                    _surfaceTexture = new SurfaceTexture(0);
                    // Width and Height are read when the post runs; OnSurfaceTextureSizeChanged
                    // and OnSurfaceTextureUpdated are never called here, while Android calls them
                    // on a resize and on each new frame.
                    SurfaceTextureListener?.OnSurfaceTextureAvailable(_surfaceTexture, Width, Height);
                }
            });
        }

        internal override void DispatchDetachedFromWindow()
        {
            if (_surfaceTexture != null)
            {
                // The listener's return value is ignored; in Android, false means the app releases
                // the texture itself.
                SurfaceTextureListener?.OnSurfaceTextureDestroyed(_surfaceTexture);
                _surfaceTexture = null;
            }

            base.DispatchDetachedFromWindow();
        }

        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private readonly Context _context;

        private LayoutInflater(Context context)
        {
            _context = context;
        }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public static LayoutInflater FromContext(Context context) => From(context);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var (resourceClass, name) = FindResource("Layout", resource);
            using (var stream = resourceClass.Assembly.GetManifestResourceStream("layout/" + name + ".xml")
                ?? throw new InvalidOperationException("layout/" + name + ".xml is not shipped"))
            {
                var view = Create(XElement.Load(stream), resourceClass);
                if (root != null && attachToRoot)
                {
                    root.AddView(view);
                    return root;
                }

                return view;
            }
        }

        /// <summary>
        /// The app's Resource class whose nested class (Layout, Drawable, …) holds this id, and the
        /// resource's name.
        /// </summary>
        internal static (Type, string) FindResource(string kind, int resource)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException)
                {
                    continue;
                }

                foreach (var resourceClass in types.Where(t => t.Name == "Resource" && t.GetNestedType(kind) != null))
                {
                    var field = resourceClass.GetNestedType(kind).GetFields(BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == resource);
                    if (field != null)
                    {
                        return (resourceClass, field.Name);
                    }
                }
            }

            throw new InvalidOperationException($"No {kind.ToLowerInvariant()} has the id {resource}");
        }

        /// <summary>A dimension of a layout file ("match_parent", "wrap_content", "48dp", "10px") in pixels.</summary>
        internal static int Dimension(string value) => value switch
        {
            null or "match_parent" or "fill_parent" => ViewGroup.LayoutParams.MatchParent,
            "wrap_content" => ViewGroup.LayoutParams.WrapContent,
            _ when value.EndsWith("dp") => (int)(float.Parse(value[..^2], System.Globalization.CultureInfo.InvariantCulture) * AndroidDevice.Display.Density),
            _ => (int)float.Parse(value.TrimEnd('p', 'x'), System.Globalization.CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Widgets by their simple name; the app's own views and library views by their full name,
        /// matched without regard to case (Java package names are lower case).
        /// </summary>
        private View Create(XElement element, Type resourceClass)
        {
            var name = element.Name.LocalName;
            var type = (name.Contains('.')
                    ? AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetTypes())
                        .FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
                    : typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(View).IsAssignableFrom(t)))
                ?? throw new InvalidOperationException("No view named " + name);
            // Views are built with the one-argument constructor and no attribute set, so only size
            // and id come from the file; Android calls the (Context, IAttributeSet) constructor
            // with all attributes.
            var view = (View)Activator.CreateInstance(type, _context);
            string Attribute(string local) => element.Attributes().FirstOrDefault(a => a.Name.LocalName == local)?.Value;
            // Margins are not read from the file, and only dp and px sizes are understood; Android
            // reads layout_margin attributes into these parameters and also takes sp, pt, in and
            // mm.
            view.LayoutParameters = new ViewGroup.MarginLayoutParams(Dimension(Attribute("layout_width")), Dimension(Attribute("layout_height")));
            var id = Attribute("id");
            if (id != null)
            {
                view.Id = (int)resourceClass.GetNestedType("Id").GetField(id.Substring(id.IndexOf('/') + 1)).GetValue(null);
            }

            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Create(child, resourceClass));
            }

            return view;
        }
    }
}
