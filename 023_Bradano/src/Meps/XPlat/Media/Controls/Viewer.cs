/*
 * An Android FrameLayout that shows a zoomable image with an optional caption, keeping its state
 * in a ViewerViewModel it creates itself. The public properties and observables forward straight
 * to that view model, so they throw a NullReferenceException if ViewModel is later set to null.
 * Once the view is activated, ReactiveUI bindings push the zoom limits and zoom level to the image
 * view, reload the image when Source changes, and report taps as Clicked events. Glide loads the
 * image, and its listener sets SourceState to Error or Ready.
 */
namespace Bradano.Meps.XPlat.Media.Controls;

using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;

using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using Glide = Bumptech.Glide.Glide;
using Models = Bradano.Meps.XPlat.Media.Models;
using Listeners = Bradano.Meps.XPlat.Media.Listeners;

using ReactiveUI;

public class Viewer
    : FrameLayout
    , IViewFor<ViewerViewModel>
    , Models.IViewer
{
    private ZoomImageView? _imageView = default;
    private TextView? _captionLabel = default;

    public Viewer(
        IntPtr handle,
        JniHandleOwnership transfer)
        : base(handle, transfer)
    {
        // Runs Init with no attributes, so a view wrapped from an existing Java handle still
        // inflates its layout and gets a view model.
        Init(attrs: null);
    }

    public Viewer(Context context)
        : this(context, attrs: null)
    {
    }

    public Viewer(
        Context context,
        IAttributeSet? attrs)
        : this(context, attrs, defStyleAttr: 0)
    {
    }

    public Viewer(
        Context context,
        IAttributeSet? attrs,
        int defStyleAttr)
        : base(context, attrs, defStyleAttr)
    {
        Init(attrs);
    }

    public ViewerViewModel? ViewModel { get; set; }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (ViewerViewModel?)value;
    }

    public Models.ImageSource? Source
    {
        get => ViewModel!.Source;
        set => ViewModel!.Source = value;
    }

    public double MinimumZoom
    {
        get => ViewModel!.MinimumZoom;
        set => ViewModel!.MinimumZoom = value;
    }

    public double MaximumZoom
    {
        get => ViewModel!.MaximumZoom;
        set => ViewModel!.MaximumZoom = value;
    }

    public double Zoom
    {
        get => ViewModel!.Zoom;
        set => ViewModel!.Zoom = value;
    }

    public IObservable<Models.ImageSource?> SourceChanged => ViewModel!.SourceChanged;

    public IObservable<Models.SourceState> SourceStateChanged => ViewModel!.SourceStateChanged;

    public IObservable<Models.ViewerEvent> ViewerEvents => ViewModel!.ViewerEvents;

    private void Init(IAttributeSet? attrs)
    {
        // Inflating must come first, because both child views are looked up by id inside
        // viewer_layout.
        Inflate(Context, Resource.Layout.viewer_layout, this);

        _imageView = (ZoomImageView)FindViewById(Resource.Id.imageView)!;
        _imageView.SetScaleType(ImageView.ScaleType.FitCenter);

        _captionLabel = (TextView)FindViewById(Resource.Id.captionLabel)!;

        // The view model is created before WhenActivated so the WhenAnyValue chains below have a
        // model to observe.
        ViewModel = new ViewerViewModel();

        this.WhenActivated(
            disposable =>
            {
                // WhenAnyValue emits the current value on subscription, so LoadSource also runs
                // once on activation; a null Source just returns.
                this.WhenAnyValue(q => q.ViewModel.Source)
                    .Subscribe(q => LoadSource())
                    .DisposeWith(disposable);

                this.WhenAnyValue(q => q.ViewModel.MinimumZoom)
                    .Subscribe(zoom => _imageView.MinScale = (float)zoom)
                    .DisposeWith(disposable);

                this.WhenAnyValue(q => q.ViewModel.MaximumZoom)
                    .Subscribe(zoom => _imageView.MaxScale = (float)zoom)
                    .DisposeWith(disposable);

                this.WhenAnyValue(q => q.ViewModel.Zoom)
                    .Subscribe(zoom => _imageView.Zoom((float)zoom, 0f, 0f))
                    .DisposeWith(disposable);

                _imageView.Tapped
                    .Subscribe(e => ViewModel.OnViewerEvent(Models.ViewerEvent.Clicked))
                    .DisposeWith(disposable);
            });
    }

    private void LoadSource()
    {
        if (ViewModel!.Source is null)
        {
            return;
        }

        // A drawable that is already present means an earlier image was shown, so the viewer state
        // is reset first; the first load skips this.
        if (_imageView!.Drawable is not null)
        {
            ViewModel.ResetViewerState();
        }

        var source = ViewModel!.Source;

        // Glide loads asynchronously, so SourceState changes later in the listener callbacks, not
        // when this method returns.
        Glide.With(this)
             .Load(source.Path)
             .AddListener(
                 new Listeners.RequestListenerCallback(
                     ex => ViewModel!.SourceState = Models.SourceState.Error,
                     obj => ViewModel!.SourceState = Models.SourceState.Ready))
             .Into(_imageView!);

        if (!String.IsNullOrEmpty(source.Caption))
        {
            _captionLabel!.Text = source.Caption;
            _captionLabel!.Visibility = ViewStates.Visible;
        }
        else
        {
            _captionLabel!.Text = String.Empty;
            // Invisible keeps the caption's layout space, unlike Gone.
            _captionLabel!.Visibility = ViewStates.Invisible;
        }
    }
}
