/*
 * Creates a playlist from a user-entered name, then passes it to the selection callback. The
 * command returns a confirmation view model on success and null on failure. Each failure pushes a
 * reason on a separate observable, so a view can subscribe to that observable and the command's
 * results and handle both outcomes.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Validation;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public sealed class CreatePlaylistViewModel : ReactiveObject
    {
        public enum CreateFailureReason
        {
            NameTaken,
            InvalidName
        }

        readonly IPlaylistsManager _playlistsManager;

        /// <summary>
        /// Private source behind CreatePlaylistFailed, so only this class can emit reasons.
        /// </summary>
        readonly Subject<CreateFailureReason> _createPlaylistFailedSubject = new Subject<CreateFailureReason>();

        public CreatePlaylistViewModel(IPlaylistsManager playlistManager, IPlaylistViewModelGenerator playlistViewModelGenerator,
            Player.AddToPlaylistDelegate onPlaylistSelected)
        {
            Requires.NotNull(playlistManager, nameof(playlistManager));
            Requires.NotNull(onPlaylistSelected, nameof(onPlaylistSelected));

            _playlistsManager = playlistManager;

            CreatePlaylistFailed = _createPlaylistFailedSubject.AsObservable();

            // The command can execute only while the name has a non-whitespace character. For
            // example, "  " disables it and "Mix" enables it.
            CreateCommand = ReactiveCommand.CreateFromTask(
                () => CreateAsync(playlistViewModelGenerator, onPlaylistSelected),
                this.WhenAnyValue(x => x.PlaylistName)
                    .Select(playlistName => !string.IsNullOrWhiteSpace(playlistName))
            );
        }

        public IObservable<CreateFailureReason> CreatePlaylistFailed { get; }

        [Reactive]
        public string PlaylistName { get; set; }

        public ReactiveCommand<Unit, IAddedToPlaylistViewModel> CreateCommand { get; }

        async Task<IAddedToPlaylistViewModel> CreateAsync(IPlaylistViewModelGenerator playlistViewModelGenerator,
            Player.AddToPlaylistDelegate onPlaylistSelected)
        {
            // The name is read once, so the value checked is the same value sent to the manager.
            var playlistName = PlaylistName;
            // A blank name is reported as InvalidName and never reaches the manager.
            if(string.IsNullOrWhiteSpace(playlistName))
            {
                _createPlaylistFailedSubject.OnNext(CreateFailureReason.InvalidName);
                return null;
            }

            var createdPlaylist = await _playlistsManager.CreatePlaylistAsync(playlistName);
            // A null result from the manager is treated as the name being taken.
            if (createdPlaylist != null)
            {
                // The new playlist goes to the selection callback before the confirmation view
                // model is built.
                onPlaylistSelected(createdPlaylist, null);
                return new AddedToPlaylistViewModel(createdPlaylist, playlistViewModelGenerator);
            }

            _createPlaylistFailedSubject.OnNext(CreateFailureReason.NameTaken);
            return null;
        }
    }
}
