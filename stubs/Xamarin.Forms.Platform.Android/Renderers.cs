// Stand-in for Xamarin.Forms.Platform.Android: the renderer contract, the element-to-renderer registry,
// the tracker that lays a renderer's Android view out at its element's bounds, EnsureId, the renderer
// export attribute, PlatformEffect, and the plain view the platform makes for an element that has no
// exported renderer.
using System;
using System.ComponentModel;
using Android.App;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        event EventHandler<VisualElementChangedEventArgs> ElementChanged;

        event EventHandler<PropertyChangedEventArgs> ElementPropertyChanged;

        VisualElement Element { get; }

        VisualElementTracker Tracker { get; }

        AViewGroup ViewGroup { get; }

        AView View { get; }

        SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint);

        void SetElement(VisualElement element);

        void SetLabelFor(int? id);

        void UpdateLayout();
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public class VisualElementChangedEventArgs : ElementChangedEventArgs<VisualElement>
    {
        public VisualElementChangedEventArgs(VisualElement oldElement, VisualElement newElement) : base(oldElement, newElement)
        {
        }
    }

    /// <summary>
    /// Which renderer draws an element: kept on the element as an attached property. An element with a
    /// renderer is enabled on the platform (so Xamarin.Forms lays its children out), as Android's does.
    /// </summary>
    public partial class Platform
    {
        private static readonly System.Reflection.PropertyInfo IsPlatformEnabled =
            typeof(VisualElement).GetProperty("IsPlatformEnabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        public static readonly BindableProperty RendererProperty =
            BindableProperty.CreateAttached("Renderer", typeof(IVisualElementRenderer), typeof(Platform), null,
                propertyChanged: (bindable, oldValue, newValue) => IsPlatformEnabled.SetValue(bindable, newValue != null));

        public static IVisualElementRenderer GetRenderer(VisualElement bindable) => (IVisualElementRenderer)bindable.GetValue(RendererProperty);

        public static void SetRenderer(VisualElement bindable, IVisualElementRenderer value) => bindable.SetValue(RendererProperty, value);
    }

    /// <summary>Keeps the renderer's Android view at its element's bounds (in pixels), visibility and opacity.</summary>
    public class VisualElementTracker : IDisposable
    {
        private readonly IVisualElementRenderer _renderer;
        private VisualElement _element;

        public VisualElementTracker(IVisualElementRenderer renderer)
        {
            _renderer = renderer;
            renderer.ElementChanged += OnElementChanged;
            Track(renderer.Element);
        }

        public void UpdateLayout()
        {
            if (_element == null)
            {
                return;
            }

            var density = AndroidDevice.Display.Density;
            var (left, top) = ((int)(_element.X * density), (int)(_element.Y * density));
            var (width, height) = ((int)(_element.Width * density), (int)(_element.Height * density));
            var view = _renderer.View;
            view.Measure(AView.MeasureSpec.MakeMeasureSpec(Math.Max(0, width), global::Android.Views.MeasureSpecMode.Exactly),
                AView.MeasureSpec.MakeMeasureSpec(Math.Max(0, height), global::Android.Views.MeasureSpecMode.Exactly));
            view.Layout(left, top, left + Math.Max(0, width), top + Math.Max(0, height));
        }

        public void Dispose()
        {
            _renderer.ElementChanged -= OnElementChanged;
            Track(null);
        }

        private void OnElementChanged(object sender, VisualElementChangedEventArgs e) => Track(e.NewElement);

        private void Track(VisualElement element)
        {
            if (_element != null)
            {
                _element.PropertyChanged -= OnPropertyChanged;
            }

            _element = element;
            if (element != null)
            {
                element.PropertyChanged += OnPropertyChanged;
                Platform.SetRenderer(element, _renderer);
                UpdateVisibility();
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == VisualElement.IsVisibleProperty.PropertyName || e.PropertyName == VisualElement.OpacityProperty.PropertyName)
            {
                UpdateVisibility();
            }
            else if (e.PropertyName == VisualElement.XProperty.PropertyName || e.PropertyName == VisualElement.YProperty.PropertyName
                || e.PropertyName == VisualElement.WidthProperty.PropertyName || e.PropertyName == VisualElement.HeightProperty.PropertyName)
            {
                UpdateLayout();
            }
        }

        private void UpdateVisibility()
        {
            _renderer.View.Visibility = _element.IsVisible ? global::Android.Views.ViewStates.Visible : global::Android.Views.ViewStates.Invisible;
            _renderer.View.Alpha = (float)_element.Opacity;
        }
    }

    /// <summary>An effect on the element's Android views: Container, the view that holds the element's view, and Control, its view.</summary>
    public abstract class PlatformEffect : PlatformEffect<AViewGroup, AView>
    {
    }

    /// <summary>
    /// The Android view the platform makes for an element that has no exported renderer: a group that
    /// holds its child elements' views, each laid out at its element's bounds, and gives the element's
    /// platform effects itself as container and control.
    /// </summary>
    public class ElementView : AViewGroup, IVisualElementRenderer, IEffectControlProvider
    {
        public ElementView(global::Android.Content.Context context) : base(context)
        {
        }

        public event EventHandler<VisualElementChangedEventArgs> ElementChanged;

        public event EventHandler<PropertyChangedEventArgs> ElementPropertyChanged;

        public VisualElement Element { get; private set; }

        public VisualElementTracker Tracker { get; private set; }

        public AViewGroup ViewGroup => this;

        public AView View => this;

        public SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint)
        {
            Measure(widthConstraint, heightConstraint);
            return new SizeRequest(new Size(MeasuredWidth, MeasuredHeight));
        }

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }

            Element = element;
            element.PropertyChanged += OnElementPropertyChanged;
            ElementChanged?.Invoke(this, new VisualElementChangedEventArgs(oldElement, element));
            Tracker ??= new VisualElementTracker(this);
        }

        public void SetLabelFor(int? id) => LabelFor = id ?? 0;

        public void UpdateLayout() => Tracker?.UpdateLayout();

        void IEffectControlProvider.RegisterEffect(Effect effect)
        {
            if (effect is PlatformEffect platformEffect)
            {
                platformEffect.SetContainer(this);
                platformEffect.SetControl(this);
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
            SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            for (var i = 0; i < ChildCount; i++)
            {
                (GetChildAt(i) as IVisualElementRenderer)?.UpdateLayout();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                Element.PropertyChanged -= OnElementPropertyChanged;
                Tracker?.Dispose();
                Tracker = null;
            }

            base.Dispose(disposing);
        }

        private void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) => ElementPropertyChanged?.Invoke(this, e);
    }

    public static class ViewExtensions
    {
        private static int _lastId = 0x00FFFFFF;

        /// <summary>Gives the view a generated id if it has none.</summary>
        public static void EnsureId(this AView view)
        {
            if (view.Id <= 0)
            {
                view.Id = System.Threading.Interlocked.Increment(ref _lastId);
            }
        }
    }
}

namespace Xamarin.Forms
{
    /// <summary>Exports a renderer for an element type; Forms.Init registers each one of the loaded assemblies.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}
