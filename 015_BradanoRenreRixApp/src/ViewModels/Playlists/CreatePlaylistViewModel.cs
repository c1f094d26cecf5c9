/*
 * Creates a new named playlist on command and, on success, hands it to the selection callback and
 * returns a view model announcing the addition. The command stays disabled while PlaylistName is
 * null, empty or whitespace. Failures are reported through CreatePlaylistFailed rather than
 * thrown, and in those cases the command produces null.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Validation;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    /// <inheritdoc cref="ICreatePlaylistViewModel"/>
    public sealed class CreatePlaylistViewModel : ReactiveUI.ReactiveObject, ICreatePlaylistViewModel
    {
        readonly IPlaylistsManager _playlistsManager;
        /// <summary>
        /// Pushes each failure reason only to whoever is subscribed to CreatePlaylistFailed at that
        /// moment; a plain Subject does not replay past failures.
        /// </summary>
        readonly Subject<ICreatePlaylistViewModel.CreateFailureReason> _createPlaylistFailedSubject = new Subject<ICreatePlaylistViewModel.CreateFailureReason>();

        [Reactive]
        public string PlaylistName { get; set; }

        public IObservable<ICreatePlaylistViewModel.CreateFailureReason> CreatePlaylistFailed { get; }
        public ReactiveUI.ReactiveCommand<Unit, IAddedToPlaylistViewModel> CreateCommand { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public CreatePlaylistViewModel(
            IPlaylistsManager playlistManager,
            IPlaylistViewModelGenerator playlistViewModelGenerator,
            AddToPlaylistDelegate onPlaylistSelected)
        {
            Requires.NotNull(playlistManager, nameof(playlistManager));
            Requires.NotNull(onPlaylistSelected, nameof(onPlaylistSelected));

            _playlistsManager = playlistManager;

            CreatePlaylistFailed = _createPlaylistFailedSubject.AsObservable();

            // Execution is gated on the current name: for example, "  " disables the command,
            // while "Songs" enables it.
            CreateCommand =
                ReactiveUI.ReactiveCommand.CreateFromTask(
                      () => CreateAsync(playlistViewModelGenerator, onPlaylistSelected),
                      this.WhenAnyValue(x => x.PlaylistName)
                          .Select(playlistName => !string.IsNullOrWhiteSpace(playlistName)));
        }

        async Task<IAddedToPlaylistViewModel> CreateAsync(IPlaylistViewModelGenerator playlistViewModelGenerator, AddToPlaylistDelegate onPlaylistSelected)
        {
            // Rechecks the name at run time, so a blank name yields InvalidName and null even if
            // execution was reached.
            if (PlaylistName == null || string.IsNullOrWhiteSpace(PlaylistName))
            {
                _createPlaylistFailedSubject.OnNext(ICreatePlaylistViewModel.CreateFailureReason.InvalidName);
                return null;
            }

            var playlist = await _playlistsManager.CreatePlaylistAsync(PlaylistName);

            // A null result from the manager is treated as a failed creation rather than as an
            // exception.
            if (playlist is object)
            {
                // The new playlist is passed to the selection callback before the confirmation
                // view model is built, with null as the second argument.
                onPlaylistSelected(playlist, null);

                return new AddedToPlaylistViewModel(playlist, playlistViewModelGenerator);
            }
            else
            {
                _createPlaylistFailedSubject.OnNext(ICreatePlaylistViewModel.CreateFailureReason.CreateFailed);
                return null;
            }
        }
    }
}
