/*
 * Builds an Android overlay of video playback controls and binds its buttons, seek bar, time
 * labels and settings popovers to a PlayerViewModel through ReactiveUI. Init inflates the main
 * layout plus three detached settings views (menu, source list, playback-rate slider) once, and
 * the activation block wires them to the view model, with every binding and click subscription
 * disposed on deactivation. Tapping settings opens either the menu or the rate slider, and menu
 * entries dismiss the current popover and open another, all through the shared _popover field.
 * Choosing a source caches position and playback state in the view model before switching.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Bradano.Meps.XPlat.Media.Extensions;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Widgets;

namespace Bradano.Meps.XPlat.Media.Controls
{
    internal class PlayerVideoControls : RelativeLayout, IViewFor<PlayerViewModel>
    {
        /// <summary>
        /// Compared with the view width after Context.FromDpPixels converts it; narrower widths
        /// hide the settings button and its label.
        /// </summary>
        private const int MinimumWidthForAlignedButtons = 480;
        /// <summary>
        /// Per-row height in dp used to size the source popover, e.g. 3 sources give 144 dp before
        /// pixel conversion.
        /// </summary>
        private const int SourceViewHolderHeight = 48;
        /// <summary>
        /// Applied with SrcIn to the thumb and progress drawables of both the position and
        /// playback-rate seek bars.
        /// </summary>
        private static readonly Color SliderColor = new Color(228, 133, 2);
        /// <summary>
        /// The three settings views below are inflated without a parent and are only shown when
        /// handed to a Popover.
        /// </summary>
        private View? _settingsMenuView;
        private RelativeLayout? _sourceButtonView;
        private TextView? _sourceButtonKeyLabel;
        private TextView? _sourceButtonValueLabel;
        private RelativeLayout? _playbackRateButtonView;
        private TextView? _playbackRateButtonKeyLabel;
        private TextView? _playbackRateButtonValueLabel;
        private View? _settingsSourceView;
        private RecyclerView? _sourceRecyclerView;
        private View? _settingsPlaybackRateView;
        private TextView? _playbackRateLabel;
        private SeekBar? _playbackRateSeekBar;
        private ImageButton? _settingsButton;
        private TextView? _settingsButtonLabel;
        private ImageButton? _previousButton;
        private ImageButton? _skipBackButton;
        private BindableImageButton? _playPauseButton;
        private ImageButton? _skipForwardButton;
        private ImageButton? _nextButton;
        private TextView? _elapsedTime;
        private SeekBar? _seekBar;
        private TextView? _remainingTime;
        /// <summary>
        /// Holds the most recently created popover; the menu handlers call Dismiss on it, so the
        /// menu must have been shown first.
        /// </summary>
        private Popover? _popover;

        public PlayerVideoControls(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
        public PlayerVideoControls(Context context) : this(context, null) { }
        public PlayerVideoControls(Context context, Android.Util.IAttributeSet? attrs) : this(context, attrs, 0) { }
        public PlayerVideoControls(Context context, Android.Util.IAttributeSet? attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) => Init(attrs);

        /// <summary>
        /// Must be assigned before activation, because the bindings and tap handlers dereference it
        /// without null checks.
        /// </summary>
        public PlayerViewModel ViewModel { get; set; } = default!;
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (PlayerViewModel)value; }

        /// <summary>
        /// Returning true consumes every touch, so taps on empty parts of the overlay are not
        /// handled by views behind it.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e) => true;

        /// <summary>
        /// Rebuilds the gradient background and requests a new layout pass.
        /// </summary>
        internal void UpdateBackground()
        {
            DrawGradientDrawable();
            RequestLayout();
        }

        /// <summary>
        /// Button visibility depends on width, so it is recalculated on every size change.
        /// </summary>
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            UpdateButtonVisibility();
        }

        private void Init(Android.Util.IAttributeSet? attrs)
        {
            // Attaches the main layout to this view; the FindViewById calls further down depend on
            // it having run first.
            Inflate(Context, Resource.Layout.player_video_controls_layout, this);

            DrawGradientDrawable();

            // Detached views are searched through their own root, not through this, since they are
            // not in this view's hierarchy.
            _settingsMenuView = LayoutInflater.FromContext(Context)!.Inflate(Resource.Layout.settings_layout, null, false);
            _sourceButtonView = _settingsMenuView.FindViewById<RelativeLayout>(Resource.Id.sourceButtonView);
            _sourceButtonKeyLabel = _settingsMenuView.FindViewById<TextView>(Resource.Id.sourceButtonKeyLabel);
            _sourceButtonValueLabel = _settingsMenuView.FindViewById<TextView>(Resource.Id.sourceButtonValueLabel);
            _playbackRateButtonView = _settingsMenuView.FindViewById<RelativeLayout>(Resource.Id.playbackRateButtonView);
            _playbackRateButtonKeyLabel = _settingsMenuView.FindViewById<TextView>(Resource.Id.playbackRateButtonKeyLabel);
            _playbackRateButtonValueLabel = _settingsMenuView.FindViewById<TextView>(Resource.Id.playbackRateButtonValueLabel);

            _sourceButtonKeyLabel!.Text = GlobalConfiguration.Strings.SourceButtonLabel;
            _playbackRateButtonKeyLabel!.Text = GlobalConfiguration.Strings.PlaybackRateButtonLabel;

            _settingsSourceView = LayoutInflater.FromContext(Context)!.Inflate(Resource.Layout.settings_source_layout, null, false);
            _sourceRecyclerView = _settingsSourceView.FindViewById<RecyclerView>(Resource.Id.sourceRecyclerView);
            // Only the layout manager is set here; a fresh adapter is set each time the source
            // popover opens.
            _sourceRecyclerView!.SetLayoutManager(new LinearLayoutManager(Context));

            _settingsPlaybackRateView = LayoutInflater.FromContext(Context)!.Inflate(Resource.Layout.settings_playback_rate_layout, null, false);
            _playbackRateLabel = _settingsPlaybackRateView.FindViewById<TextView>(Resource.Id.playbackRateLabel);
            _playbackRateSeekBar = _settingsPlaybackRateView.FindViewById<SeekBar>(Resource.Id.playbackRateSeekBar);
            _playbackRateSeekBar!.Thumb.SetColorFilter(new PorterDuffColorFilter(SliderColor, PorterDuff.Mode.SrcIn)!);
            _playbackRateSeekBar!.ProgressDrawable!.SetColorFilter(new PorterDuffColorFilter(SliderColor, PorterDuff.Mode.SrcIn)!);

            _settingsButton = FindViewById<ImageButton>(Resource.Id.settingsButton);
            _settingsButtonLabel = FindViewById<TextView>(Resource.Id.settingsButtonLabel);
            _previousButton = FindViewById<ImageButton>(Resource.Id.previousButton);
            _skipBackButton = FindViewById<ImageButton>(Resource.Id.skipBackButton);
            _playPauseButton = FindViewById<BindableImageButton>(Resource.Id.playPauseButton);
            _skipForwardButton = FindViewById<ImageButton>(Resource.Id.skipForwardButton);
            _nextButton = FindViewById<ImageButton>(Resource.Id.nextButton);
            _elapsedTime = FindViewById<TextView>(Resource.Id.elapsedTime);
            _seekBar = FindViewById<SeekBar>(Resource.Id.seekBar);
            _remainingTime = FindViewById<TextView>(Resource.Id.remainingTime);

            _seekBar!.Thumb.SetColorFilter(new PorterDuffColorFilter(SliderColor, PorterDuff.Mode.SrcIn)!);
            _seekBar!.ProgressDrawable!.SetColorFilter(new PorterDuffColorFilter(SliderColor, PorterDuff.Mode.SrcIn)!);

            // Bindings exist only while the view is activated; DisposeWith tears all of them down
            // together on deactivation.
            this.WhenActivated(disposable =>
            {
                // F1 formatting gives one decimal place, e.g. a rate of 1.5 shows "1.5x" and 2
                // shows "2.0x".
                this.OneWayBind(ViewModel, viewModel => viewModel.PlaybackRate, view => view._settingsButtonLabel!.Text, value => $"{value:F1}x").DisposeWith(disposable);
                // A source that is not a VideoSource shows an empty label.
                this.OneWayBind(ViewModel, viewModel => viewModel.Source, view => view._sourceButtonValueLabel!.Text, value => (value as VideoSource)?.Label ?? string.Empty).DisposeWith(disposable);
                this.OneWayBind(ViewModel, viewModel => viewModel.PlaybackRate, view => view._playbackRateButtonValueLabel!.Text, value => $"{value:F1}x").DisposeWith(disposable);
                this.OneWayBind(ViewModel, viewModel => viewModel.PlaybackRate, view => view._playbackRateLabel!.Text, value => $"{value:F1}x").DisposeWith(disposable);

                // Seek bar steps are indexes into PlaybackRates, so with four rates the bar runs
                // from 0 to 3.
                this.OneWayBind(ViewModel, viewModel => viewModel.PlaybackRates, view => view._playbackRateSeekBar!.Max, value => value.Length - 1).DisposeWith(disposable);
                // Two-way mapping between rate and step: FindIndex turns the rate into its index
                // by exact equality (-1 if absent), and Skip/FirstOrDefault turns a step back into
                // a rate, e.g. rates {0.5, 1.0, 1.5, 2.0} and progress 2 give 1.5; a step past the
                // end gives the element type's default.
                this.Bind(ViewModel, viewModel => viewModel.PlaybackRate, view => view._playbackRateSeekBar!.Progress,
                    Observable.FromEventPattern<SeekBar.ProgressChangedEventArgs>(h => _playbackRateSeekBar!.ProgressChanged += h, h => _playbackRateSeekBar!.ProgressChanged -= h),
                    value => Array.FindIndex(this.ViewModel.PlaybackRates, r => r == value),
                    value => this.ViewModel.PlaybackRates.Skip(value).FirstOrDefault()).DisposeWith(disposable);

                this.BindCommand(ViewModel, viewModel => viewModel.Previous, view => view._previousButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, viewModel => viewModel.SkipBack, view => view._skipBackButton).DisposeWith(disposable);
                // Shows the pause icon while the state is Playing and the play icon for any other
                // state.
                this.OneWayBind(ViewModel, viewModel => viewModel.PlaybackState, view => view._playPauseButton!.Image, state => ContextCompat.GetDrawable(Context!, state == PlaybackState.Playing ? Resource.Drawable.player_pause : Resource.Drawable.player_play)).DisposeWith(disposable);
                this.BindCommand(ViewModel, viewModel => viewModel.PlayPause, view => view._playPauseButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, viewModel => viewModel.SkipForward, view => view._skipForwardButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, viewModel => viewModel.Next, view => view._nextButton).DisposeWith(disposable);
                // The bar is measured in whole milliseconds, e.g. a 2:30 duration sets Max to
                // 150000.
                this.OneWayBind(ViewModel, viewModel => viewModel.Duration, view => view._seekBar!.Max, value => (int)value.TotalMilliseconds).DisposeWith(disposable);
                // Position is exchanged in milliseconds both ways, e.g. progress 90500 becomes a
                // TimeSpan of 1:30.5.
                this.Bind(ViewModel, viewModel => viewModel.Position, view => view._seekBar!.Progress,
                    Observable.FromEventPattern<SeekBar.ProgressChangedEventArgs>(h => _seekBar!.ProgressChanged += h, h => _seekBar!.ProgressChanged -= h),
                    value => (int)value.TotalMilliseconds,
                    value => TimeSpan.FromMilliseconds(value)).DisposeWith(disposable);
                // The view model supplies the time text ready to display, so it is passed through
                // unchanged.
                this.OneWayBind(ViewModel, viewModel => viewModel.ElapsedTime, view => view._elapsedTime!.Text, value => value).DisposeWith(disposable);
                this.OneWayBind(ViewModel, viewModel => viewModel.RemainingTime, view => view._remainingTime!.Text, value => value).DisposeWith(disposable);

                // Click handlers are attached as observable subscriptions so they are detached
                // together with the bindings.
                Observable.FromEventPattern(h => _settingsButton!.Click += h, h => _settingsButton!.Click -= h).Subscribe(e => OnSettingsTapped()).DisposeWith(disposable);
                Observable.FromEventPattern(h => _sourceButtonView!.Click += h, h => _sourceButtonView!.Click -= h).Subscribe(e => OnSourceTapped()).DisposeWith(disposable);
                Observable.FromEventPattern(h => _playbackRateButtonView!.Click += h, h => _playbackRateButtonView!.Click -= h).Subscribe(e => OnPlaybackRateTapped()).DisposeWith(disposable);
            });
        }

        /// <summary>
        /// The menu only offers a choice when alternate resolutions exist; otherwise the rate
        /// slider opens directly.
        /// </summary>
        private void OnSettingsTapped()
        {
            if (ViewModel.HasSourceResolutions)
            {
                ShowSettingsPopover();
            }
            else
            {
                ShowPlaybackRatePopover();
            }
        }

        /// <summary>
        /// Replaces the open menu popover with the source list, reusing the same anchor.
        /// </summary>
        private void OnSourceTapped()
        {
            _popover!.Dismiss();
            ShowSourcePopover();
        }

        private void OnPlaybackRateTapped()
        {
            _popover!.Dismiss();
            ShowPlaybackRatePopover();
        }

        /// <summary>
        /// Position and playback state are recorded in the view model before the source changes.
        /// </summary>
        private void OnSourceSelected(IMediaSource source)
        {
            _popover!.Dismiss();

            ViewModel.SetCachedPosition();
            ViewModel.SetCachedPlaybackState();
            ViewModel.OnSourceSelected(source);
        }

        /// <summary>
        /// The gradient runs from bottom centre to top centre: from.Y 1.0 differs from to.Y 0.0 and
        /// is larger, so BottomTop is chosen, starting black at alpha 179 at the bottom and fading
        /// to transparent at the top.
        /// </summary>
        private void DrawGradientDrawable()
        {
            var from = new PointF(0.5f, 1.0f);
            var to = new PointF(0.5f, 0.0f);

            var orientation =
                from.Y == to.Y
                    ? from.X < to.X ? GradientDrawable.Orientation.LeftRight : GradientDrawable.Orientation.RightLeft
                    : from.Y < to.Y ? GradientDrawable.Orientation.TopBottom : GradientDrawable.Orientation.BottomTop;

            var colors = new[] { (int)new Color(0, 0, 0, 179), (int)Color.Transparent };

            Background = new GradientDrawable(orientation, colors);
        }

        /// <summary>
        /// Button and label always share one state; Invisible hides them but keeps their layout
        /// space, e.g. a width of 400 dp hides both.
        /// </summary>
        private void UpdateButtonVisibility()
        {
            _settingsButton!.Visibility = _settingsButtonLabel!.Visibility = Context!.FromDpPixels(Width) < MinimumWidthForAlignedButtons ? ViewStates.Invisible : ViewStates.Visible;
        }

        /// <summary>
        /// Menu popover is 280 by 96 dp, anchored to the settings button and shifted 5 dp up; its
        /// show and hide callbacks report visibility to the view model.
        /// </summary>
        private void ShowSettingsPopover()
        {
            _popover =
                new Popover(
                    Context!,
                    _settingsMenuView!,
                    (int)Context!.ToDpPixels(280f),
                    (int)Context!.ToDpPixels(96f),
                    () => ViewModel.OnSettingsVisibilityChanged(true),
                    () => ViewModel.OnSettingsVisibilityChanged(false));

            _popover.Show(_settingsButton!, xoff: 0, yoff: (int)Context!.ToDpPixels(-5f));
        }

        /// <summary>
        /// The adapter is rebuilt on every open so the highlighted row matches the current Source;
        /// IndexOf gives -1 when Source is not in the list.
        /// </summary>
        private void ShowSourcePopover()
        {
            var itemsSource = ViewModel.SourceResolutions.ToArray();
            var selectedIndex = Array.IndexOf(itemsSource, ViewModel.Source);
            _sourceRecyclerView!.SetAdapter(new SourceItemAdaptor(itemsSource, selectedIndex, OnSourceSelected));

            // Content height is rows times 48 dp, e.g. 4 sources give 192 dp, and the popover
            // takes the smaller of that and the button's global Y minus its height.
            var sourceViewHolderContentHeight = (int)Context!.ToDpPixels(itemsSource.Length * SourceViewHolderHeight);
            var requiredHeight = _settingsButton!.GetGlobalYPosition() - _settingsButton!.Height;

            _popover =
                new Popover(
                    Context!,
                    _settingsSourceView!,
                    (int)Context!.ToDpPixels(100f),
                    Math.Min(sourceViewHolderContentHeight, requiredHeight),
                    () => ViewModel.OnSettingsVisibilityChanged(true),
                    () => ViewModel.OnSettingsVisibilityChanged(false));
            _popover.Show(_settingsButton!, xoff: 0, yoff: (int)Context!.ToDpPixels(-5f));
        }

        /// <summary>
        /// Rate popover is 50 dp wide and 170 dp tall, anchored like the other popovers.
        /// </summary>
        private void ShowPlaybackRatePopover()
        {
            _popover =
                new Popover(
                    Context!,
                    _settingsPlaybackRateView!,
                    (int)Context!.ToDpPixels(50f),
                    (int)Context!.ToDpPixels(170f),
                    () => ViewModel.OnSettingsVisibilityChanged(true),
                    () => ViewModel.OnSettingsVisibilityChanged(false));
            _popover.Show(_settingsButton!, xoff: 0, yoff: (int)Context!.ToDpPixels(-5f));
        }

        /// <summary>
        /// Wraps each source in a MediaSourceItem so the row for the current source can be marked
        /// as selected.
        /// </summary>
        private class SourceItemAdaptor : RecyclerView.Adapter
        {
            private readonly MediaSourceItem[] _itemsSource;
            private readonly Action<IMediaSource> _onSelected;

            public SourceItemAdaptor(IMediaSource[] itemsSource, int selectedIndex, Action<IMediaSource> onSelected)
            {
                _itemsSource = itemsSource.Select(source => new MediaSourceItem(source)).ToArray();
                _onSelected = onSelected;
                // A negative index means the current source was not found, and no row is marked.
                if (selectedIndex >= 0)
                {
                    _itemsSource[selectedIndex].Selected = true;
                }
            }

            public override int ItemCount => _itemsSource.Length;

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var cell = LayoutInflater.From(parent.Context)?.Inflate(Resource.Layout.settings_source_cell, parent, false)!;
                return new SourceItemViewHolder(cell, _onSelected);
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                // Holders of any other type are left unbound.
                if (holder is not SourceItemViewHolder viewHolder)
                {
                    return;
                }

                var item = _itemsSource[position];
                viewHolder.Bind(item);
                // Background is set on every bind because holders are recycled; the selected row
                // gets half-transparent grey, all others transparent.
                viewHolder.ItemView.SetBackgroundColor(item.Selected ? Color.Argb(127, 127, 127, 127) : Color.Transparent);
            }
        }

        private class SourceItemViewHolder : RecyclerView.ViewHolder
        {
            /// <summary>
            /// Replaced on each Bind, so a recycled holder reports the source it currently shows.
            /// </summary>
            private MediaSourceItem? _item;

            public SourceItemViewHolder(View cell, Action<IMediaSource> onSelected) : base(cell)
            {
                Label = cell.FindViewById<TextView>(Resource.Id.sourceCellLabel)!;
                // One click handler per holder; it reads _item at click time rather than capturing
                // a source.
                ItemView.Click += (sender, e) => onSelected?.Invoke(_item?.Source!);
            }

            private TextView Label { get; set; }

            internal void Bind(MediaSourceItem item)
            {
                _item = item;
                if (item.Source is VideoSource source)
                {
                    Label.Text = source.Label;
                }
            }
        }

        /// <summary>
        /// Pairs a source with the selection flag the adapter reads when binding rows.
        /// </summary>
        private class MediaSourceItem
        {
            public MediaSourceItem(IMediaSource source)
            {
                Source = source;
            }

            public IMediaSource Source { get; set; }
            public bool Selected { get; set; }
        }
    }
}
