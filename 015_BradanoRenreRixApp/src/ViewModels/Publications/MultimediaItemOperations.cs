/*
 * Provides the actions a media card offers for one multimedia item embedded in a publication
 * document: building a player from installed files or streamed ones, opening a playlist selector
 * that adds the item, fetching its remote files and reporting whether an update exists. The
 * publication, document and multimedia record are fixed at construction, and every operation works
 * on that trio. Streaming paths first query remote files through a conditional guard, then build
 * the player through the same guard. Both playlist selectors end in one private routine that turns
 * the multimedia record's identifiers into playlist locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public sealed class MultimediaItemOperations : IMediaItemOperations
    {

        private readonly IPublication _publication;
        private readonly Document _document;
        private readonly Multimedia _multimedia;
        private readonly IRemoteMediaOperations _remoteOperations;
        private readonly IConditionalExecutorProvider _guards;
        private readonly ISettings _settings;
        private readonly IPlaylistItemAdder _playlistItemAdder;
        private readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
        private readonly IPlayerViewModelGenerator _playerViewModelGenerator;

        /// <summary>
        /// Every dependency is required, and any null argument throws ArgumentNullException, so the
        /// methods below never check fields for null.
        /// </summary>
        public MultimediaItemOperations(IPublication publication, Document document, Multimedia multimedia,
            IRemoteMediaOperations remoteOperations, IPlaylistItemAdder playlistItemAdder,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlayerViewModelGenerator playerViewModelGenerator, IConditionalExecutorProvider guards,
            ISettings settings)
        {
            _publication = publication ?? throw new ArgumentNullException(nameof(publication));
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _multimedia = multimedia ?? throw new ArgumentNullException(nameof(multimedia));
            _playlistItemAdder = playlistItemAdder ?? throw new ArgumentNullException(nameof(playlistItemAdder));
            _playerViewModelGenerator = playerViewModelGenerator ?? throw new ArgumentNullException(nameof(playerViewModelGenerator));
            _playlistSelectorGenerator = playlistSelectorGenerator ?? throw new ArgumentNullException(nameof(playlistSelectorGenerator));
            _remoteOperations = remoteOperations ?? throw new ArgumentNullException(nameof(remoteOperations));
            _guards = guards ?? throw new ArgumentNullException(nameof(guards));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// The interactions argument is not used. The player comes only from the installed
        /// publication files.
        /// </summary>
        public Task<IPlayerViewModel> CreateLocalPlayer(IMediaCard mediaCard,
            IDialogInteractionViewModel? interactions = null)
        {
            /*
             * Create a PlayerViewModel object based only upon local content.
             */

            return
                _playerViewModelGenerator.FromInstalledPublicationDocument(_publication,
                    mediaCard, _multimedia, _document);
        }

        public async Task<IPlayerViewModel> CreateStreamingPlayer(IDialogInteractionViewModel interactions)
        {
            // The same guard is used both for the remote query and for building the player, so
            // both steps follow the same stream-settings prompt.
            IConditionalExecutor? guard = _guards.CreateStreamSettingsOptionGuard(interactions).Guard;
            // Awaiting the observable directly yields its last emitted value. QueryRemoteMedia
            // uses FirstAsync to take the first value instead.
            var remoteMediaFiles = await _remoteOperations.GetRemoteMedia(_multimedia, interactions, guard);

            // A null or empty result returns null without running the guard. Otherwise the player
            // is built inside the guard's GetResultOrDefaultAsync call.
            return remoteMediaFiles == null || !remoteMediaFiles.Any()
                ? null
                : await guard.GetResultOrDefaultAsync(() =>
                        _playerViewModelGenerator.FromInstalledPublication(remoteMediaFiles, _publication,
                            _multimedia, _document, interactions));
        }

        /// <summary>
        /// The selector's second callback argument is ignored. The duration comes from the card and
        /// is read when a playlist is picked.
        /// </summary>
        public Task<IPlaylistSelectorViewModel> CreateLocalPlaylistSelector(IMediaCard mediaCard)
        {
            return _playlistSelectorGenerator.CreateAsync((playlist, _) =>
                AddToPlaylist(playlist, mediaCard.Duration));
        }

        public Task<IPlaylistSelectorViewModel> CreateStreamingPlaylistSelector(
            IEnumerable<IMediaFile> remoteMedia)
        {
            // Duration is stored as seconds on the remote file, so a value of 90 becomes 1 minute
            // 30 seconds. First() runs only when a playlist is chosen, and it throws if
            // remoteMedia is empty at that moment.
            return _playlistSelectorGenerator.CreateAsync((playlist, _) =>
                AddToPlaylist(playlist, TimeSpan.FromSeconds(remoteMedia.First().Duration)));
        }

        public async Task<IEnumerable<IMediaFile>> QueryRemoteMedia(IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            return await _remoteOperations.GetRemoteMedia(_multimedia, interactions, guard).FirstAsync();
        }

        public IObservable<LibraryItemVisualState> GetInstalledState(IMediaCard mediaCard)
        {
            // This emits once for each value IsOutOfDate produces: true maps to UpdateAvailable
            // and false maps to Installed.
            return _remoteOperations.IsOutOfDate(mediaCard).Select(outOfDate =>
                outOfDate ? LibraryItemVisualState.UpdateAvailable : LibraryItemVisualState.Installed);
        }

        /// <summary>
        /// The publication location and the document location both need the language index, and the
        /// document location also needs the document id. If either is missing, an
        /// InvalidOperationException is thrown before anything is added.
        /// </summary>
        private void AddToPlaylist(IPlaylist playlist, TimeSpan duration)
        {
            // A missing key symbol becomes null. An issue tag of 0 or below becomes null, so issue
            // 0 means no issue, while 20150101 is passed as is. The item carries no paragraph
            // markers, and its title comes from the document's own id.
            _playlistItemAdder.AddDocumentPlaylistItemAsync(playlist,
                new PublicationLocation((uint) (_multimedia.MepsLanguageIndex?.Value ??
                                                throw new InvalidOperationException("MepsLanguageIndex should not be null")),
                    _multimedia.KeySymbol.HasValue ? (string) _multimedia.KeySymbol.Value : null,
                    (int) _multimedia.IssueTagNumber > 0 ? (uint) (int) _multimedia.IssueTagNumber : (uint?) null),
                new DocumentLocation((uint) (_multimedia.MepsLanguageIndex?.Value ??
                                             throw new InvalidOperationException("MepsLanguageIndex should not be null")),
                    (uint) (_multimedia.MepsDocumentId?.Value ??
                            throw new InvalidOperationException("MepsDocumentId should not be null")),
                    (uint?) _multimedia.Track?.Value),
                Enumerable.Empty<PlaylistItemParagraphMarker>(),
                _multimedia.MultimediaType.ToUserdataType(),
                _publication.GetViewTitle(_document.MepsDocumentId), duration);
        }

        /// <summary>
        /// This is a dialog sink for use without a visible UI. Inform completes at once with Unit.
        /// </summary>
        private sealed class NopDialogInteractionViewModel : IDialogInteractionViewModel
        {
            public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();
            /// <summary>
            /// No handler is registered for Prompt, so handling a prompt here has no registered
            /// responder.
            /// </summary>
            public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();

            public NopDialogInteractionViewModel()
            {
                Inform.RegisterHandler(context => { context.SetOutput(Unit.Default); });
            }
        }
    }
}
