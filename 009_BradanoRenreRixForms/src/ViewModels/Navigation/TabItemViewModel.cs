/*
 * View model for one navigation tab. It keeps the tab's title and four icon variants, and exposes
 * CurrentIcon, which is re-derived whenever selection or dark mode changes. The tab's content is a
 * NavigationPage wrapping a page from the supplied factory, built only on first access and then
 * reused.
 */
using System;
using System.Collections.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Navigation;
using Xamarin.Forms;
using static System.Reactive.Linq.Observable;

namespace Bradano.RenreRix.Forms.ViewModels.Navigation
{
    public class TabItemViewModel : ReactiveObject, ITabItemViewModel
    {
        /// <summary>
        /// Lazy keeps contentFactory from running until Content is first read.
        /// </summary>
        readonly Lazy<NavigationPage> _content;
        bool isSelected;
        bool darkMode;

        public TabItemViewModel(NavigationTab tab, string title, FileImageSource icon, FileImageSource iconDark, FileImageSource iconSelected, FileImageSource iconSelectedDark, Func<ContentPage> contentFactory) {
            Tab = tab;
            Title = title;
            Icon = icon;
            IconDark = iconDark;
            IconSelected = iconSelected;
            IconSelectedDark = iconSelectedDark;

            // The page always gets the unselected light icon, whatever CurrentIcon shows.
            _content = new Lazy<NavigationPage>(() => new NavigationPage(contentFactory()) { Title = title, IconImageSource = icon });

            // Covers all four (selected, dark) combinations, so the lookup never misses.
            var iconLookup = new Dictionary<(bool selected, bool dark), FileImageSource>() {
                [(true, true)] = IconSelectedDark,
                [(true, false)] = IconSelected,
                [(false, true)] = IconDark,
                [(false, false)] = Icon
            };

            // WhenAnyValue emits the starting values too, so CurrentIcon begins as Icon. Later,
            // setting IsSelected=true and SetDarkMode(true) yields IconSelectedDark.
            this.WhenAnyValue(q => q.IsSelected, q => q.DarkMode)
                .Select((_) => iconLookup[(IsSelected, DarkMode)])
                .ToPropertyEx(this, vm => vm.CurrentIcon);
        }

        public NavigationTab Tab { get; }
        public string Title { get; }

        public bool IsSelected
        {
            get => isSelected;
            set => this.RaiseAndSetIfChanged(ref isSelected, value);
        }
        public FileImageSource Icon { get; }
        public FileImageSource IconDark { get; }
        public FileImageSource IconSelected { get; }
        public FileImageSource IconSelectedDark { get; }
        [ObservableAsProperty]
        public FileImageSource CurrentIcon { get; }

        public NavigationPage Content => _content.Value;

        /// <summary>
        /// The tab's navigation stack, for services that push pages on the selected tab.
        /// </summary>
        public Bradano.RenreRix.Forms.Navigation.NavigationState NavigationState => new Bradano.RenreRix.Forms.Navigation.NavigationState(Tab, Content.Navigation);

        /// <summary>
        /// Private, so dark mode changes only through SetDarkMode.
        /// </summary>
        bool DarkMode
        {
            get => darkMode;
            set => this.RaiseAndSetIfChanged(ref darkMode, value);
        }
        public void SetDarkMode(bool enabled) => DarkMode = enabled;
    }
}
