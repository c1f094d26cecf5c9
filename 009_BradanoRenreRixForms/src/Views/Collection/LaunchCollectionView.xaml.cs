/*
 * Sets this collection view's outer margin from the column count (span) of its items layout, with
 * values chosen per platform. Span changes and ItemsSource replacement both lead to UpdateMargins.
 */
using System;
using System.Reactive.Linq;
using Bradano.RenreRix.Forms.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace Bradano.RenreRix.Forms.Views.Collection
{
    public partial class LaunchCollectionView : Bradano.RenreRix.Forms.Layouts.DynamicSpanCollectionView
    {
        /// <summary>
        /// Side margins: a narrow one when a single column fills the width, a wider one when span
        /// exceeds one.
        /// </summary>
        private const double SingleColumnMargin = 7d;
        private const double MultiColumnMargin = 24d;
        private const double TopSpacerHeight = 24d;
        public LaunchCollectionView()
        {
            InitializeComponent();
            // Span changes are observed on the main-thread scheduler because UpdateMargins sets
            // Margin, a UI property.
            this.CollectionItemsLayout.SpanChangedEvents().ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).Subscribe(span =>
            {
                UpdateMargins(span);
            });
        }
        protected override void OnPropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // A new ItemsSource re-applies margins using the layout's current Span.
            if (propertyName == "ItemsSource")
            {
                UpdateMargins(CollectionItemsLayout.Span);
            }
        }
        void UpdateMargins(int span)
        {
            // Platforms not listed below leave Margin unchanged.
            switch (Xamarin.Forms.Device.RuntimePlatform)
            {
                case Device.Android:
                    // Example: span 3 gives 24 left and right with zero top; span 1 gives 7 on
                    // each side and a top of -17.
                    Margin = span > 1
                        ? new Thickness(MultiColumnMargin, 0)
                        : new Thickness(SingleColumnMargin, -17, SingleColumnMargin, 0);
                    break;
                case Device.iOS:
                    Margin = span > 1
                        ? new Thickness(MultiColumnMargin, 0)
                        : new Thickness(SingleColumnMargin, -17, SingleColumnMargin, 0);
                    break;
                // UWP uses larger negative top offsets for both layouts.
                case Device.UWP:
                    Margin = span > 1
                        ? new Thickness(MultiColumnMargin, -48, MultiColumnMargin, 0)
                        : new Thickness(SingleColumnMargin, -63, SingleColumnMargin, 0);
                    break;
            }
        }
    }
}
