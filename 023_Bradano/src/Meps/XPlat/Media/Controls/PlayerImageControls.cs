/*
 * Builds an Android overlay bar of player controls (previous, play/pause and next buttons, a seek
 * bar, and elapsed and remaining time labels), all bound to a PlayerViewModel through ReactiveUI.
 * The context-based constructors inflate the layout, look up the child views and tint the seek
 * bar. The bindings are created only when the view is activated and are disposed when it
 * deactivates. The background is a vertical gradient that is dark at the bottom and fades to
 * transparent at the top.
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
using AndroidX.Core.Content;
using ReactiveUI;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Controls
{
    internal class PlayerImageControls : RelativeLayout, IViewFor<PlayerViewModel>
    {
        #region Private variables

        private ImageButton _previousButton;
        private BindableImageButton _playPauseButton;
        private ImageButton _nextButton;
        private TextView _elapsedTime;
        private SeekBar _seekBar;
        private TextView _remainingTime;
        /// <summary>
        /// Opaque colour applied to both the seek bar thumb and its progress track.
        /// </summary>
        private static readonly Android.Graphics.Color SliderColor = new(228, 133, 2);

        #endregion

        #region Constructors

        /// <summary>
        /// The runtime uses this constructor to wrap an existing Java object; it never reaches
        /// Init, so the child view fields stay unset when an instance is created this way.
        /// </summary>
        public PlayerImageControls(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        public PlayerImageControls(Context context) : this(context, null) { }
        public PlayerImageControls(Context context, IAttributeSet attrs) : this(context, attrs, 0) { }
        /// <summary>
        /// The Context-based constructors all chain here, so Init runs exactly once for each new
        /// instance; attrs is passed on, but Init never reads it.
        /// </summary>
        public PlayerImageControls(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) => Init(attrs);

        #endregion

        #region Properties

        public PlayerViewModel ViewModel { get; set; }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (PlayerViewModel)value; }
        #endregion

        #region Public methods

        /// <summary>
        /// Every touch that reaches the layout itself is reported as handled, so taps on empty
        /// areas of the bar are consumed instead of falling through to views beneath it; the child
        /// buttons and seek bar still get their own touches first.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e) => true;

        internal void UpdateBackground()
        {
            // Replaces the background with a freshly built gradient, then requests a new layout
            // pass.
            Background = GetGradientDrawable();

            RequestLayout();
        }

        #endregion

        #region Private methods

        private void Init(IAttributeSet attrs = null)
        {
            // The layout must be inflated into this view before the FindViewById calls below,
            // which would otherwise find no children.
            Inflate(Context, Resource.Layout.player_image_controls_layout, this);
            Background = GetGradientDrawable();

            _previousButton = FindViewById<ImageButton>(Resource.Id.previousButton);
            _playPauseButton = FindViewById<BindableImageButton>(Resource.Id.playPauseButton);
            _nextButton = FindViewById<ImageButton>(Resource.Id.nextButton);
            _elapsedTime = FindViewById<TextView>(Resource.Id.elapsedTime);
            _seekBar = FindViewById<SeekBar>(Resource.Id.seekBar);
            _remainingTime = FindViewById<TextView>(Resource.Id.remainingTime);

            // SrcIn keeps each drawable's shape and alpha but replaces its colour with
            // SliderColor.
            _seekBar.Thumb.SetColorFilter(new PorterDuffColorFilter(SliderColor, PorterDuff.Mode.SrcIn));
            _seekBar.ProgressDrawable.SetColorFilter(new PorterDuffColorFilter(SliderColor, PorterDuff.Mode.SrcIn));

            this.WhenActivated(disposable =>
            {
                // Wire up play/pause commands
                this.BindCommand(ViewModel, viewModel => viewModel.Previous, view => view._previousButton)
                    .DisposeWith(disposable);
                // Only the Playing state shows the pause icon; every other playback state shows
                // the play icon.
                this.OneWayBind(ViewModel, viewModel => viewModel.PlaybackState, view => view._playPauseButton.Image,
                        state => ContextCompat.GetDrawable(Context, state == PlaybackState.Playing
                            ? Resource.Drawable.player_pause
                            : Resource.Drawable.player_play))
                    .DisposeWith(disposable);
                this.BindCommand(ViewModel, viewModel => viewModel.PlayPause, view => view._playPauseButton)
                    .DisposeWith(disposable);
                this.BindCommand(ViewModel, viewModel => viewModel.Next, view => view._nextButton)
                    .DisposeWith(disposable);

                // Wire up seek UI
                this.OneWayBind(ViewModel, viewModel => viewModel.Duration, view => view._seekBar.Max, value => (int)value.TotalMilliseconds)
                    .DisposeWith(disposable);
                // Position is bound two ways in whole milliseconds. From the model to the view,
                // for example, 1 min 30.5 s becomes Progress 90500. Each ProgressChanged event
                // sends Progress back to the model as a TimeSpan. Max is set from Duration in the
                // same unit, so progress and maximum share one scale.
                this.Bind(ViewModel, viewModel => viewModel.Position, view => view._seekBar.Progress,
                        Observable.FromEventPattern<SeekBar.ProgressChangedEventArgs>(
                            h => _seekBar.ProgressChanged += h,
                            h => _seekBar.ProgressChanged -= h),
                        value => (int)value.TotalMilliseconds,
                        value => TimeSpan.FromMilliseconds(value))
                    .DisposeWith(disposable);
                this.OneWayBind(ViewModel, viewModel => viewModel.ElapsedTime, view => view._elapsedTime.Text, value => value)
                    .DisposeWith(disposable);
                this.OneWayBind(ViewModel, viewModel => viewModel.RemainingTime, view => view._remainingTime.Text, value => value)
                    .DisposeWith(disposable);
            });
        }

        private GradientDrawable GetGradientDrawable()
        {
            PointF pt1 = new PointF(0.5f, 1.0f);
            PointF pt2 = new PointF(0.5f, 0.0f);

            GradientDrawable.Orientation orientation = GradientDrawable.Orientation.TopBottom;
            // The points fix a vertical direction: pt1.Y (1.0) is greater than pt2.Y (0.0), so the
            // last branch picks BottomTop, and the horizontal branch is never taken with these
            // values.
            if (pt1.Y == pt2.Y)
            {
                orientation = pt1.X < pt2.X ? GradientDrawable.Orientation.LeftRight : GradientDrawable.Orientation.RightLeft;
            }
            else if (pt1.Y < pt2.Y)
            {
                orientation = GradientDrawable.Orientation.TopBottom;
            }
            else if (pt1.Y > pt2.Y)
            {
                orientation = GradientDrawable.Orientation.BottomTop;
            }

            // The first colour sets only alpha 179 of 255 (about 70% opacity) over black, so with
            // BottomTop the bottom edge is translucent black that fades to fully transparent at
            // the top.
            var colors = new int[2] { new Android.Graphics.Color { A = 179 }, Android.Graphics.Color.Transparent };

            return new GradientDrawable(orientation, colors);
        }

        #endregion
    }
}
