/*
 * A popup page lets the user pick a playlist, filter the list by search text, or create a new
 * playlist, and then shows a confirmation popup. When the binding context becomes the selector
 * view model, it subscribes to the create and cancel commands on the main thread. Those
 * subscriptions live in one shared container that is disposed when the page disappears. Creating a
 * playlist closes this popup first, then asks for a name in an entry dialog whose accept button
 * follows the create command's CanExecute.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using ReactiveUI;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Playlists
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlaylistSelectorPage : PopupPage, IDisposable
    {
        /// <summary>
        /// Owns the command subscriptions made in OnBindingContextChanged and is disposed from
        /// OnDisappearing.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Assigned only when the binding context is an IPlaylistSelectorViewModel; the search
        /// handler calls into it.
        /// </summary>
        private IPlaylistSelectorViewModel _viewModel;

        public PlaylistSelectorPage()
        {
            InitializeComponent();
        }

        public async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is IPlaylistSelectorItemViewModel viewModel)
            {
                // FirstAsync awaits the first value the select command emits, which becomes the
                // view model for the confirmation page.
                var addedToPlaylistViewModel = await viewModel.SelectCommand.Execute().FirstAsync();

                // PopAsync is called only when something is on the popup stack.
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await PopupNavigation.Instance.PopAsync();

                await ShowAddedToPlaylistPageAsync(addedToPlaylistViewModel);
            }
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }

        async void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            await _viewModel.FilterListAsync(e.NewTextValue);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Dispose();
        }

        protected override void OnBindingContextChanged()
        {
            if (BindingContext is IPlaylistSelectorViewModel vm)
            {
                _viewModel = vm;

                // Select starts CreateNewPlaylistAsync for each emitted view model, and the empty
                // Subscribe only activates the pipeline.
                vm.CreateNewPlaylistCommand.ObserveOn(RxApp.MainThreadScheduler).Select(CreateNewPlaylistAsync)
                    .Subscribe().DisposeWith(_disposables);

                // SelectMany turns each cancel into a pop of the top popup.
                vm.CancelAddToPlaylistCommand.ObserveOn(RxApp.MainThreadScheduler)
                    .SelectMany(_ => PopupNavigation.Instance.PopSafelyAsync().ToObservable())
                    .Subscribe().DisposeWith(_disposables);
            }

            base.OnBindingContextChanged();
        }
        
        protected override void OnAppearingAnimationEnd()
        {
            base.OnAppearingAnimationEnd();
            
            // On desktop the search box is focused once the appearing animation ends, so typing
            // filters straight away.
            if (Device.Idiom == TargetIdiom.Desktop)
            {
                SearchText.Focus();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            return false;
        }

        protected override bool OnBackgroundClicked()
        {
            return true;
        }

        private static async Task CreateNewPlaylistAsync(ICreatePlaylistViewModel createPlaylistViewModel)
        {
            // This selector is closed before the name dialog opens, so the dialog and the
            // confirmation page replace it.
            await PopupNavigation.Instance.PopSafelyAsync();

            var result = await Dialogs.EntryAsync(EntryDialog.Create()
                .SetTitle(AppResources.action_create_a_playlist)
                .SetPlaceholder(AppResources.label_playlist_name)
                .SetAcceptButton(AppResources.action_create)
                .SetCancelButton(AppResources.action_cancel)
                .SetOnTextChanged(async args =>
                {
                    // Each keystroke writes the name into the view model, then reads the current
                    // CanExecute value to decide whether the entry is valid.
                    createPlaylistViewModel.PlaylistName = args.Value;
                    args.IsValid = await createPlaylistViewModel.CreateCommand.CanExecute.FirstAsync();
                }));

            if (result.Accepted)
            {
                // Local container for the failure subscription; Take(1) and the Subscribe handler
                // dispose it after the first CreateFailed reason.
                var disposables = new CompositeDisposable();
                
                createPlaylistViewModel.CreatePlaylistFailed
                    .Where(reason => reason == ICreatePlaylistViewModel.CreateFailureReason.CreateFailed)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Take(1)
                    .Select(async _ =>
                    {
                        await Dialogs.AlertAsync(AppResources.action_create,
                            AppResources.message_name_taken, AppResources.action_ok);
                    })
                    .Subscribe(_ => disposables.Dispose())
                    .DisposeWith(disposables);
                
                // A null result from the create command skips the confirmation popup.
                var viewModel = await createPlaylistViewModel.CreateCommand.Execute().FirstAsync();
                
                if (viewModel != null)
                    await ShowAddedToPlaylistPageAsync(viewModel);
            }
        }

        private static Task ShowAddedToPlaylistPageAsync(IAddedToPlaylistViewModel viewModel)
        {
            return PopupNavigation.Instance.PushAsync(new AddedToPlaylistPage(viewModel));
        }
    }
}
