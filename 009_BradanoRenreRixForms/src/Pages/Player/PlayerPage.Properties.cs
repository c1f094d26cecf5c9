/*
 * Declares the bindable properties of the player page and a static table that translates the media
 * library's player events into the app's own player events. Setting the trimmer view model
 * property routes the new value to the page's change handler. The other three properties carry
 * trim-mode, control-visibility and cancel-trim state for bindings.
 */
namespace Bradano.RenreRix.Forms.Pages.Player
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Windows.Input;
    using Controls;
    using global::Xamarin.Essentials;
    using Rg.Plugins.Popup.Contracts;
    using Rg.Plugins.Popup.Services;
    using Views.Player;
    using Bradano.RenreRix.App.Player;
    using Bradano.RenreRix.App.Player.Images;
    using Bradano.RenreRix.App.Player.Markers;
    using Bradano.RenreRix.App.Publications.Toc;
    using Bradano.RenreRix.App.ViewModels.Player;
    using Bradano.RenreRix.Forms.Interactions;
    using Bradano.RenreRix.Forms.Pages.Playlists;
    using Bradano.RenreRix.Forms.Pages.Publications;
    using ReactiveUI;
    using ReactiveUI.Fody.Helpers;
    using Xamarin.Forms;
    using Bradano.RenreRix.App.Interaction;
    using Controls;
    using Markup;
    using Strings;
    using ViewModels.Navigation;
    using Views.Publications;
    using Bradano.Meps.XPlat.Media.Forms;
    using Bradano.Meps.XPlat.Media.Models;
    using Xamarin.Forms.Xaml;
    using static Bradano.RenreRix.App.Player.PlayerAction;
    using static Bradano.RenreRix.App.ViewModels.Player.MediaSourceConversions;
    using SourceState = Bradano.Meps.XPlat.Media.Models.SourceState;
    using PlayerEvent = Bradano.Meps.XPlat.Media.Models.PlayerEvent;

    public partial class PlayerPage : ContentPage, IDisposable
    {
        /// <summary>
        /// The change callback casts the bindable object with "as", so on any object that is not a
        /// PlayerPage it does nothing; otherwise it passes the new value cast to ITrimmerViewModel,
        /// which may be null when the property is cleared.
        /// </summary>
        public static readonly BindableProperty TrimmerViewModelProperty = BindableProperty.Create(
            nameof(TrimmerViewModel), typeof(ITrimmerViewModel), typeof(PlayerPage),
            propertyChanged: (b, o, n) => (b as PlayerPage)?.OnTrimmerViewModelChanged((ITrimmerViewModel) n));

        /// <summary>
        /// No default value is given, so trim mode starts as false until a binding or setter
        /// changes it.
        /// </summary>
        public static readonly BindableProperty IsInTrimModeProperty = BindableProperty.Create(
            nameof(IsInTrimMode), typeof(bool), typeof(PlayerPage));

        /// <summary>
        /// Defaults to true, so controls are allowed until something sets this to false.
        /// </summary>
        public static readonly BindableProperty AllowControlsProperty = BindableProperty.Create(
            nameof(AllowControls), typeof(bool), typeof(PlayerPage), true);

        /// <summary>
        /// With no default given, the command is null until bound.
        /// </summary>
        public static readonly BindableProperty CancelTrimCommandProperty = BindableProperty.Create(
            nameof(CancelTrimCommand), typeof(ICommand), typeof(PlayerPage));

        /// <summary>
        /// Keys are media-library events and values are app events; eight distinct keys are mapped,
        /// for example Pause to MediaPaused and Close to PlaybackEnded. Indexer-style initializers
        /// assign rather than Add, so repeated keys replace the earlier entry instead of throwing,
        /// and each repeat here sets the same value.
        /// </summary>
        private static readonly IReadOnlyDictionary<PlayerEvent, Bradano.RenreRix.App.Player.PlayerEvent> PlayerEventLookup =
            new Dictionary<PlayerEvent, Bradano.RenreRix.App.Player.PlayerEvent>
            {
                [PlayerEvent.NextItem] = Bradano.RenreRix.App.Player.PlayerEvent.PlaylistNextVideoRequest,
                [PlayerEvent.PreviousItem] = Bradano.RenreRix.App.Player.PlayerEvent.PlaylistPreviousVideoRequest,
                [PlayerEvent.SkipForward] = Bradano.RenreRix.App.Player.PlayerEvent.ForwardRequest,
                [PlayerEvent.SkipBack] = Bradano.RenreRix.App.Player.PlayerEvent.ReverseRequest,
                [PlayerEvent.Pause] = Bradano.RenreRix.App.Player.PlayerEvent.MediaPaused,
                [PlayerEvent.PreviousItem] = Bradano.RenreRix.App.Player.PlayerEvent.PlaylistPreviousVideoRequest,
                [PlayerEvent.Close] = Bradano.RenreRix.App.Player.PlayerEvent.PlaybackEnded,
                [PlayerEvent.Previous] = Bradano.RenreRix.App.Player.PlayerEvent.PreviousMarker,
                [PlayerEvent.Next] = Bradano.RenreRix.App.Player.PlayerEvent.NextMarker,
                [PlayerEvent.Previous] = Bradano.RenreRix.App.Player.PlayerEvent.PreviousMarker,
                [PlayerEvent.Next] = Bradano.RenreRix.App.Player.PlayerEvent.NextMarker,
                [PlayerEvent.Pause] = Bradano.RenreRix.App.Player.PlayerEvent.MediaPaused,
                [PlayerEvent.Close] = Bradano.RenreRix.App.Player.PlayerEvent.PlaybackEnded
            };
    }
}
