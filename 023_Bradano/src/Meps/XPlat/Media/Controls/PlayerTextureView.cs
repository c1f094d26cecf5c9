/*
 * Provides a TextureView that reports its drawing surface's lifecycle as observables and can
 * shrink its measured size to match a video's aspect ratio. Every constructor runs Initialize,
 * which creates two subjects, exposes them as read-only observables and registers the view as its
 * own texture listener. When the texture becomes available, a Surface wrapping it is pushed to
 * SurfaceAvailable, and when it is destroyed a Unit is pushed to SurfaceDestroyed.
 * FitToAspectRatio stores the video size and requests a layout, so the next OnMeasure pass sizes
 * the view from it.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Bradano.Meps.XPlat.Media.Controls
{
    internal class PlayerTextureView
        : TextureView, TextureView.ISurfaceTextureListener
    {
        private ISubject<Surface>? _surfaceAvailableSubject;
        private ISubject<Unit>? _surfaceDestroyedSubject;

        private int _videoWidth;
        private int _videoHeight;


        public PlayerTextureView(IntPtr handle, JniHandleOwnership transfer)
            : base(handle, transfer)
        {
            Initialize(null);
        }

        public PlayerTextureView(Context context)
            : this(context, null)
        {
        }

        public PlayerTextureView(Context context, IAttributeSet? attrs)
            : this(context, attrs, 0)
        { }
        public PlayerTextureView(Context context, IAttributeSet? attrs, int defStyleAttr)
            : base(context, attrs, defStyleAttr)
        {
            Initialize(attrs);
        }

        public IObservable<Surface>? SurfaceAvailable { get; private set; }

        public IObservable<Unit>? SurfaceDestroyed { get; private set; }

        // -- TextureView.SurfaceTextureListener
        // ---------------------------------------------
        public void OnSurfaceTextureAvailable(SurfaceTexture? texture, int width, int height)
        {
            // A new Surface is wrapped around the texture on every availability callback and
            // handed to subscribers.
            _surfaceAvailableSubject!.OnNext(new Surface(texture));
        }

        public bool OnSurfaceTextureDestroyed(SurfaceTexture? texture)
        {
            _surfaceDestroyedSubject!.OnNext(Unit.Default);
            // Returning true tells Android it may release the SurfaceTexture after this callback,
            // so subscribers should stop rendering to it.
            return true;
        }

        public void OnSurfaceTextureSizeChanged(SurfaceTexture texture, int width, int height)
        {
        }

        public void OnSurfaceTextureUpdated(SurfaceTexture? texture)
        {
        }
        // ---------------------------------------------


        private void Initialize(IAttributeSet? attrs)
        {
            _surfaceAvailableSubject = new Subject<Surface>();
            SurfaceAvailable = _surfaceAvailableSubject.AsObservable();

            _surfaceDestroyedSubject = new Subject<Unit>();
            SurfaceDestroyed = _surfaceDestroyedSubject.AsObservable();

            // Without this registration none of the callbacks run and neither observable ever
            // emits.
            SurfaceTextureListener = this;
        }

        internal void FitToAspectRatio(int videoWidth, int videoHeight)
        {
            _videoWidth = videoWidth;
            _videoHeight = videoHeight;

            RequestLayout();
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // Until a video size is given, the view falls back to Android's default sizing from
            // the measure specs.
            if (_videoWidth <= 0 && _videoHeight <= 0)
            {
                SetMeasuredDimension(GetDefaultSize(_videoWidth, widthMeasureSpec), GetDefaultSize(_videoHeight, heightMeasureSpec));
                return;
            }

            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);

            // Cross-multiplying compares the two aspect ratios without floating point, for example
            // a 1920x1080 video in a 1000x1000 space gives 1920000 > 1080000, so the else branch
            // sets height to 1000*1080/1920 = 562 after integer truncation.
            if (_videoWidth * height < width * _videoHeight)
            {
                width = height * _videoWidth / _videoHeight;
            }
            else if (_videoWidth * height > width * _videoHeight)
            {
                height = (width * _videoHeight) / _videoWidth;
            }

            // When the ratios are equal, neither branch runs and the full size from the specs is
            // kept.
            SetMeasuredDimension(width, height);
        }
    }
}
