/*
 * Draws a strip of video thumbnails filling the view's width. The strip is rebuilt when a source
 * is set or the width changes. Both triggers go through Rx subjects into pipelines that Concat the
 * async work, and a one-permit semaphore serializes runs across the two pipelines. A rebuild
 * scales frames to the view height keeping the video's aspect ratio and samples evenly spaced
 * times across start..end. It appends the bitmaps one by one to a locked list that OnDraw copies
 * and paints left to right, with optional splitter lines. The pipelines are torn down on detach
 * and set up again on attach.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Bradano.Meps.XPlat.Media.Extensions;
using Bradano.Meps.XPlat.Media.Models;
using Color = Android.Graphics.Color;
using Size = System.Drawing.Size;

namespace Bradano.Meps.XPlat.Media.Controls
{
    public class TimelineView : View
    {
        VideoSource _source;
        double _startTime;
        /// <summary>
        /// Start and end of the sampled window in milliseconds, as converted in GetThumbnailTimes.
        /// </summary>
        double _endTime;

        int _viewHeight;
        /// <summary>
        /// The size the current thumbnails were built for; a non-forced rebuild at the same size is
        /// skipped.
        /// </summary>
        Size _currentLayoutSize;

        /// <summary>
        /// Synchronize lets OnNext be called from any thread without overlapping notifications.
        /// </summary>
        readonly ISubject<Unit> _loadEventsSubject = Subject.Synchronize(new Subject<Unit>());
        readonly ISubject<(int, int)> _sizeChangedEventsSubject = Subject.Synchronize(new Subject<(int, int)>());
        readonly CompositeDisposable _disposable = new CompositeDisposable();

        readonly List<Bitmap> _bitmapList = new List<Bitmap>();
        /// <summary>
        /// One permit: rebuilds from the load and size pipelines never run together.
        /// </summary>
        readonly SemaphoreSlim _updateLock = new SemaphoreSlim(1, 1);

        readonly Paint _splitter = new Paint();
        Color _splitterColor = Color.White;
        int _splitterWidth = 1;
        int _splitterAlpha = 128;

        public bool EnableSplitter { get; set; } = true;

        public TimelineView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
            Init();
        }

        public TimelineView(Context context) : this(context, null)
        {
        }

        public TimelineView(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public TimelineView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Init();
        }
        
        public Color SplitterColor
        {
            get => _splitterColor;
            set
            {
                _splitterColor = value;
                RefreshSplitterPaint();
            }
        }

        public int SplitterWidth
        {
            get => _splitterWidth;
            set
            {
                _splitterWidth = value;
                RefreshSplitterPaint();
            }
        }

        public int SplitterAlpha
        {
            get => _splitterAlpha;
            set
            {
                _splitterAlpha = value;
                RefreshSplitterPaint();
            }
        }

        public int BorderRadius { get; set; }

        IObservable<Unit> LoadEvents { get; set; }

        IObservable<(int, int)> SizeChangedEvents { get; set; }

        public void SetSource(VideoSource source, double startTime, double endTime)
        {
            _source = source;
            _startTime = startTime;
            _endTime = endTime;
            // Forces a rebuild even at an unchanged size. If the view is not laid out yet, the
            // rebuild returns early and the first size change builds the strip.
            _loadEventsSubject.OnNext(Unit.Default);
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            var w = ResolveSizeAndState(PaddingLeft + PaddingRight + SuggestedMinimumWidth, widthMeasureSpec, 1);
            // _viewHeight is the last height from OnSizeChanged, so the view asks to keep its
            // current height.
            var h = ResolveSizeAndState(PaddingBottom + PaddingTop + _viewHeight, heightMeasureSpec, 1);
            SetMeasuredDimension(w, h);
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            _viewHeight = h;
            // Only width changes enqueue a rebuild; a height-only change keeps the existing
            // thumbnails.
            if (w != oldw)
            {
                _sizeChangedEventsSubject.OnNext((w, h));
            }
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            canvas.Save();
            var totalWidth = 0;
            // The list is filled from a worker thread while this loop runs on the UI thread, so
            // the loop walks a copy taken under the list's lock.
            Bitmap[] bitmaps;
            lock (_bitmapList)
            {
                bitmaps = _bitmapList.ToArray();
            }
            foreach (var bitmap in bitmaps)
            {
                if (bitmap == null)
                {
                    continue;
                }

                // x advances by each bitmap's width. Splitters are drawn at each seam but not at x
                // = 0.
                canvas.DrawBitmap(bitmap, totalWidth, 0, null);
                if (EnableSplitter && totalWidth > 0)
                {
                    canvas.DrawLine(totalWidth, 0, totalWidth, bitmap.Height, _splitter);
                }
                totalWidth += bitmap.Width;
            }
        }

        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            // Clearing ends both rebuild pipelines. A view re-attached later subscribes them again.
            _disposable.Clear();
        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            // An empty set means a detach cleared the pipelines. The check prevents a second
            // subscription on the first attach, since Init already subscribed. The load event is
            // replayed so a known source is rebuilt.
            if (_disposable.Count == 0)
            {
                SubscribeToEvents();
                if (_source != null)
                {
                    _loadEventsSubject.OnNext(Unit.Default);
                }
            }
        }

        void Init()
        {
            RefreshSplitterPaint();
            // Makes the framework call OnDraw for this view.
            SetWillNotDraw(false);
            SubscribeToEvents();
        }

        void SubscribeToEvents()
        {
            LoadEvents = _loadEventsSubject.AsObservable();
            // FromAsync defers each rebuild until Concat subscribes to it, so a rebuild starts
            // only after the previous one finishes. No error handler is given; exceptions are
            // caught inside UpdateThumbnailsSerialAsync.
            LoadEvents
                .Select(e => Observable.FromAsync(() => UpdateThumbnailsSerialAsync(true)))
                .Concat()
                .Subscribe()
                .DisposeWith(_disposable);

            SizeChangedEvents = _sizeChangedEventsSubject.AsObservable();
            SizeChangedEvents
                .Select(e => Observable.FromAsync(() => UpdateThumbnailsSerialAsync()))
                .Concat()
                .Subscribe()
                .DisposeWith(_disposable);
        }

        void RefreshSplitterPaint()
        {
            _splitter.Color = SplitterColor;
            _splitter.StrokeWidth = (float)SplitterWidth;
            _splitter.Alpha = SplitterAlpha;
        }

        /// <summary>
        /// Exceptions are logged as warnings and swallowed, because an error reaching the Rx
        /// pipeline would end its subscription. The permit is released in finally so a failure
        /// cannot block later rebuilds.
        /// </summary>
        async Task UpdateThumbnailsSerialAsync(bool forceUpdate = false)
        {
            await _updateLock.WaitAsync();
            try
            {
                await UpdateThumbnailsAsync(forceUpdate);
            }
            catch (Exception ex)
            {
                Log.Warn(nameof(TimelineView), ex.ToString());
            }
            finally
            {
                _updateLock.Release();
            }
        }

        async Task UpdateThumbnailsAsync(bool forceUpdate = false)
        {
            if (Width == 0 || Height == 0 || _source == null)
            {
                return;
            }

            var layoutSize = new Size(Width, Height);
            if (forceUpdate == false && _currentLayoutSize == layoutSize)
            {
                return;
            }

            // Frame extraction runs on a pool thread to keep it off the UI thread.
            await Task.Run(() =>
            {
                RegenerateThumbnails(Width, Height);
            });
            // Recorded only after a rebuild succeeds, so a failed one is retried on the next size
            // event.
            _currentLayoutSize = layoutSize;
        }

        void RegenerateThumbnails(int availableWidth, int availableHeight)
        {
            using (var retriever = _source.CreateMediaMetadataRetriever(Context))
            {
                var frameSize = GetThumbnailFrameSize(retriever, availableHeight);
                // Example: width 1000 and frame width 177 give ceil(5.65) = 6 thumbnails; the last
                // one extends past the right edge.
                var thumbnailCount = (int)Math.Ceiling((double)availableWidth / frameSize.Width);
                var thumbnailTimes = GetThumbnailTimes(thumbnailCount);

                lock (_bitmapList)
                {
                    // Cleared before generation so the strip fills in visibly as each bitmap is
                    // posted.
                    _bitmapList.Clear();
                }
                GenerateImages(retriever, thumbnailTimes, frameSize);
            }
        }

        /// <summary>
        /// Get size of the images we are displaying. Adjust to fit the height
        /// </summary>
        /// <returns>The thumbnail frame size.</returns>
        /// <param name="retriever">Retriever.</param>
        /// <param name="availableHeight">The height.</param>
        Size GetThumbnailFrameSize(MediaMetadataRetriever retriever, double availableHeight)
        {
            // Dimensions come back as strings. Example: 1920×1080 at height 100 gives aspect 1.78
            // and a 177×100 frame.
            var width = double.Parse(retriever.ExtractMetadata(MetadataKey.VideoWidth));
            var height = double.Parse(retriever.ExtractMetadata(MetadataKey.VideoHeight));
            var desiredHeight = availableHeight;
            var aspectRatio = width / height;
            return new Size((int)Math.Abs(desiredHeight * aspectRatio), (int)Math.Abs(desiredHeight));
        }

        long[] GetThumbnailTimes(int numberOfThumbnails)
        {
            // Example: start 0, end 10000 ms and 5 thumbnails give a 2000 ms step.
            var timeIncrement = (_endTime - _startTime) / numberOfThumbnails;
            var thumbnailTimes = new long[numberOfThumbnails];
            for (var i = 0; i < numberOfThumbnails; i++) {
                // The times are converted from the milliseconds that Trimmer passes to the
                // microseconds that GetFrameAtTime expects. For example, a 10 s span in 5 frames
                // gives 0, 2 000 000 and so on.
                thumbnailTimes[i] = (long) ((_startTime + i * timeIncrement) * 1000);
            }
            return thumbnailTimes;
        }

        void GenerateImages(MediaMetadataRetriever retriever, long[] times, Size maximumSize)
        {
            for (int i = 0; i < times.Length; i++) {
                // NextSync returns the sync frame at or after the requested time.
                var frame = retriever.GetFrameAtTime(times[i], Option.NextSync);
                // Scale down to our desired frame size; the frame it was scaled from is disposed
                var bitmap = Bitmap.CreateScaledBitmap(frame, maximumSize.Width, maximumSize.Height, false);
                // CreateScaledBitmap can return the same instance when the size already matches,
                // so only a distinct source is disposed.
                if (bitmap != frame)
                {
                    frame.Dispose();
                }
                // Round corners of first and last bitmaps
                if (i == 0)
                {
                    // RoundedBitmap recycles its input and returns a new bitmap. With a single
                    // thumbnail only this left-corner branch runs.
                    bitmap = Rounded.RoundedBitmap(bitmap, BorderRadius, true, false, false, true);
                }
                else if (i == times.Length - 1)
                {
                    bitmap = Rounded.RoundedBitmap(bitmap, BorderRadius, false, true, true, false);
                }
                lock (_bitmapList)
                {
                    _bitmapList.Add(bitmap);
                }
                // Posted from the pool thread so the UI thread redraws after each added thumbnail.
                PostInvalidate();
            }
        }
    }
}
