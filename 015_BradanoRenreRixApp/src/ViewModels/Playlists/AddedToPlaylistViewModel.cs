/*
 * Wraps a playlist that was just added to, exposing its view model lazily along with fixed label
 * strings for a confirmation screen. The generator builds the playlist view model asynchronously
 * only after the Playlist property is first read, and the result is replayed to every subscriber.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using Validation;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    /// <inheritdoc cref="IAddedToPlaylistViewModel"/>
    public class AddedToPlaylistViewModel : ReactiveObject, IAddedToPlaylistViewModel
    {
        /// <summary>
        /// Replays the single generated view model, so subscribers that arrive after creation has
        /// finished still receive it instead of waiting for a new one.
        /// </summary>
        readonly IConnectableObservable<IPlaylistViewModel> _playlistVm;

        /// <summary>
        /// Constructor.
        /// </summary>
        public AddedToPlaylistViewModel(IPlaylist playlist,
                                        IPlaylistViewModelGenerator playlistViewModelGenerator)
        {
            Requires.NotNull(playlist, nameof(playlist));
            Requires.NotNull(playlistViewModelGenerator, nameof(playlistViewModelGenerator));

            _playlistVm =
                Observable.FromAsync(() => playlistViewModelGenerator.CreatePlaylistViewModelAsync(playlist))
                          .Replay(1);

            AddedToPlaylistLabel = AppResources.message_added_to_playlist;
            GoToPlaylistLabel = AppResources.action_go_to_playlist;
            DoneLabel = AppResources.action_done;
        }

        /// <inheritdoc />
        public IObservable<IPlaylistViewModel> Playlist
        {
            get
            {
                // Reading the property connects the replayed source, which starts the FromAsync
                // call; until the first read, nothing is generated.
                _playlistVm.Connect();
                return _playlistVm.AsObservable();
            }
        }

        /// <inheritdoc />
        public string AddedToPlaylistLabel { get; }

        /// <inheritdoc />
        public string GoToPlaylistLabel { get; }

        /// <inheritdoc />
        public string DoneLabel { get; }
    }
}
