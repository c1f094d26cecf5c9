/*
 * A playlist row view hands user input to its bound playlist item view model. A tap selects the
 * item. The menu gesture runs the model's more-menu command and shows each menu it returns as a
 * popup at the MoreMenu element. The end-action gesture offers a popup of choices and writes the
 * chosen one back to the model. A companion converter turns an end action into the path of its
 * icon image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using CommonServiceLocator;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Popup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Playlists
{
    public partial class PlaylistItemView : Grid, IDisposable
    {
        /// <summary>
        /// Collects subscriptions so that Dispose releases them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public PlaylistItemView() => InitializeComponent();

        public void Dispose() => _disposables.Dispose();

        private void OnTapped(object sender, EventArgs e)
        {
            // The binding context may be null or another type while the view is recycled, so the
            // tap is ignored unless it is a playlist item.
            if (BindingContext is IPlaylistItemViewModel playlistItemViewModel)
            {
                playlistItemViewModel.Select();
            }
        }

        private void OnMenuRequested(object sender, EventArgs e)
        {
            if (!(BindingContext is IPlaylistItemViewModel playlistItemViewModel))
            {
                return;
            }
            
            // SelectMany shows one popup for each menu the command emits, anchored at MoreMenu.
            // Subscribe starts the chain.
            playlistItemViewModel
                .ShowMoreMenu
                .Execute()
                .SelectMany(menu => PopupHelper.Show(ServiceLocator.Current.GetInstance<IPopupService>(), menu, MoreMenu).ToObservable())
                .Subscribe();
        }

        private async void OnEndActionTapped(object sender, EventArgs e)
        {
            if (!(BindingContext is IPlaylistItemViewModel playlistItemViewModel))
            {
                return;
            }

            // The chosen button's index is cast straight to PlaylistItemEndAction, so this order
            // must match the enum's values: index 0 gives the value 0, and so on.
            var buttons = new List<PopupButton>
            {
                new PopupButton(AppResources.action_playlist_end_continue, PopupButtonType.Default),
                new PopupButton(AppResources.action_playlist_end_stop, PopupButtonType.Default),
                new PopupButton(AppResources.action_playlist_end_freeze, PopupButtonType.Default)
            };
            // Repeat is offered only when the item shows a duration. It becomes index 3.
            if (playlistItemViewModel.ShowDuration) 
            {
                buttons.Add(new PopupButton(AppResources.label_repeat, PopupButtonType.Default));
            }

            var result = await ServiceLocator.Current.GetInstance<IPopupService>()
                .Show(
                    new Popup(buttons, PopupDirection.Default),
                    EndActionView);

            // When the popup closes with no choice, the result is empty and the current end action
            // is left unchanged.
            if (result.HasValue)
            {
                playlistItemViewModel.EndAction = (PlaylistItemEndAction)result.Value;
            }
        }
    }

    public sealed class EndActionImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// Holds one image file per end action. A value missing here makes the lookup throw.
        /// </summary>
        private static readonly IReadOnlyDictionary<PlaylistItemEndAction, string> EndActionImages = new Dictionary<PlaylistItemEndAction, string>
        {
            [PlaylistItemEndAction.Continue] = "end_action_continue.png",
            [PlaylistItemEndAction.Stop] = "end_action_stop.png",
            [PlaylistItemEndAction.Freeze] = "end_action_freeze.png",
            [PlaylistItemEndAction.Repeat] = "end_action_repeat.png"
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or non-enum input yields no image.
            if (!(value is PlaylistItemEndAction endAction))
            {
                return null;
            }
            
            return EndActionImages[endAction].ToPlatformPath();
        }

        /// <summary>
        /// The binding is one-way, from end action to image only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
