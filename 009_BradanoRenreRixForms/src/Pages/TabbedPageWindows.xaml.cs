using System;
using System.Reactive.Linq;
using Bradano.RenreRix.App;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using static Xamarin.Forms.PlatformConfiguration.WindowsSpecific.Page;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages
{
    public partial class TabbedPageWindows : FlyoutPage
    {
        public static readonly BindableProperty CompactSizeThresholdProperty = BindableProperty.Create(nameof(CompactModeThresholdWidth), typeof(double), typeof(TabbedPageWindows), 640.0);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(ITabItemViewModel), typeof(TabbedPageWindows), null, propertyChanged: OnSelectedItemChanged);
        public static readonly BindableProperty TabBarDarkModeProperty = BindableProperty.Create(nameof(TabBarDarkMode), typeof(bool), typeof(TabbedPageWindows), false, propertyChanged: OnTabBarDarkModeChanged);

        public TabbedPageWindows(ITabbedNavigationViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;

            viewModel.SelectedTabChangedProgrammatically
                     .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                     .Subscribe(newTab =>
                     {
                         var originalItem = Menu.SelectedItem;

                         OnMenuItemTapped(this, new ItemTappedEventArgs(null, newTab, viewModel.ChildViewModels.IndexOf(newTab)));
                         OnSelectedItemChanged(this, originalItem, newTab);
                         Menu.SelectedItem = newTab;
                     });

            // If this page is created (?) after the initial load, then the tabs haven't been loaded and the SelectedItem is the initial screen
            // (or null) instead of the persisted tab. So am manually setting this pane to open.
            SelectedItem = viewModel.SelectedChild;

            // This has to be _after_ the SelectedItem gets set (above) because this event gets fired when SelectedMenu.SelectedItem gets set (in the above OnSelectedItemChanged()).
            Menu.ItemTapped += OnMenuItemTapped;

            On<Windows>().SetToolbarDynamicOverflowEnabled(false);
        }

        public Page CurrentPage => Detail;
        public ListView MenuControl => Menu;
        public double MasterPaneWidth { get; set; }

        public bool IsCompactMode { get; set; }

        public double CompactModeThresholdWidth
        {
            get => (double)GetValue(CompactSizeThresholdProperty);
            set => SetValue(CompactSizeThresholdProperty, value);
        }

        public ITabItemViewModel SelectedItem
        {
            get => (ITabItemViewModel)GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public bool TabBarDarkMode
        {
            get => (bool)GetValue(TabBarDarkModeProperty);
            set => SetValue(TabBarDarkModeProperty, value);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsPresented = false;

            if (BindingContext is ITabbedNavigationViewModel viewModel)
            {
                Menu.SelectedItem = SelectedItem = viewModel.SelectedChild;
            }
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (oldValue is ITabItemViewModel oldTab)
            {
                var originalNavPage = oldTab.Content;
                oldTab.IsSelected = false;
                originalNavPage.IsVisible = false;
            }

            if (newValue is ITabItemViewModel newTab)
            {
                var newNavPage = newTab.Content;
                newTab.IsSelected = true;
                newNavPage.IsVisible = true;
                var newItemPage = (TabbedPageWindows) bindable;
                ((ITabbedNavigationViewModel) newItemPage.BindingContext).SelectedChild = newTab;
                newItemPage.Detail = newNavPage;
            }
        }

        private static void OnTabBarDarkModeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue is bool isDarkMode)
            {
                if (bindable.BindingContext is ITabbedNavigationViewModel viewModel)
                {
                    foreach (var tab in viewModel.ChildViewModels)
                    {
                        tab.SetDarkMode(isDarkMode);
                    }
                }
            }
        }

        private async void OnMenuItemTapped(object sender, ItemTappedEventArgs e)
        {
            IsPresented = false;

            if (e.Item is ITabItemViewModel item)
            {
                if (item == SelectedItem)
                {
                    await CurrentPage.Navigation.PopToRootAsync();
                }
                SelectedItem = item;
            }
        }
    }
}
