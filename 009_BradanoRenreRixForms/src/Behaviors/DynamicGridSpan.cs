using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.RenreRix.Forms.Extensions;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Behaviors
{
    /// <summary>
    /// Sets the Span of the attached CollectionView's GridItemsLayout from the width of the view's
    /// parent. Column updates are held back while another page covers this one in a NavigationPage.
    /// </summary>
    public sealed class DynamicGridSpan : Behavior<CollectionView>
    {
        /// <summary>
        /// The width below which one more column would not fit. Changing it recounts columns at
        /// once.
        /// </summary>
        public static readonly BindableProperty MinimumItemWidthProperty =
            BindableProperty.Create(nameof(MinimumItemWidth), typeof(double), typeof(DynamicGridSpan), 328.0,
                BindingMode.TwoWay, propertyChanged: OnPropertyChanged);
        public static readonly BindableProperty MaxColumnsProperty =
            BindableProperty.Create(nameof(MaxColumns), typeof(int), typeof(DynamicGridSpan), Int32.MaxValue,
               BindingMode.TwoWay, propertyChanged: OnPropertyChanged);

        private CollectionView _view;
        private CompositeDisposable _disposables = new CompositeDisposable();
        private double _previousContainerWidth;

        public double MinimumItemWidth
        {
            get => (double)base.GetValue(MinimumItemWidthProperty);
            set => base.SetValue(MinimumItemWidthProperty, value);
        }
        public int MaxColumns
        {
            get => (int)base.GetValue(MaxColumnsProperty);
            set => base.SetValue(MaxColumnsProperty, value);
        }

        protected override void OnAttachedTo(CollectionView view)
        {
            base.OnAttachedTo(view);
            _view = view;

            if (Application.Current.MainPage == null)
            {
                // Wait for attached to the root element
                // This can happen when using FakeNavigation
                CreateParentChangedObservable(view).Subscribe(parent =>
                {
                    AttachSizeChangeHandler(view, parent);
                });
            }
            else
            {
                // This happens on all other situations, "Device.PortraitMode" stops
                // being called with the correct size when rotating to landscape mode.
                CreateAttachedToRootObservable(view).Subscribe(root =>
                {
                    // Sets columns at once from the first measured width, before any SizeChanged
                    // event arrives.
                    UpdateColumnCount(root.Width, view.ItemsLayout as GridItemsLayout);
                    AttachSizeChangeHandler(view, (VisualElement)view.Parent);
                });
            }
        }

        protected override void OnDetachingFrom(CollectionView view)
        {
            base.OnDetachingFrom(view);
            // Disposes the size and navigation subscriptions gathered in _disposables.
            _disposables?.Dispose();
        }

        private static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is DynamicGridSpan dynamicGridSpan)
            {
                if (dynamicGridSpan._view?.ItemsLayout is GridItemsLayout gridLayout)
                {
                    if (dynamicGridSpan._view.Parent is VisualElement container)
                    {
                        // NaN never compares equal, so the width check in UpdateColumnCount cannot
                        // skip this forced recount.
                        dynamicGridSpan._previousContainerWidth = double.NaN;
                        dynamicGridSpan.UpdateColumnCount(container.Width, gridLayout);
                    }
                }
            }
        }

        private static IObservable<VisualElement> CreateAttachedToRootObservable(VisualElement child)
        {
            // A Width above -1 means the element has been laid out. The main page ends the walk
            // even without a size.
            if (child.Width > -1 || child == Application.Current.MainPage)
            {
                return Observable.Return(child);
            }
            else if (child.Parent is VisualElement parent && parent.Width > -1)
            {
                return Observable.Return(parent);
            }

            // Waits for a parent to be assigned and then repeats the check one level up. It
            // completes after the first element with a width.
            return CreateParentChangedObservable(child).SelectMany(parent => CreateAttachedToRootObservable(parent)).Take(1);
        }

        private static IObservable<VisualElement> CreateParentChangedObservable(VisualElement child)
        {
            // Emits the first non-null parent only and then completes.
            return Observable.FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                                    h => (s, e) => h(e),
                                    h => child.PropertyChanged += h,
                                    h => child.PropertyChanged -= h)
                              .Where(e => e.PropertyName == "Parent")
                              .Select(_ => child.Parent as VisualElement)
                              .Where(parent => parent != null)
                              .Take(1);
        }

        private void UpdateColumnCount(double containerWidth, GridItemsLayout layout)
        {
            // Repeated SizeChanged events with the same width leave Span untouched.
            if (_previousContainerWidth == containerWidth) return;
            _previousContainerWidth = containerWidth;

            // For example, a width of 1000 and a minimum of 328 gives floor(3.05) = 3 columns. A
            // width below the minimum gives 0, which is raised to 1, so the span is never below
            // one. MaxColumns then caps the result.
            layout.Span = Math.Min(MaxColumns, Math.Max(1, (int)Math.Floor(containerWidth / MinimumItemWidth)));
        }

        private void AttachSizeChangeHandler(CollectionView view, VisualElement container)
        {
            // Prevent size change if we are inside a navigation page (mainly for tablets)
            // Only track pop changes if there are any size changes
            //
            // Note the sequence of events when a user selects an item from collection and navigates
            // to another page:
            // 1. The user selects a collection view item, triggering a navigation event.
            // 2. The change in layout triggers the layout size change event, prompting us to
            //    re-evaluate our column count.
            // 3. Since we're navigating, set our column "lock" to true.
            // 4. To prevent inappropriate updates to the column count when (1) the page has a new
            //    measurements and (2) we haven't returned to the page yet, we wait until the user
            //    navigates to a new page, pops back to this page, and then measurement information
            //    is available before re-assessing column count and updating the layout.
            var navPage = container.FindParentByType<NavigationPage>();
            // StartWith(true) treats the page as visible when attached. Replay(1).AutoConnect(1)
            // shares one Pushed/Popped subscription and hands the latest visibility to each later
            // size change. It stays connected once the first subscriber arrives, until _disposables
            // is cleared or disposed.
            var isShowing = navPage == null ?
                Observable.Return(true) :
                Observable.FromEventPattern<NavigationEventArgs>(h => navPage.Popped += h, h => navPage.Popped -= h)
                    .Merge(Observable.FromEventPattern<NavigationEventArgs>(h => navPage.Pushed += h, h => navPage.Pushed -= h))
                    .Select(_ => container.FindParentByType<Page>() == navPage.CurrentPage)
                    .StartWith(true)
                    .Replay(1)
                    .AutoConnect(1, connection => connection.DisposeWith(_disposables));

            // Each size change waits for the page to be showing. Take(1) makes it apply at most
            // one update, using the container width at that moment.
            Observable.FromEventPattern(h => container.SizeChanged += h, h => container.SizeChanged -= h)
                      .Select(_ => view.ItemsLayout as GridItemsLayout)
                      .Where(layout => layout != null)
                      .SelectMany(layout =>
                          isShowing
                            .Where(showing => showing)
                            .Take(1)
                            .Select(_ => layout))
                      .ObserveOn(RxApp.MainThreadScheduler)
                      .Subscribe(layout =>
                      {
                          UpdateColumnCount(container.Width, layout);
                      }).DisposeWith(_disposables);

            if (Device.RuntimePlatform == "iOS")
            {
                ApplyIosNavigationWorkaround(view, container);
            }
        }

        private void ApplyIosNavigationWorkaround(CollectionView view, VisualElement container)
        {
            // https://bugzilla.xamarin.com/show_bug.cgi?id=52149
            var parentPage = view.FindParentByType<Page>();
            var parentNavigationPage = parentPage.FindParentByType<NavigationPage>();
            if (parentNavigationPage == null)
            {
                // The page is not yet inside a NavigationPage, so this waits for it to get a
                // NavigationPage as its parent.
                CreateParentChangedObservable(parentPage)
                    .Select(parent => parent as NavigationPage)
                    .Where(page => page != null)
                    .Subscribe(SubscribeToNavigationPopped);
            }
            else
            {
                SubscribeToNavigationPopped(parentNavigationPage);
            }

            void SubscribeToNavigationPopped(NavigationPage navigationPage)
            {
                // On iOS, the size is not updated correctly if we are in a navigation page and we pop a page
                Observable.FromEvent<EventHandler<NavigationEventArgs>, NavigationEventArgs>(
                                h => (s, e) => h(e),
                                h => navigationPage.Pushed += h,
                                h => navigationPage.Pushed -= h)
                          .Select(args => args.Page)
                          .Where(newTopPage => newTopPage != parentPage)
                          .Take(1)
                          .Subscribe(newTopPage =>
                          {
                              // Clear runs before the Popped subscription below is added, so that
                              // subscription survives. Clear also keeps the composite usable,
                              // whereas Dispose would not.
                              _disposables.Clear(); // Navigated to a different page, do not update size

                              Observable.FromEvent<EventHandler<NavigationEventArgs>, NavigationEventArgs>(
                                              h => (s, e) => h(e),
                                              h => navigationPage.Popped += h,
                                              h => navigationPage.Popped -= h)
                                        .Select(args => args.Page)
                                        .Where(poppedPage => poppedPage == newTopPage)
                                        .Take(1)
                                        .Subscribe(_ =>
                                        {
                                            UpdateColumnCount(((VisualElement)view.Parent).Width, view.ItemsLayout as GridItemsLayout);
                                            // Reattaching also calls ApplyIosNavigationWorkaround
                                            // again, which re-arms the Pushed watch for the next
                                            // navigation.
                                            AttachSizeChangeHandler(view, container);
                                        }).DisposeWith(_disposables);
                          }).DisposeWith(_disposables);
            }
        }
    }
}
