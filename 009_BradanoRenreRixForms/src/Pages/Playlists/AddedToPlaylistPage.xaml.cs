/*
 * Popup page shown after an item is added to a playlist, bound to its view model. Done only closes
 * the popup. Go to playlist closes it, publishes a navigation request for the playlists launch
 * view model, then waits on the navigation service's state stream to reset that tab's stack and
 * push a page for the view model's playlist. Both services are static, so every instance shares
 * them.
 */
using Prism.Events;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using CommonServiceLocator;
using ReactiveUI;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Playlists
{
    public partial class AddedToPlaylistPage : PopupPage
    {
        #region Fields

        /// <summary>
        /// Serves as the binding context and supplies the Playlist observable that chooses which
        /// playlist page is pushed.
        /// </summary>
        private readonly IAddedToPlaylistViewModel _viewModel;

        /// <summary>
        /// Resolved once, when the type is first used, so the service locator must be configured
        /// before any instance is created.
        /// </summary>
        private static readonly IEventAggregator _eventAggregator =
            ServiceLocator.Current.GetInstance<IEventAggregator>();

        private static readonly IServiceNavigation _serviceNavigation =
            ServiceLocator.Current.GetInstance<IServiceNavigation>();

        #endregion Fields

        #region Constructors
        public AddedToPlaylistPage(IAddedToPlaylistViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// An async void event handler, so any exception from the pop is not returned to a caller.
        /// </summary>
        private async void OnDoneClicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopSafelyAsync(false);
        }

        /// <summary>
        /// The popup is closed before the navigation request is published, so the push below
        /// happens with the popup already gone.
        /// </summary>
        private async void OnGoToPlaylistClicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopSafelyAsync(false);

            // The payload is the view model interface type, not a page.
            _eventAggregator.GetEvent<NavigationRequestEvent<Type>>()
                .Publish(typeof(IPlaylistsLaunchViewModel));

            // Waits until the navigation state reports the Playlists tab, so the push happens on the
            // tab the event switched to. Take(1) ends the chain after the first push, so later
            // visits to that tab don't open the playlist again.
            _serviceNavigation.CurrentNavigation
                .Where(state => state.Tab == NavigationTab.Playlists)
                .Select(state => state.Navigation)
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(navigation => 
                    navigation.PopToRootAsync()
                        .ToObservable()
                        .Select(_ => navigation)
                )
                .SelectMany(navigation =>  
                    _viewModel.Playlist
                        .Select(playlist => (playlist, navigation))
                )
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(navInfo => 
                    navInfo.navigation.PushAsync(new PlaylistPage(navInfo.playlist))
                )
                .Take(1)
                .Subscribe();
        }

        #endregion Methods
    }
}
