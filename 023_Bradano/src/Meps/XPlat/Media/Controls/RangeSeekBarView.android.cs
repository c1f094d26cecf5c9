/*
 * A trim control: two trim handles bound a span of a media duration, and a position bar marks the
 * playhead between them. On Down the nearest handle is picked, on Move it is dragged and clamped
 * against the other handles, and on Up a tap jumps the bar or a finished drag is reported. Each
 * handle keeps a pixel Position and a time Value. Drags turn pixels into time, while SetHandles,
 * Position and layout turn time into pixels. The pixel ranges those conversions use are computed
 * in OnMeasure, and the listener is told of seeks and offset changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;

namespace Bradano.Meps.XPlat.Media.Controls
{
    public class RangeSeekBarView : View
    {
        /// <summary>
        /// Touch slop in pixels: a Down within 40 px either side of a handle's span selects that
        /// handle.
        /// </summary>
        const int ClosestViewThreshold = 40;

        readonly Paint _border = new Paint { AntiAlias = true };
        /// <summary>
        /// Fills the shaded regions outside the selection; its color and alpha change through the
        /// ShadowColor and ShadowAlpha setters.
        /// </summary>
        readonly Paint _shadow = new Paint { AntiAlias = true };

        Color _shadowColor = Color.White;
        int _shadowAlpha = 200;
        Color _selectedBorderColor = Color.Magenta;
        int _selectedBorderWidth = 4;

        int _viewWidth;
        int _viewHeight;
        /// <summary>
        /// Trim handle positions map linearly to time over this range: 0 is the media start and
        /// _pixelRangeMax is the duration end.
        /// </summary>
        long _pixelRangeMin;
        long _pixelRangeMax;
        int _timelineWidth;
        int _timelineHeight;
        /// <summary>
        /// Taken from the first handle's bitmap in Init and used for every handle's hit test, the
        /// bar's default position and the measured height.
        /// </summary>
        double _handleWidth;
        double _handleHeight;
        List<Handle> _handles;
        /// <summary>
        /// The handle being dragged between Down and Up; null when the Down hit nothing or after
        /// Up.
        /// </summary>
        Handle _currentHandle;
        double _position;
        double _duration;
        /// <summary>
        /// Read on Up to tell a tap (Down then Up) from the end of a drag (Move then Up).
        /// </summary>
        MotionEventActions _lastMotion;

        public RangeSeekBarView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
            Init();
        }

        public RangeSeekBarView(Context context) : this(context, null)
        {
        }

        public RangeSeekBarView(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public RangeSeekBarView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Init();
        }

        public double Position
        {
            get => _position;
            set
            {
                // The value is stored before the bar is placed so the getter matches what
                // UpdatePositionBar draws.
                _position = value;
                UpdatePositionBar(value);
            }
        }

        public int TimelinePaddingLeft { get; set; }

        public int TimelinePaddingRight { get; set; }

        public Color SelectedBorderColor
        {
            get => _selectedBorderColor;
            set
            {
                _selectedBorderColor = value;
                RefreshBorderPaint();
            }
        }

        public int SelectedBorderWidth
        {
            get => _selectedBorderWidth;
            set
            {
                _selectedBorderWidth = value;
                RefreshBorderPaint();
            }
        }

        public Color ShadowColor
        {
            get => _shadowColor;
            set
            {
                _shadowColor = value;
                RefreshShadowPaint();
            }
        }

        public int ShadowAlpha
        {
            get => _shadowAlpha;
            set
            {
                _shadowAlpha = value;
                RefreshShadowPaint();
            }
        }

        public int ShadowPaddingLeft { get; set; }

        public int ShadowPaddingRight { get; set; }

        public int BorderRadius { get; set; }

        public Handle LeftHandle { get; private set; }

        public Handle RightHandle { get; private set; }

        public Handle PositionBar { get; private set; }

        public IRangeSeekBarListener Listener { get; set; }

        /// <summary>
        /// Only stores the duration; handles are not repositioned until SetHandles or the next
        /// measure.
        /// </summary>
        public void SetDuration(double duration)
        {
            _duration = duration;
        }

        /// <summary>
        /// The values are set first so that ResetPositionForHandles sees them as initialized and
        /// turns them into pixels. The bar starts at the left trim offset.
        /// </summary>
        public void SetHandles(double startOffset, double endOffset)
        {
            LeftHandle.Value = startOffset;
            PositionBar.Value = startOffset;
            RightHandle.Value = endOffset;
            ResetPositionForHandles();
            Invalidate();
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // Only the horizontal coordinate matters to this control.
            var coordinate = e.GetX();

            switch (e.Action)
            {
                case MotionEventActions.Down:
                    _lastMotion = MotionEventActions.Down;
                    // -1 means the touch is neither near a handle nor between the two trims.
                    var i = GetClosestHandle(coordinate);
                    if (i == -1)
                    {
                        break;
                    }

                    var handle = _handles[i];
                    // Later drag deltas are measured from this point.
                    handle.LastTouchX = coordinate;
                    _currentHandle = handle;
                    break;
                case MotionEventActions.Move:
                    if (_currentHandle == null)
                    {
                        return false;
                    }

                    _lastMotion = MotionEventActions.Move;

                    // Example: handle at 100, last touch 120, finger now at 150 gives diffX 30 and
                    // newX 130. The Move methods refresh LastTouchX only when the new position was
                    // not clamped.
                    var diffX = coordinate - _currentHandle.LastTouchX;
                    var newX = _currentHandle.Position + diffX;
                    switch (_currentHandle.HandleType)
                    {
                        case HandleType.Left:
                            MoveLeftHandle(newX, _currentHandle, coordinate);
                            break;
                        case HandleType.Right:
                            MoveRightHandle(newX, _currentHandle, coordinate);
                            break;
                        case HandleType.PositionBar:
                            MovePositionBar(newX, _currentHandle, coordinate);
                            break;
                    }
                    Invalidate();
                    return true;
                case MotionEventActions.Up:
                    switch (_lastMotion)
                    {
                        //A click on position-bar
                        case MotionEventActions.Down:
                            // On a tap, the bar moves by the offset between the Up point and its
                            // stored LastTouchX, clamped by MovePositionBar. The move is wrapped
                            // in a seek start/stop pair.
                            if (PositionBar == null)
                            {
                                return false;
                            }

                            NotifySeekStarted();
                            var diffXOnClick = coordinate - PositionBar.LastTouchX;
                            var newXOnClick = PositionBar.Position + diffXOnClick;
                            MovePositionBar(newXOnClick, PositionBar, coordinate);
                            NotifySeekStopped();
                            Invalidate();
                            break;
                        //Seek has stopped independent of if you are using left or right handle
                        case MotionEventActions.Move:
                            // Seek stop is reported before the null checks, so the listener hears
                            // it even when they return early.
                            NotifySeekStopped();
                            if (LeftHandle == null || PositionBar == null)
                            {
                                return false;
                            }

                            if (_currentHandle == RightHandle)
                            {
                                // Passing the left handle's Position makes MovePositionBar clamp
                                // the bar to the left handle's right edge, so after a right-trim
                                // drag playback restarts at the selection start.
                                MovePositionBar(LeftHandle.Position, PositionBar, LeftHandle.LastTouchX);
                                Invalidate();
                            }
                            break;
                    }
                    // Cleared so that the next gesture begins with no handle selected.
                    _lastMotion = MotionEventActions.Up;
                    _currentHandle = null;
                    break;
            }

            // Returning true on Down keeps the rest of the gesture coming to this view.
            return true;
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            var minw = PaddingLeft + PaddingRight + SuggestedMinimumWidth;
            _viewWidth = ResolveSizeAndState(minw, widthMeasureSpec, 1);

            // Minimum height is the handle bitmap plus _timelineHeight, which holds the height
            // from the previous measure pass (0 on the first).
            var minh = PaddingBottom + PaddingTop + (int)_handleHeight + _timelineHeight;
            _viewHeight = ResolveSizeAndState(minh, heightMeasureSpec, 1);

            SetMeasuredDimension(_viewWidth, _viewHeight);

            // With zero width the ranges and handle positions keep their previous values.
            if (_viewWidth == 0)
            {
                return;
            }

            _pixelRangeMin = 0L;
            // Example: width 1000, handle width 40, TimelinePaddingRight 20 gives 940, the
            // farthest Position the right handle can take.
            _pixelRangeMax = _viewWidth - (long)_handleWidth - TimelinePaddingRight;
            _timelineWidth = _viewWidth - (TimelinePaddingLeft + TimelinePaddingRight);
            _timelineHeight = _viewHeight;
            // The ranges just changed, so every handle's pixel position is recomputed from its
            // time value.
            ResetPositionForHandles();
        }

        protected override void OnDraw(Canvas canvas)
        {
            // Order sets layering: shading first, handle bitmaps over it, border lines on top.
            base.OnDraw(canvas);
            DrawShadow(canvas);
            DrawHandles(canvas);
            DrawBorder(canvas);
        }

        void Init()
        {
            // List order Left, Right, PositionBar matters: GetClosestHandle lets a later handle of
            // equal level win a tie.
            _handles = new List<Handle>
            {
                (LeftHandle = new Handle(HandleType.Left, ContextCompat.GetDrawable(Context, Resource.Drawable.vector_drawable_trim_left_handle))),
                (RightHandle = new Handle(HandleType.Right, ContextCompat.GetDrawable(Context, Resource.Drawable.vector_drawable_trim_right_handle))),
                (PositionBar = new Handle(HandleType.PositionBar, ContextCompat.GetDrawable(Context, Resource.Drawable.vector_drawable_trim_position_bar)))
            };
            // All handles are treated as having the left handle's size for hit testing and layout.
            _handleWidth = _handles[0].Width;
            _handleHeight = _handles[0].Height;

            // Focusable in touch mode so the view can take focus when touched.
            Focusable = true;
            FocusableInTouchMode = true;
        }

        void RefreshBorderPaint()
        {
            _border.Color = SelectedBorderColor;
            _border.StrokeWidth = (float)SelectedBorderWidth;
        }

        void RefreshShadowPaint()
        {
            _shadow.Color = ShadowColor;
            _shadow.Alpha = ShadowAlpha;
        }

        void ResetPositionForHandles()
        {
            // Handles with no value yet default to the ends of the track. Until the duration is
            // set, a set value divides by zero and gives NaN or Infinity. Trim handles are placed
            // over 0.._pixelRangeMax, the range a drag maps back to time.
            var startHandlePosition  = LeftHandle != null && LeftHandle.ValueInitialized
                ? LeftHandle.Value / _duration * _pixelRangeMax
                : 0;
            // Clamped so an end offset past the duration still sits on the track.
            var endHandlePosition  = RightHandle != null && RightHandle.ValueInitialized
                ? Math.Min(_pixelRangeMax, RightHandle.Value / _duration * _pixelRangeMax)
                : _pixelRangeMax;
            // The bar uses a different scale from the trim handles: it is placed over
            // _timelineWidth and shifted by one handle width. Example: duration 10000, value 5000,
            // timeline 900, handle 40 gives 490.
            var positionBarPosition  = PositionBar != null && PositionBar.ValueInitialized
                ? PositionBar.Value / _duration * _timelineWidth + _handleWidth
                : _handleWidth;
            foreach (var handle in _handles)
            {
                switch (handle.HandleType)
                {
                    case HandleType.Left:
                        handle.Position = startHandlePosition;
                        break;
                    case HandleType.Right:
                        handle.Position = endHandlePosition;
                        break;
                    case HandleType.PositionBar:
                        handle.Position = positionBarPosition;
                        break;
                }
            }
        }

        /// <summary>
        /// Clamps newX between _pixelRangeMin and the right handle's left side, then turns pixels
        /// into time. Example: Position 470 of a 940 range with duration 10000 gives 5000. The bar
        /// snaps to the left handle's right edge and takes the same time. Then the listener gets
        /// Seek followed by StartOffsetChanged.
        /// </summary>
        void MoveLeftHandle(double newX, Handle handle, double coordinate)
        {
            if (PositionBar == null || RightHandle == null)
            {
                return;
            }

            // Keeps the left handle from overlapping the right one.
            if (newX + handle.Width >= RightHandle.Position)
            {
                handle.Position = RightHandle.Position - handle.Width;
            }
            else if (newX <= _pixelRangeMin)
            {
                handle.Position = _pixelRangeMin;
            }
            else
            {
                handle.Position = newX;
                handle.LastTouchX = coordinate;
            }

            handle.Value = handle.Position * _duration / _pixelRangeMax;

            PositionBar.Position = handle.Position + handle.Width;
            PositionBar.LastTouchX = coordinate;
            PositionBar.Value = handle.Value;

            NotifySeek();
            NotifyStartTimeChanged();
        }

        /// <summary>
        /// The lower bound is the left handle's Position plus this handle's own width. Time uses
        /// the same scale as the left handle. The bar jumps onto the right handle so the seek
        /// previews the end of the selection.
        /// </summary>
        void MoveRightHandle(double newX, Handle handle, double coordinate)
        {
            if (PositionBar == null || LeftHandle == null)
            {
                return;
            }

            if (newX <= LeftHandle.Position + LeftHandle.Width)
            {
                handle.Position = LeftHandle.Position + handle.Width;
            }
            else if (newX >= _pixelRangeMax)
            {
                handle.Position = _pixelRangeMax;
            }
            else
            {
                handle.Position = newX;
                handle.LastTouchX = coordinate;
            }

            handle.Value = handle.Position * _duration / _pixelRangeMax;
            PositionBar.Position = handle.Position;
            PositionBar.LastTouchX = coordinate;
            PositionBar.Value = handle.Value;

            NotifySeek();
            NotifyEndTimeChanged();
        }

        /// <summary>
        /// Keeps the bar between the left handle's right edge and the right handle's Position. Its
        /// time is the inverse of the layout formula in ResetPositionForHandles. Example: Position
        /// 490, left handle width 40, timeline 900, duration 10000 gives 5000.
        /// </summary>
        void MovePositionBar(double newX, Handle positionBar, double coordinate)
        {
            if (LeftHandle == null || RightHandle == null)
            {
                return;
            }

            if (newX <= LeftHandle.Position + LeftHandle.Width)
            {
                positionBar.Position = LeftHandle.Position + LeftHandle.Width;
            }
            else if (newX >= RightHandle.Position)
            {
                positionBar.Position = RightHandle.Position;
            }
            else
            {
                positionBar.Position = newX;
                positionBar.LastTouchX = coordinate;
            }

            var timeLineWidth = _timelineWidth;
            var leftHandleWidth = LeftHandle.Width;
            positionBar.Value = (positionBar.Position - leftHandleWidth) * _duration / timeLineWidth;
            NotifySeek();
        }

        /// <summary>
        /// Maps a time linearly onto the pixels between the trims. Example: left handle at 100 with
        /// width 40 gives a minimum of 140. With the right handle at 700 and bar width 10, the
        /// usable width is 550. With trim values 2000 and 8000, time 5000 lands at 140 + 0.5 × 550
        /// = 415. The result is clamped to 140..690.
        /// </summary>
        void UpdatePositionBar(double time)
        {
            if (LeftHandle == null || RightHandle == null || PositionBar == null)
            {
                return;
            }

            var leftHandleWidth = LeftHandle.Width;
            var positionMinPixels = LeftHandle.Position + leftHandleWidth;
            var positionBarWidth = PositionBar.Width;
            var timelineWidthMinusTrims = RightHandle.Position - positionBarWidth - (positionMinPixels);
            var startOffset = LeftHandle.Value;
            var durationMinusTrims = RightHandle.Value - startOffset;
            var positionPixels = positionMinPixels + (time - startOffset) / durationMinusTrims * timelineWidthMinusTrims;
            if (positionPixels <= positionMinPixels)
            {
                positionPixels = positionMinPixels;
            }
            else if (positionPixels >= RightHandle.Position - positionBarWidth)
            {
                positionPixels = RightHandle.Position - positionBarWidth;
            }

            PositionBar.Position = positionPixels;
            PositionBar.Value = time;
            // PostInvalidate rather than Invalidate, so this setter can also be called off the UI
            // thread.
            PostInvalidate();
        }

        /// <summary>
        /// A handle is hit if the coordinate lies within ClosestViewThreshold of [Position,
        /// Position + _handleWidth]. After a hit, lower-level handles are skipped, so a trim handle
        /// beats the bar, and among equal levels the later handle wins. Example: left handle at 0,
        /// touch at 30 falls within -40..80 and picks the left handle.
        /// </summary>
        int GetClosestHandle(double coordinate)
        {
            int t = -1;
            if (_handles.Count == 0)
            {
                return t;
            }

            foreach (var handle in _handles)
            {
                var handleMaxPos = handle.Position + _handleWidth;
                if (t != -1 && _handles[t].Level > handle.Level)
                {
                    continue;
                }

                if (coordinate >= handle.Position - ClosestViewThreshold && coordinate <= handleMaxPos + ClosestViewThreshold)
                {
                    t = _handles.IndexOf(handle);
                }
            }

            // A touch strictly between the trims that hit no handle still grabs the position bar.
            if (t == -1 && coordinate > LeftHandle.Position && coordinate < RightHandle.Position)
            {
                t = _handles.IndexOf(PositionBar);
            }

            return t;
        }

        /// <summary>
        /// Shades the area left of the left handle and right of the right handle. Each side is
        /// drawn only once its handle has moved in from the track end.
        /// </summary>
        void DrawShadow(Canvas canvas)
        {
            if (_handles.Count == 0)
            {
                return;
            }

            foreach (var handle in _handles)
            {
                switch (handle.HandleType)
                {
                    case HandleType.Left:
                        var draggableAreaStart = handle.Position + PaddingLeft;
                        if (draggableAreaStart > _pixelRangeMin && ShadowPaddingLeft < draggableAreaStart + _handleWidth)
                        {
                            // Corner flags run topLeft, topRight, bottomRight, bottomLeft, so only
                            // the outer left corners are rounded.
                            var path = Rounded.RoundedRect(ShadowPaddingLeft, 0, (float)(draggableAreaStart + _handleWidth), _timelineHeight, BorderRadius, BorderRadius, true, false, false, true);
                            canvas.DrawPath(path, _shadow);
                        }
                        break;
                    case HandleType.Right:
                        // Uses the same x offset as DrawHandles, so the shading meets the right
                        // handle's drawn edge.
                        var draggableAreaEnd = handle.Position - PaddingRight;
                        if (draggableAreaEnd < _pixelRangeMax && draggableAreaEnd < _viewWidth - ShadowPaddingRight)
                        {
                            var path = Rounded.RoundedRect((float)draggableAreaEnd, 0, _viewWidth - ShadowPaddingRight, _timelineHeight, BorderRadius, BorderRadius, false, true, true, false);
                            canvas.DrawPath(path, _shadow);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Frames the selection with lines along the top and bottom edges, from the left handle's
        /// right edge to the right handle.
        /// </summary>
        void DrawBorder(Canvas canvas)
        {
            if (LeftHandle == null || RightHandle == null)
            {
                return;
            }

            var paint = new Paint
            {
                Color = SelectedBorderColor,
                StrokeWidth = (float)SelectedBorderWidth
            };
            canvas.DrawLine((float)LeftHandle.Position + LeftHandle.Width, 0, (float)RightHandle.Position, 0, paint);
            canvas.DrawLine((float)LeftHandle.Position + LeftHandle.Width, _viewHeight, (float)RightHandle.Position, _viewHeight, paint);
        }

        void DrawHandles(Canvas canvas)
        {
            if (_handles.Count == 0)
            {
                return;
            }

            foreach (var handle in _handles)
            {
                switch (handle.HandleType)
                {
                    case HandleType.Left:
                    case HandleType.PositionBar:
                        // Left handle and bar are offset by PaddingLeft, the right handle by
                        // -PaddingRight; DrawShadow uses the same offsets.
                        canvas.DrawBitmap(handle.Bitmap, (float)handle.Position + PaddingLeft, PaddingTop, null);
                        break;
                    case HandleType.Right:
                        canvas.DrawBitmap(handle.Bitmap, (float)handle.Position - PaddingRight, PaddingTop, null);
                        break;
                }
            }
        }

        /// <summary>
        /// The listener is optional; with none set, each notification is dropped.
        /// </summary>
        void NotifySeekStarted()
        {
            Listener?.SeekStarted();
        }

        void NotifySeekStopped()
        {
            Listener?.SeekStopped();
        }

        void NotifySeek()
        {
            Listener?.Seek();
        }

        void NotifyStartTimeChanged()
        {
            Listener?.StartOffsetChanged();
        }

        void NotifyEndTimeChanged()
        {
            Listener?.EndOffsetChanged();
        }
    }
}
