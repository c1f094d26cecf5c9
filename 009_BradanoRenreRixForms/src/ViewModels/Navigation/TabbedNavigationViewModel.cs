/*
 * Builds the app's fixed set of tabs (Home, Bible, Publications, Media, Playlists, and Settings
 * only on UWP), each with a title, four icon paths and a factory that creates its page when
 * called. Every later change of the selected tab is published through the Prism event aggregator.
 * Navigation requests for certain view model types switch the selected tab and are also pushed to
 * SelectedTabChangedProgrammatically, so a view can follow changes it did not make itself.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.ViewModels;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Home;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Pages.Bible;
using Bradano.RenreRix.Forms.Pages.Home;
using Bradano.RenreRix.Forms.Pages.Media;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Pages.Settings;
using Xamarin.Forms;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.Forms.ViewModels.Navigation
{
    /// <summary>
    /// The payload is always ITabItemViewModel and T is not used in the body; Prism keys events by
    /// type, so each distinct T is a separate event channel.
    /// </summary>
    public class TabbedNavigationEvent<T> : Prism.Events.PubSubEvent<ITabItemViewModel>
    {
    }

    public class TabbedNavigationViewModel : CollectionViewModelBase<ITabItemViewModel>, ITabbedNavigationViewModel
    {
        /// <summary>
        /// Only hookUpNavigationEvent pushes into this subject, so subscribers see selections
        /// caused by navigation requests, not other assignments to SelectedChild.
        /// </summary>
        private readonly ISubject<ITabItemViewModel> _selectedChildChangedSubject = new Subject<ITabItemViewModel>();
        public IObservable<ITabItemViewModel> SelectedTabChangedProgrammatically { get; }
            

        public TabbedNavigationViewModel(Prism.Events.IEventAggregator eventAggregator,
            IRootNavigationViewModelGenerator viewModelGenerator)
        {
            // The checked parameters are captured by the page factories and event handlers below,
            // so they must be non-null before any lambda runs.
            eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            viewModelGenerator = viewModelGenerator ?? throw new ArgumentNullException(nameof(viewModelGenerator));

            SelectedTabChangedProgrammatically = _selectedChildChangedSubject.AsObservable();

            CanLoad = false;


            var homeTabItemViewModel = new TabItemViewModel(NavigationTab.Home, AppResources.navigation_home,
                "nav_home.png".ToPlatformPath(), "nav_home_dark.png".ToPlatformPath(), "nav_home_selected.png".ToPlatformPath(), 
                "nav_home_selected_dark.png".ToPlatformPath(), 
                () =>
                {
                    var page = new HomePage();

                    void loadHomeViewModel()
                    {
                        // The old view model is detached before the new one is resolved, so the
                        // page never stays bound to a stale instance while the replacement is
                        // created.
                        page.BindingContext = null;
                        var vm = CommonServiceLocator.ServiceLocator.Current.GetInstance<IHomeNavigationViewModelGenerator>()
                            .CreateHomeViewModel();
                        page.BindingContext = vm;

                        // Take(1) lets each view model trigger at most one reload; the reload
                        // makes a new view model with its own one-shot subscription, so reloads
                        // chain once per signal. ObserveOn is needed because BindingContext is a
                        // UI property.
                        vm.RefreshCatalogs.Take(1).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
                        {
                            // if our catalog notifications got delayed, reload again to get any updates
                            loadHomeViewModel();
                        });
                    }

                    loadHomeViewModel();

                    return page;
                });

            ChildViewModels.Add(homeTabItemViewModel);
            hookUpNavigationEvent(homeTabItemViewModel, typeof(IHomeViewModel));

            var bibleTabItemViewModel = new TabItemViewModel(NavigationTab.Bible, AppResources.navigation_bible,
                "nav_bible.png".ToPlatformPath(), "nav_bible_dark.png".ToPlatformPath(), "nav_bible_selected.png".ToPlatformPath(), 
                "nav_bible_selected_dark.png".ToPlatformPath(), () => new BiblePage(viewModelGenerator.CreateBibleRoot()));
            
            ChildViewModels.Add(bibleTabItemViewModel);
            hookUpNavigationEvent(bibleTabItemViewModel, typeof(IBibleViewModel));

            // Publications and Media get no navigation hook, so navigation requests never switch
            // to these tabs.
            ChildViewModels.Add(new TabItemViewModel(NavigationTab.Publications, AppResources.navigation_publications,
                "nav_publications.png".ToPlatformPath(), "nav_publications_dark.png".ToPlatformPath(), "nav_publications_selected.png".ToPlatformPath(), 
                "nav_publications_selected_dark.png".ToPlatformPath(), () => new PublicationsLaunchPage(viewModelGenerator.CreatePublicationsRoot())));

            ChildViewModels.Add(new TabItemViewModel(NavigationTab.Media, AppResources.navigation_media, "nav_media.png".ToPlatformPath(), 
                "nav_media_dark.png".ToPlatformPath(), "nav_media_selected.png".ToPlatformPath(), 
                "nav_media_selected_dark.png".ToPlatformPath(), () => new MediaLaunchPage(viewModelGenerator.CreateMediaRoot())));

            var playlistTabItemViewModel = new TabItemViewModel(NavigationTab.Playlists, AppResources.navigation_playlists,
                "nav_playlists.png".ToPlatformPath(), "nav_playlists_dark.png".ToPlatformPath(), "nav_playlists_selected.png".ToPlatformPath(), 
                "nav_playlists_selected_dark.png".ToPlatformPath(), () => new PlaylistsLaunchPage(viewModelGenerator.CreatePlaylistsRoot()));
            
            ChildViewModels.Add(playlistTabItemViewModel);
            hookUpNavigationEvent(playlistTabItemViewModel, typeof(IPlaylistsLaunchViewModel));

            // On UWP there are six tabs with Settings last; elsewhere there are five.
            if (Device.RuntimePlatform == "UWP")
            {
                var settingsTabItemViewModel = new TabItemViewModel(NavigationTab.Settings,
                    AppResources.action_settings, "nav_settings.png".ToPlatformPath(), 
                    "nav_settings_dark.png".ToPlatformPath(), "nav_settings_selected.png".ToPlatformPath(), 
                    "nav_settings_selected_dark.png".ToPlatformPath(), () => new SettingsPage());

                this.ChildViewModels.Add(settingsTabItemViewModel);
                hookUpNavigationEvent(settingsTabItemViewModel, typeof(ISettingsViewModel));
            }
            else
            {
                // Elsewhere the Home tab opens the settings page.
                hookUpNavigationEvent(homeTabItemViewModel, typeof(ISettingsViewModel));
            }

            // Home is the first tab added. This assignment happens before the subscription below
            // exists, so the initial selection is not published.
            SelectedChild = ChildViewModels.First();

            // ObservableForProperty does not emit the current value, only later changes. The
            // subscription is disposed along with Disposables.
            this.ObservableForProperty(q => q.SelectedChild)
                .Subscribe(q =>
                {
                    // raise event
                    eventAggregator.GetEvent<TabbedNavigationEvent<NavigationPage>>().Publish(this.SelectedChild);
                })
                .DisposeWith(Disposables);

            // Each call adds an independent subscription, so off UWP the Home tab answers two
            // request types.
            void hookUpNavigationEvent(ITabItemViewModel tabItemViewModel, Type viewModelTypeFilter)
            {
                // The handler is delivered on the UI thread and held by a strong reference, so it
                // stays active for as long as the aggregator lives.
                eventAggregator.GetEvent<NavigationRequestEvent<Type>>().Subscribe(
                    t =>
                    {
                        // Setting SelectedChild here also fires the property subscription above,
                        // so a programmatic switch both publishes the aggregator event and emits
                        // on the subject.
                        SelectedChild = tabItemViewModel;
                        _selectedChildChangedSubject.OnNext(SelectedChild);
                    },
                    threadOption: Prism.Events.ThreadOption.UIThread, keepSubscriberReferenceAlive: true,
                    filter: t => t == viewModelTypeFilter && SelectedChild != tabItemViewModel);
            }
        }

        /// <summary>
        /// The tabs are added in the constructor; there is nothing to load.
        /// </summary>
        protected override System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<ITabItemViewModel>> LoadChildrenAsync() =>
            System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IEnumerable<ITabItemViewModel>>(ChildViewModels);
    }
}
