using System;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.RenreRix.App;
using Bradano.RenreRix.Forms.Extensions;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Collection
{
    /// <summary>
    /// Contains the logic for updating the layout of the grid to accomodate different
    /// platforms and screen sizes.
    /// </summary>
    public partial class LibraryCollectionView
    {
        private const double SingleColumnHorizontalMargin = 7.0;
        private const double MultiColumnHorizontalMargin = 24.0;
        private const double GroupHeaderHeight = 36.0;

        /// <summary>
        /// Initializes a new instance of <see cref="LibraryCollectionView"/>
        /// </summary>
        public LibraryCollectionView()
        {
            InitializeComponent();
            
            // Each change of either the items or the span recalculates margins using the current
            // value of the other.
            var hideFirstHeader = this.ObservableForProperty(view => view.ItemsSource)
                .Select(
                    change =>
                    {
                        var groups = change.Value as System.Collections.Generic.IEnumerable<IListGroup>;
                        // A null or non-group source, or a blank first title, counts as an
                        // untitled first group.
                        return groups == null || String.IsNullOrWhiteSpace(groups.FirstOrDefault()?.Title);
                    }
                ).DistinctUntilChanged().Replay(1);
            // Connecting at once makes the replay hot from construction, so the span branch's
            // Take(1) always gets the latest hide flag instead of waiting for a new ItemsSource.
            hideFirstHeader.Connect();
            
            // See UpdateMargins(bool, int) for information on why we subscribe this way.
            hideFirstHeader.Select(hide => (hide, CollectionItemsLayout.Span))
                .Merge(
                    CollectionItemsLayout.SpanChangedEvents()
                        .StartWith(CollectionItemsLayout.Span)
                        .DistinctUntilChanged()
                        .SelectMany(span => hideFirstHeader.Take(1).Select(hide => (hide, span))))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(args => UpdateMargins(args.Item1, args.Item2));
        }

        private void UpdateMargins(bool hideFirstHeader, int span)
        {
            // On some devices, (iOS at minimum), when simultaneously updating the span
            // and the margins, weird rendering things can happen. This allows us to update both in the
            // render cycle.
            var margin = span > 1 ? MultiColumnHorizontalMargin : SingleColumnHorizontalMargin;
            Margin = new Thickness(margin, CalculateTopMargin(margin, hideFirstHeader), margin, 0);
            if (Device.RuntimePlatform == Device.UWP) // Update padding on header for WinUI List
            {
                // The UWP list gets a spacer header the height of the margin; null removes it when
                // the first title is shown.
                Header = hideFirstHeader
                    ? new BoxView { HeightRequest = margin }
                    : null;
            }
        }

        private double CalculateTopMargin(double horizontalMargin, bool firstGroupTitleEmpty)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android when firstGroupTitleEmpty:
                    // Pulls the view up over the blank first header, e.g. one column gives -(36 -
                    // 7 + 12) = -41, several columns give -(36 - 24 + 12) = -24.
                    return -(GroupHeaderHeight - horizontalMargin + 12);
                case Device.iOS when firstGroupTitleEmpty:
                    return -(GroupHeaderHeight - horizontalMargin + 12);
                case Device.UWP:
                    // On UWP the offset is fixed and ignores the horizontal margin.
                    return firstGroupTitleEmpty ? -65 : 0;
                default:
                    return 0;
            }
        }
    }
}
