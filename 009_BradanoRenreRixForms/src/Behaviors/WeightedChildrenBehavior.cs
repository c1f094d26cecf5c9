/*
 * Gives each child of a StackLayout a share of the layout's width or height, in proportion to the
 * child's attached Weight. When attached, it subscribes to the layout's child-added, child-removed
 * and property-changed events. On those events it recomputes WidthRequest or HeightRequest for
 * every child. When the layout's orientation differs from WhenOrientationIs, or its size along
 * that axis exceeds MaxWeightedSize, it stops setting requests. From then on, each property change
 * on the layout clears the requests it had written. Detaching disposes all subscriptions together.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Behaviors
{
    public class WeightedChildrenBehavior : Behavior<StackLayout>
    {
        public const string WeightPropertyName = "Weight";

        /// <summary>
        /// The default of 0.0 matters while the behavior is active: a child without a Weight gets
        /// totalWeight / 0 = infinity, so its request becomes width / infinity = 0.
        /// </summary>
        public static readonly BindableProperty WeightProperty =
            BindableProperty.CreateAttached(
                WeightPropertyName,
                typeof(double),
                typeof(BindableObject),
                defaultValue: 0.0);

        /// <summary>
        /// Holds the four event subscriptions created in OnAttachedTo, so that OnDetachingFrom can
        /// remove them in a single Dispose call.
        /// </summary>
        private CompositeDisposable _sizeChangeDisposables;
        /// <summary>
        /// Compared with the layout's actual Width or Height, not its requests; the default of
        /// infinity means weighting is never switched off by size.
        /// </summary>
        public double MaxWeightedSize { get; set; } = double.PositiveInfinity;
        /// <summary>
        /// Set by the user and never summed from the children. Two weight-1 children with
        /// TotalWeight 3 get a third of the space each, leaving a third unfilled.
        /// </summary>
        public double TotalWeight { get; set; }
        public StackOrientation WhenOrientationIs { get; set; }

        public static double GetWeight(BindableObject bindable)
        {
            return (double)bindable.GetValue(WeightProperty);
        }

        public static void SetWeight(BindableObject bindable, double value)
        {
            bindable.SetValue(WeightProperty, value);
        }

        protected override void OnAttachedTo(StackLayout layout)
        {
            // The first three streams re-run the split when children change or when size,
            // orientation or spacing change; the fourth clears requests on any layout property
            // change once EnableBehavior is false.
            _sizeChangeDisposables = new CompositeDisposable(
                Observable
                    .FromEvent<EventHandler<ElementEventArgs>, ElementEventArgs>(
                        handler =>
                            (s, e) => handler(e),
                        handler => ((Element)layout).ChildAdded += handler,
                        handler => ((Element)layout).ChildAdded -= handler)
                    .Subscribe(e => UpdateLayout(layout)),
                Observable
                    .FromEvent<EventHandler<ElementEventArgs>, ElementEventArgs>(
                        handler =>
                            (s, e) => handler(e),
                        handler => ((Element)layout).ChildRemoved += handler,
                        handler => ((Element)layout).ChildRemoved -= handler)
                    .Subscribe(e => UpdateLayout(layout)),
                Observable
                    .FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                        handler =>
                            (s, e) => handler(e),
                        handler => ((BindableObject)layout).PropertyChanged += handler,
                        handler => ((BindableObject)layout).PropertyChanged -= handler)
                    .Where(e => e.PropertyName == "Width" || e.PropertyName == "Height" || e.PropertyName == "Orientation" || e.PropertyName == "Spacing")
                    .Subscribe(e => UpdateLayout(layout)),
                Observable
                    .FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                        handler =>
                            (s, e) => handler(e),
                        handler => ((BindableObject)layout).PropertyChanged += handler,
                        handler => ((BindableObject)layout).PropertyChanged -= handler)
                    .Where(e => !EnableBehavior(layout))
                    .Subscribe(e => OnOrientationReset(layout)));
            // Applies the split once right away, so children are sized without waiting for the
            // first event.
            UpdateLayout(layout);
            base.OnAttachedTo(layout);
        }

        protected override void OnDetachingFrom(StackLayout layout)
        {
            // The null check covers a detach that happens without a prior attach.
            _sizeChangeDisposables?.Dispose();
            base.OnDetachingFrom(layout);
        }

        /// <summary>
        /// Weighting needs both conditions: the matching orientation and a size along that axis no
        /// larger than MaxWeightedSize.
        /// </summary>
        private bool EnableBehavior(StackLayout layout) =>
            layout.Orientation == WhenOrientationIs && GetSizeRequestByOrientation(layout) <= MaxWeightedSize;

        private double GetSizeRequestByOrientation(StackLayout layout) =>
            layout.Orientation == StackOrientation.Horizontal ? layout.Width : layout.Height;

        private void UpdateLayout(StackLayout layout)
        {
            // When disabled, this method does nothing; removing stale requests is left to
            // OnOrientationReset through the fourth subscription.
            if (EnableBehavior(layout))
            {
                switch (layout.Orientation)
                {
                    case StackOrientation.Vertical:
                        OnLayoutHeightChanged(layout);
                        break;
                    case StackOrientation.Horizontal:
                        OnLayoutWidthChanged(layout);
                        break;
                }
            }
        }

        /// <summary>
        /// Example: Width 300, Spacing 10 between two children and no margin or padding leave 290.
        /// With TotalWeight 3, a weight-1 child requests 290 / (3 / 1), about 96.7.
        /// </summary>
        private void OnLayoutWidthChanged(StackLayout layout)
        {
            var totalWeight = TotalWeight;
            var width = layout.Width - layout.Spacing * (layout.Children.Count - 1) - layout.Margin.HorizontalThickness - layout.Padding.HorizontalThickness;

            foreach (var child in layout.Children)
            {
                var weight = (double)child.GetValue(WeightProperty);
                // Dividing by totalWeight / weight equals width * weight / totalWeight; for
                // example, 290 * 2 / 4 = 145.
                child.WidthRequest = width / (totalWeight / weight);
            }
        }

        /// <summary>
        /// Same split as the width case, using Height minus the spacing between the children and
        /// vertical padding.
        /// </summary>
        private void OnLayoutHeightChanged(StackLayout layout)
        {
            var totalWeight = TotalWeight;
            var height = layout.Height - layout.Spacing * (layout.Children.Count - 1) - layout.Padding.VerticalThickness;

            foreach (var child in layout.Children)
            {
                var weight = (double)child.GetValue(WeightProperty);
                child.HeightRequest = height / (totalWeight / weight);
            }
        }

        private void OnOrientationReset(StackLayout layout)
        {
            foreach (var child in layout.Children)
            {
                // The property is chosen from WhenOrientationIs, not from the current orientation,
                // because that is the axis along which requests were written. ClearValue hands
                // each child back its own or default request.
                var bindableProperty = WhenOrientationIs == StackOrientation.Horizontal
                    ? VisualElement.WidthRequestProperty
                    : VisualElement.HeightRequestProperty;
                child.ClearValue(bindableProperty);
            }
        }
    }
}
