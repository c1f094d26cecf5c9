/*
 * Wraps a playlist that something was just added to, for a confirmation view. Its playlist view
 * model is built once, through the generator, and replayed to every subscriber. The three labels
 * are read from app resources in the constructor and never change.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using Validation;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public class AddedToPlaylistViewModel : ReactiveObject, IAddedToPlaylistViewModel
    {
        readonly IConnectableObservable<IPlaylistViewModel> _playlistVm;

        public AddedToPlaylistViewModel(IPlaylist playlist, IPlaylistViewModelGenerator playlistViewModelGenerator)
        {
            Requires.NotNull(playlist, nameof(playlist));
            Requires.NotNull(playlistViewModelGenerator, nameof(playlistViewModelGenerator));

            // Replay(1) makes this a connectable observable. The async creation starts only on
            // Connect, and its single result is cached for later subscribers.
            _playlistVm = Observable.FromAsync(() => playlistViewModelGenerator.CreatePlaylistViewModelAsync(playlist))
                .Replay(1);

            AddedToPlaylistLabel = Bradano.RenreRix.App.Strings.AppResources.message_added_to_playlist;
            GoToPlaylistLabel = Bradano.RenreRix.App.Strings.AppResources.action_go_to_playlist;
            DoneLabel = Bradano.RenreRix.App.Strings.AppResources.action_done;
        }

        public IObservable<IPlaylistViewModel> Playlist
        {
            get
            {
                // The first read connects and starts the creation. Later reads get the existing
                // connection back, so the generator still runs only once.
                _playlistVm.Connect();
                return _playlistVm.AsObservable();
            }
        }

        public string AddedToPlaylistLabel { get; }
        public string GoToPlaylistLabel { get; }
        public string DoneLabel { get; }
    }
}
