using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using FFImageLoading;
using ReactiveUI;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Player.Markers;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Player
{
    public partial class ImageMarkerView : Grid
    {
        /// <summary>
        /// ReplaySubject of one keeps only the latest value, so whichever of aspect or width
        /// arrives second still sees the first.
        /// </summary>
        readonly ReplaySubject<double> _imageAspect = new ReplaySubject<double>(1);
        readonly ReplaySubject<double> _viewWidth = new ReplaySubject<double>(1);


        public ImageMarkerView()
        {
            InitializeComponent();

            // This combined observable ensures we do not set the height of the image until we know the image aspect
            // ratio and the width of the view that will contain the image
            _imageAspect
                .CombineLatest(_viewWidth, (aspect, width) => (aspect: aspect, width: width))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(viewSizeInfo =>
                {
                    // Aspect is width over height, so a 2.0 image in a 300 wide view gets a height
                    // of 150.
                    var height = viewSizeInfo.width/viewSizeInfo.aspect;
                    this.HeightRequest = height;
                });
        }

        /// <summary>
        /// Width can be reported as zero or negative before layout, so only positive widths feed
        /// the height calculation.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width > 0)
            {
                _viewWidth.OnNext(width);
            }
        }

        /// <summary>
        /// Each new binding context loads its image, and its aspect together with the latest
        /// width sets the height again.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is IMediaMarkerViewModel vm)
            {
                if (vm.ImagePath != null)
                {
                    // IMPORTANT: We must call .Preload(), without it we are unable to get the aspect ratio and get an 
                    // error later on when loading into the view. For some reason this cannot be done with the Path
                    // given from the FilePath given (October 2018)
                    ImageService.Instance.LoadFile(vm.ImagePath)
                        .Success((info, result) => _imageAspect.OnNext(((double)info.OriginalWidth) / info.OriginalHeight))
                        .Preload();
                }
            }
        }

        /// <summary>
        /// Runs alongside GoToMarker on the same tap, so a tap both toggles selection and
        /// jumps to the marker.
        /// </summary>
        void OnMarkerTapped(object sender, EventArgs e)
        {
            if (this.BindingContext is IMediaMarkerViewModel vm)
            {
                vm.ToggleSelected();
            }
        }
    }
}
