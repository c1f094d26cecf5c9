/*
 * An Android view that stacks a timeline strip and a range seek bar and binds them to a
 * TrimmerViewModel holding the source, times, offsets and playback position. Init inflates the
 * layout and reads styled attributes into properties whose setters pass each value on to one or
 * both child views. It then creates the view model and, while the view is activated, loads the
 * source whenever it changes or asks to reload. LoadSource fills in missing end values, configures
 * both children in milliseconds and marks the source Prepared; after that, position changes move
 * the seek bar. Handle drags come back through the listener callbacks into the view model offsets
 * and show a timecode tooltip above the dragged handle.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using ReactiveUI;
using Bradano.Meps.XPlat.Media.Extensions;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Widgets;

namespace Bradano.Meps.XPlat.Media.Controls
{
    public class Trimmer : FrameLayout, IViewFor<TrimmerViewModel>, ITrimmer, IRangeSeekBarListener
    {
        /// <summary>
        /// These initial values are the defaults Init passes to each attribute read, so they apply
        /// whenever the layout leaves an attribute out.
        /// </summary>
        private bool _enableSplitter = true;
        private Color _splitterColor = Color.Black;
        private int _splitterWidth = 1;
        private int _splitterAlpha = 128;
        private Color _selectedBorderColor = Color.Black;
        private int _selectedBorderWidth = 1;
        private Color _shadowColor = new Color(34, 34, 34);
        private int _shadowAlpha = 180;

        /// <summary>
        /// Found by id in Init; the appearance setters below write straight into these children.
        /// </summary>
        private TimelineView _timelineView;
        private RangeSeekBarView _rangeSeekBarView;
        private int _timelineMarginLeft;
        private int _timelineMarginRight;
        private int _timelinePaddingLeft;
        private int _timelinePaddingRight;
        private VideoSource _source;
        private int _borderRadius;
        private Tooltip _leftTooltip;
        private Tooltip _rightTooltip;

        /// <summary>
        /// The runtime uses this JNI constructor to wrap an existing Java object, and it does not
        /// call Init, so the children and the view model stay unset on this path.
        /// </summary>
        public Trimmer(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public Trimmer(Context context) : this(context, null)
        {
        }

        public Trimmer(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public Trimmer(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Init(attrs);
        }

        /// <summary>
        /// Created in Init; every pass-through property below dereferences it with the
        /// null-forgiving operator, so it must be set before they are used.
        /// </summary>
        public TrimmerViewModel ViewModel { get; set; }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TrimmerViewModel) value;
        }

        public VideoSource Source
        {
            get => ViewModel!.Source;
            set => ViewModel!.Source = value;
        }

        public TimeSpan StartTime
        {
            get => ViewModel!.StartTime;
            set => ViewModel!.StartTime = value;
        }

        public TimeSpan EndTime
        {
            get => ViewModel!.EndTime;
            set => ViewModel!.EndTime = value;
        }

        public TimeSpan StartOffset
        {
            get => ViewModel!.StartOffset;
            set => ViewModel!.StartOffset = value;
        }

        public TimeSpan EndOffset
        {
            get => ViewModel!.EndOffset;
            set => ViewModel!.EndOffset = value;
        }

        public TimeSpan Position
        {
            get => ViewModel!.Position;
            set => ViewModel!.Position = value;
        }

        public IObservable<SourceState> SourceStateChanged
        {
            get => ViewModel!.SourceStateChanged;
        }

        public IObservable<TimeSpan> StartOffsetChanged
        {
            get => ViewModel!.StartOffsetChanged;
        }

        public IObservable<TimeSpan> EndOffsetChanged
        {
            get => ViewModel!.EndOffsetChanged;
        }
        
        /// <summary>
        /// The same value becomes the timeline's left layout margin and the seek bar's left shadow
        /// padding, so both children share one left inset.
        /// </summary>
        public int TimelineMarginLeft
        {
            get => _timelineMarginLeft;
            set
            {
                _timelineMarginLeft = value;
                (_timelineView.LayoutParameters as ViewGroup.MarginLayoutParams)!.LeftMargin = value;
                _rangeSeekBarView.ShadowPaddingLeft = value;
            }
        }

        public int TimelineMarginRight
        {
            get => _timelineMarginRight;
            set
            {
                _timelineMarginRight = value;
                (_timelineView.LayoutParameters as ViewGroup.MarginLayoutParams)!.RightMargin = value;
                _rangeSeekBarView.ShadowPaddingRight = value;
            }
        }

        /// <summary>
        /// Timeline padding goes only to the seek bar; the timeline view itself is not padded here.
        /// </summary>
        public int TimelinePaddingLeft
        {
            get => _timelinePaddingLeft;
            set
            {
                _timelinePaddingLeft = value;
                _rangeSeekBarView.TimelinePaddingLeft = value;
            }
        }

        public int TimelinePaddingRight
        {
            get => _timelinePaddingRight;
            set
            {
                _timelinePaddingRight = value;
                _rangeSeekBarView.TimelinePaddingRight = value;
            }
        }

        public bool EnableSplitter
        {
            get => _enableSplitter;
            set
            {
                _enableSplitter = value;
                _timelineView.EnableSplitter = value;
            }
        }

        public Color SplitterColor
        {
            get => _splitterColor;
            set
            {
                _splitterColor = value;
                _timelineView.SplitterColor = value;
            }
        }

        public int SplitterWidth
        {
            get => _splitterWidth;
            set
            {
                _splitterWidth = value;
                _timelineView.SplitterWidth = value;
            }
        }

        public int SplitterAlpha
        {
            get => _splitterAlpha;
            set
            {
                _splitterAlpha = value;
                _timelineView.SplitterAlpha = value;
            }
        }

        public Color SelectedBorderColor
        {
            get => _selectedBorderColor;
            set
            {
                _selectedBorderColor = value;
                _rangeSeekBarView.SelectedBorderColor = value;
            }
        }

        public int SelectedBorderWidth
        {
            get => _selectedBorderWidth;
            set
            {
                _selectedBorderWidth = value;
                _rangeSeekBarView.SelectedBorderWidth = value;
            }
        }

        public Color ShadowColor
        {
            get => _shadowColor;	
            set
            {
                _shadowColor = value;
                _rangeSeekBarView.ShadowColor = value;
            }
        }

        public int ShadowAlpha
        {
            get => _shadowAlpha;
            set
            {
                _shadowAlpha = value;
                _rangeSeekBarView.ShadowAlpha = value;
            }
        }

        /// <summary>
        /// The radius is applied to both children so their corners match.
        /// </summary>
        public int BorderRadius
        {
            get => _borderRadius;
            set
            {
                _borderRadius = value;
                _timelineView.BorderRadius = value;
                _rangeSeekBarView.BorderRadius = value;
            }
        }

        /// <summary>
        /// These use null-conditional access so they return null instead of throwing while the seek
        /// bar is missing.
        /// </summary>
        public Handle LeftHandle
        {
            get => _rangeSeekBarView?.LeftHandle;
        }
        
        public Handle RightHandle
        {
            get => _rangeSeekBarView?.RightHandle;
        }
        
        public Handle PositionBar
        {
            get => _rangeSeekBarView?.PositionBar;
        }

        public void Reload()
        {
            ViewModel!.Reload();
        }

        void IRangeSeekBarListener.SeekStarted()
        {
        }

        /// <summary>
        /// Only one tooltip is dismissed per call: the left one is checked first, so if both are
        /// showing, the right one stays up.
        /// </summary>
        void IRangeSeekBarListener.SeekStopped()
        {
            if (_leftTooltip != null && _leftTooltip.IsShowing)
            {
                _leftTooltip.Dismiss(true);
            }
            else if (_rightTooltip != null && _rightTooltip.IsShowing)
            {
                _rightTooltip.Dismiss(true);
            }
        }

        void IRangeSeekBarListener.Seek()
        {
        }

        /// <summary>
        /// Handle values are milliseconds; for example, 2500 becomes a StartOffset of 2.5 seconds,
        /// and the tooltip is rebuilt to show it.
        /// </summary>
        void IRangeSeekBarListener.StartOffsetChanged()
        {
            ViewModel!.StartOffset = TimeSpan.FromMilliseconds(_rangeSeekBarView!.LeftHandle.Value);
            UpdateLeftToolTip();
        }

        void IRangeSeekBarListener.EndOffsetChanged()
        {
            ViewModel!.EndOffset = TimeSpan.FromMilliseconds(_rangeSeekBarView!.RightHandle.Value);
            UpdateRightToolTip();
        }

        private void Init(IAttributeSet attrs)
        {
            // The children must be inflated and looked up before the attribute reads, because
            // every property setter below writes into them. Setting Listener routes seek bar
            // callbacks to the explicit interface methods above.
            Inflate(Context, Resource.Layout.trimmer_layout, this);
            _timelineView = (TimelineView) FindViewById(Resource.Id.timelineView);
            _rangeSeekBarView = (RangeSeekBarView) FindViewById(Resource.Id.rangeSeekBarView);
            _rangeSeekBarView.Listener = this;

            var typedArray = Context!.ObtainStyledAttributes(attrs, Resource.Styleable.Trimmer);
            
            // Each read passes the current property value as its default, so a missing attribute
            // keeps the field's initial value; dimensions come back as pixel sizes.
            TimelineMarginLeft = typedArray!.GetDimensionPixelSize(Resource.Styleable.Trimmer_timelineMarginLeft, TimelineMarginLeft);
            TimelineMarginRight = typedArray.GetDimensionPixelSize(Resource.Styleable.Trimmer_timelineMarginRight, TimelineMarginRight);
            TimelinePaddingLeft = typedArray.GetDimensionPixelSize(Resource.Styleable.Trimmer_timelinePaddingLeft, TimelinePaddingLeft);
            TimelinePaddingRight = typedArray.GetDimensionPixelSize(Resource.Styleable.Trimmer_timelinePaddingRight, TimelinePaddingRight);

            BorderRadius = typedArray.GetDimensionPixelSize(Resource.Styleable.Trimmer_borderRadius, BorderRadius);

            EnableSplitter = typedArray.GetBoolean(Resource.Styleable.Trimmer_enableSplitter, EnableSplitter);
            // The color default is passed as an int because TypedArray.GetColor takes and returns
            // a packed color integer.
            SplitterColor = typedArray.GetColor(Resource.Styleable.Trimmer_splitterColor, (int) SplitterColor);
            SplitterAlpha = typedArray.GetInt(Resource.Styleable.Trimmer_splitterAlpha, SplitterAlpha);
            SplitterWidth = typedArray.GetDimensionPixelSize(Resource.Styleable.Trimmer_splitterWidth, SplitterWidth);
            
            SelectedBorderColor = typedArray.GetColor(Resource.Styleable.Trimmer_selectedBorderColor, (int) SelectedBorderColor);
            SelectedBorderWidth = typedArray.GetDimensionPixelSize(Resource.Styleable.Trimmer_selectedBorderWidth, SelectedBorderWidth);
            
            ShadowColor = typedArray.GetColor(Resource.Styleable.Trimmer_shadowColor, (int) ShadowColor);
            ShadowAlpha = typedArray.GetInt(Resource.Styleable.Trimmer_shadowAlpha, ShadowAlpha);

            // A handle drawable is replaced only when the layout supplies one.
            var leftHandleDrawable = typedArray.GetDrawable(Resource.Styleable.Trimmer_leftHandleDrawable);
            if (leftHandleDrawable != null)
            {
                LeftHandle?.SetDrawable(leftHandleDrawable);
            }
            
            var rightHandleDrawable = typedArray.GetDrawable(Resource.Styleable.Trimmer_rightHandleDrawable);
            if (rightHandleDrawable != null)
            {
                RightHandle?.SetDrawable(rightHandleDrawable);
            }
            
            // TypedArray must be recycled only after its last read, since a recycled array must
            // not be read again.
            typedArray.Recycle();
            
            // The view model is created only after the attribute reads, which do not touch it.
            ViewModel = new TrimmerViewModel();

            // These subscriptions live only while the view is activated and are disposed when it
            // deactivates.
            this.WhenActivated(disposable =>
            {
                // WhenAnyValue emits the current value right away, so LoadSource also runs at
                // activation; it returns early when there is no source.
                this.WhenAnyValue(q => q.ViewModel.Source)
                    .Subscribe(source =>
                    {
                        LoadSource();
                    })
                    .DisposeWith(disposable);

                // A Reloading state runs LoadSource again, and LoadSource ends by setting the
                // state to Prepared.
                this.WhenAnyValue(q => q.ViewModel.SourceState)
                    .Where(state => state == SourceState.Reloading)
                    .Subscribe(source =>
                    {
                        LoadSource();
                    })
                    .DisposeWith(disposable);
                
                // Position reaches the seek bar, in milliseconds, only after LoadSource has marked
                // the source Prepared.
                this.WhenAnyValue(q => q.ViewModel.Position)
                    .Where(q => ViewModel.SourceState == SourceState.Prepared)
                    .Subscribe(position =>
                    {
                        _rangeSeekBarView.Position = position.TotalMilliseconds;
                    })
                    .DisposeWith(disposable);
            });
        }

        /// <summary>
        /// Zero EndTime or EndOffset is treated as not yet set. An explicit zero cannot be told
        /// apart from unset, so it is replaced with the source duration or the view model's
        /// Duration.
        /// </summary>
        private void LoadSource()
        {
            if (ViewModel!.Source == null)
            {
                return;
            }
            
            _source = ViewModel.Source;

            if (ViewModel.EndTime == TimeSpan.Zero)
            {
                ViewModel.EndTime = _source.GetDuration(Context);
            }

            if (ViewModel.EndOffset == TimeSpan.Zero)
            {
                ViewModel.EndOffset = ViewModel.Duration;
            }

            // The seek bar's duration is set before its handles, and both are given in
            // milliseconds, as is the timeline's start and end range.
            _rangeSeekBarView!.SetDuration(ViewModel.Duration.TotalMilliseconds);
            _rangeSeekBarView!.SetHandles(ViewModel.StartOffset.TotalMilliseconds, ViewModel.EndOffset.TotalMilliseconds);
            _timelineView.SetSource(_source, ViewModel.StartTime.TotalMilliseconds, ViewModel.EndTime.TotalMilliseconds);

            // Setting Prepared is what lets the Position subscription in Init start moving the
            // seek bar.
            ViewModel.SourceState = SourceState.Prepared;
        }

        /// <summary>
        /// The previous left tooltip is dismissed before a new one is built, so at most one is
        /// tracked. The Context must be an Activity, or the cast throws. The tooltip sits at the
        /// handle's last touch X and 16 pixels above the view's global Y position.
        /// </summary>
        private void UpdateLeftToolTip()
        {
            var handle = LeftHandle;
            
            _leftTooltip?.Dismiss(false);

            _leftTooltip = new Tooltip((Android.App.Activity) Context)
                .SetText(TimeSpan
                    .FromMilliseconds(handle.Value)
                    .ToTimecodeString())
                .SetPosition(TooltipPosition.Above);

            _leftTooltip.ShowFor((int) handle.LastTouchX, this.GetGlobalYPosition() - 16, false);
        }
        
        /// <summary>
        /// Mirrors UpdateLeftToolTip for the right handle, with the same Activity cast and the same
        /// 16-pixel offset above the view.
        /// </summary>
        private void UpdateRightToolTip()
        {
            var handle = RightHandle;
            
            _rightTooltip?.Dismiss(false);

            _rightTooltip = new Tooltip((Android.App.Activity) Context)
                .SetText(TimeSpan
                    .FromMilliseconds(handle.Value)
                    .ToTimecodeString())
                .SetPosition(TooltipPosition.Above);

            _rightTooltip.ShowFor((int) handle.LastTouchX, this.GetGlobalYPosition() - 16, false);
        }
    }
}
