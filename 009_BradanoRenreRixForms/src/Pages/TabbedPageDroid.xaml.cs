/*
 * Hosts one tab page per child view model and keeps tab selection in step both ways. User tab
 * changes update the view model's position and selection flags. Programmatic selection from the
 * view model sets CurrentPage on the main thread. Only the current child page is left visible.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using System;
using System.Linq;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using System.Reactive.Linq;
using ReactiveUI;

namespace Bradano.RenreRix.Forms.Pages
{
    public partial class TabbedPageDroid
    {
        public static readonly BindableProperty TabBarOverlaidProperty = BindableProperty.Create("TabBarOverlaid", typeof(bool), typeof(TabbedPageDroid), false, BindingMode.TwoWay, validateValue: null, propertyChanged: null, propertyChanging: null, coerceValue: null, defaultValueCreator: null);

        public bool TabBarOverlaid
        {
            get => (bool)GetValue(TabBarOverlaidProperty);
            set { SetValue(TabBarOverlaidProperty, value); }
        }

        /// <summary>
        /// Defaults to true, unlike TabBarOverlaid.
        /// </summary>
        public static readonly BindableProperty TabBarVisibleProperty = BindableProperty.Create("TabBarVisible", typeof(bool), typeof(TabbedPageDroid), true, BindingMode.TwoWay, validateValue: null, propertyChanged: null, propertyChanging: null, coerceValue: null, defaultValueCreator: null);

        public bool TabBarVisible
        {
            get => (bool)GetValue(TabBarVisibleProperty);
            set { SetValue(TabBarVisibleProperty, value); }
        }

        public TabbedPageDroid(ITabbedNavigationViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            // Pages are added in ChildViewModels order, so a page's index in Children is the
            // position written back in OnCurrentPageChanged.
            viewModel.ChildViewModels.ForEach(vm => Children.Add((Page)vm.Content));

            // CurrentPage is set on the main-thread scheduler. The final call invokes only the
            // base handler, not this class's override.
            viewModel.SelectedTabChangedProgrammatically
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(newTab => Children[Children.IndexOf((Page)newTab.Content)])
                .Do(currentPage => CurrentPage = currentPage)
                .Subscribe(_ => base.OnCurrentPageChanged());

        }
        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            // The cast throws if BindingContext has been replaced with an object that is not an
            // ITabbedNavigationViewModel.
            var viewModel = (ITabbedNavigationViewModel)BindingContext;

            viewModel.CurrentPosition = Children.IndexOf(CurrentPage);
            // Clearing every flag first leaves SelectedChild as the one marked selected.
            viewModel.ChildViewModels.ForEach(vm => vm.IsSelected = false);
            viewModel.SelectedChild.IsSelected = true;

            // For example, with three tabs and index 1 current, pages 0 and 2 get IsVisible false.
            foreach (var page in Children)
            {
                page.IsVisible = page == CurrentPage;
            }
        }
    }
}
