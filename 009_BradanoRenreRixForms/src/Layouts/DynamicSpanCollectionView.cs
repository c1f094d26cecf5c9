/*
 * Keeps a vertical grid CollectionView's column count in step with its visual parent's width: the
 * span is the width divided by MinimumItemWidth, rounded down and clamped between 1 and
 * MaxColumns. The span is recomputed when the parent is set, when either bindable property
 * changes, and on each SizeChanged of the parent, observed on the ReactiveUI main-thread
 * scheduler. Subscriptions live in one CompositeDisposable that is cleared when the view has no
 * visual parent. On iOS, pushing another page over the hosting page drops those subscriptions;
 * popping it recomputes the span and attaches them again.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.RenreRix.Forms.Extensions;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Layouts
{
    public class DynamicSpanCollectionView : CollectionView
    {
        /// <summary>
        /// With the default of 328, a container needs a width of at least 656 to show two columns.
        /// </summary>
        public static readonly BindableProperty MinimumItemWidthProperty = BindableProperty.Create(
            propertyName: "MinimumItemWidth",
            returnType: typeof(double),
            declaringType: typeof(DynamicSpanCollectionView),
            defaultValue: 328.0,
            propertyChanged: OnPropertyChanged);

        /// <summary>
        /// The default of int.MaxValue leaves the column count limited only by the width.
        /// </summary>
        public static readonly BindableProperty MaxColumnsProperty = BindableProperty.Create(
            propertyName: "MaxColumns",
            returnType: typeof(int),
            declaringType: typeof(DynamicSpanCollectionView),
            defaultValue: int.MaxValue,
            propertyChanged: OnPropertyChanged);

        /// <summary>
        /// Last width used to set the span; it starts at 0, so the first call with any other width
        /// always computes.
        /// </summary>
        double _previousContainerWidth;

        /// <summary>
        /// Clear disposes every subscription it holds but leaves the collection usable, so
        /// AttachSizeChangeHandler can add new ones later.
        /// </summary>
        readonly CompositeDisposable _disposables = new CompositeDisposable();

        public DynamicSpanCollectionView()
        {
            // Later code reads ItemsLayout as a GridItemsLayout; if a caller assigns another
            // layout type, the casts give null.
            ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical);
        }

        public GridItemsLayout GridItemsLayout => ItemsLayout as GridItemsLayout;

        public double MinimumItemWidth
        {
            get => (double) GetValue(MinimumItemWidthProperty);
            set => SetValue(MinimumItemWidthProperty, value);
        }

        public int MaxColumns
        {
            get => (int) GetValue(MaxColumnsProperty);
            set => SetValue(MaxColumnsProperty, value);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (Parent is VisualElement container)
            {
                // Sets the span from the current width straight away rather than waiting for the
                // first SizeChanged.
                UpdateColumnCount(container.Width, ItemsLayout as GridItemsLayout);
                AttachSizeChangeHandler(container);
            }
            else
            {
                // Without a visual parent, disposing the subscriptions removes the handlers from
                // the former container's events.
                _disposables.Clear();
            }
        }

        static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is DynamicSpanCollectionView collection && collection.ItemsLayout is GridItemsLayout layout)
            {
                // If collection.Parent is null then layout will be adjusted when that's set
                if (collection.Parent is VisualElement container)
                {
                    collection.UpdateColumnCount(container.Width, layout);
                }
            }
        }

        void UpdateColumnCount(double containerWidth, GridItemsLayout layout)
        {
            // The span is recomputed only when the width differs from the last one used.
            if (_previousContainerWidth == containerWidth)
            {
                return;
            }

            _previousContainerWidth = containerWidth;
            // Example: width 700 and minimum 328 give floor(2.13) = 2 columns; width 300 gives 0,
            // raised to 1; with MaxColumns 1, any width gives 1.
            layout.Span = Math.Min(MaxColumns, Math.Max(1, (int)Math.Floor(containerWidth / MinimumItemWidth)));
        }

        void AttachSizeChangeHandler(VisualElement container)
        {
            // Disposing the subscription detaches the handler from SizeChanged; ObserveOn makes
            // the Span update run on the UI thread.
            Observable.FromEventPattern(
                    h => container.SizeChanged += h,
                    h => container.SizeChanged -= h)
                .Select(_ => GridItemsLayout)
                .Where(layout => layout != null)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(layout => UpdateColumnCount(container.Width, layout))
                .DisposeWith(_disposables);

            // iOS annoyance: CollectionView screws up column spans when returning from the detail page
            // Kind of a hack, but it works
            if (Device.RuntimePlatform == Device.iOS)
            {
                ApplyIosNavigationWorkaround(container);
            }
        }

        void ApplyIosNavigationWorkaround(VisualElement container)
        {
            // The hosting page is kept so that pushes of that same page can be ignored later.
            var parentPage = this.FindParentByType<Page>();
            var navigationPage = parentPage.FindParentByType<NavigationPage>();

            if (navigationPage == null)
            {
                // No NavigationPage was found yet, so this watches the parent's Parent property
                // until the parent's own parent is a NavigationPage, then runs the workaround
                // once.
                Observable.FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                        h => (s, e) => h(e),
                        h => Parent.PropertyChanged += h,
                        h => Parent.PropertyChanged -= h)
                      .Where(e => e.PropertyName == "Parent")
                      .Select(b => Parent.Parent as NavigationPage)
                      .Where(parent => parent != null)
                      .Take(1)
                      .Subscribe(page => RunIosWorkaround(container, parentPage, page));
            }
            else
            {
                RunIosWorkaround(container, parentPage, navigationPage);
            }
        }

        void RunIosWorkaround(VisualElement container, Page parentPage, NavigationPage navigationPage)
        {
            // Fires on the first push of a page other than the hosting page.
            Observable.FromEvent<EventHandler<NavigationEventArgs>, NavigationEventArgs>(
                    h => new EventHandler<NavigationEventArgs>((s, e) => h(e)),
                    h => navigationPage.Pushed += h,
                    h => navigationPage.Pushed -= h)
                .Select(args => args.Page)
                .Where(newTopPage => newTopPage != parentPage)
                .Take(1)
                .Subscribe(newTopPage =>
                {
                    // While covered, the size and push subscriptions are disposed, so this view
                    // ignores size changes.
                    _disposables.Clear();

                    // Waits for the page that covered this view to be popped, which brings the
                    // hosting page back to the top.
                    Observable.FromEvent<EventHandler<NavigationEventArgs>, NavigationEventArgs>(
                            h => new EventHandler<NavigationEventArgs>((s, e) => h(e)),
                            h => navigationPage.Popped += h,
                            h => navigationPage.Popped -= h)
                        .Select(args => args.Page)
                        .Where(poppedPage => poppedPage == newTopPage)
                        .Take(1)
                        .Subscribe(__ =>
                        {
                            // The width is read again from Parent at this point;
                            // AttachSizeChangeHandler then re-arms the push watch for the next
                            // navigation.
                            UpdateColumnCount(
                                ((VisualElement)Parent).Width,
                                                  GridItemsLayout);
                            AttachSizeChangeHandler(container);
                        })
                        .DisposeWith(_disposables);
                })
                .DisposeWith(_disposables);
        }
    }
}
