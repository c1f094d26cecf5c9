/*
 * Supplies the media actions for one multimedia item belonging to a document in an installed
 * publication: adding it to a playlist, building local or streaming players, querying remote files
 * and reporting its library state. Both playlist paths store the same address, the publication
 * location plus a document location built from language, document id and optional track. Remote
 * lookups go to the injected remote operations, and player construction goes to the player
 * generator. The reported state stays Installed until EnableUpdateCheck is called, after which it
 * follows the remote out-of-date check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Player;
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
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public sealed class SongbookMediaItemOperations : IMediaItemOperations
    {
        /// <summary>
        /// Receives a value on each EnableUpdateCheck call and from nowhere else.
        /// </summary>
        private readonly Subject<Unit> _enableUpdates = new Subject<Unit>();
        /// <summary>
        /// Starts as false and becomes true once an update check has been enabled;
        /// GetInstalledState reads it.
        /// </summary>
        private readonly IObservable<bool> _updatesEnabled;

        private readonly Multimedia _multimedia;
        private readonly Document _document;
        private readonly IPublication _publication;
        private readonly IPlayerViewModelGenerator _playerViewModelGenerator;
        private readonly IConditionalExecutorProvider _guards;
        private readonly IRemoteMediaOperations _remoteOperations;
        private readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
        private readonly IPlaylistItemAdder _playlistItemAdder;

        public SongbookMediaItemOperations(
            IPublication publication,
            Multimedia multimedia,
            Document document,
            IRemoteMediaOperations remoteOperations,
            IPlayerViewModelGenerator playerViewModelGenerator,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder,
            IConditionalExecutorProvider guards)
        {
            this._remoteOperations = remoteOperations;
            this._playlistSelectorGenerator = playlistSelectorGenerator;
            this._playlistItemAdder = playlistItemAdder;

            this._multimedia = multimedia;
            this._document = document;
            this._publication = publication;
            this._playerViewModelGenerator = playerViewModelGenerator;
            this._guards = guards;
            // Replay(1) is connected straight away so an EnableUpdateCheck call made before anyone
            // subscribes is still seen, since a plain Subject keeps nothing for later subscribers.
            var enableRequested = this._enableUpdates.Select(_ => true).Replay(1);
            enableRequested.Connect();
            // The initial false is followed by any enable requests. DistinctUntilChanged drops
            // repeated true values, so a second EnableUpdateCheck does not start a second
            // out-of-date query. Replay(1).AutoConnect shares one sequence, connects it on the
            // first subscriber and hands later subscribers the latest flag.
            this._updatesEnabled = Observable.Start(() => false)
                .Concat(enableRequested)
                .DistinctUntilChanged()
                .Replay(1)
                .AutoConnect();
        }

        public void EnableUpdateCheck() => this._enableUpdates.OnNext(Unit.Default);

        /// <summary>
        /// The entry records the media card's own duration; a missing track becomes a null track in
        /// the location.
        /// </summary>
        public Task<IPlaylistSelectorViewModel> CreateLocalPlaylistSelector(IMediaCard mediaCard)
        {
            return this._playlistSelectorGenerator.CreateAsync((playlist, _) =>
                    this._playlistItemAdder.AddDocumentPlaylistItemAsync(
                        playlist,
                        this._publication.PublicationKey.ToPublicationLocation(),
                        new DocumentLocation(
                            (uint) this._publication.PublicationKey.MepsLanguage,
                            (uint) this._document.MepsDocumentId.Value,
                            (uint?) this._multimedia.Track?.Value),
                        Enumerable.Empty<PlaylistItemParagraphMarker>(),
                        this._multimedia.MultimediaType.ToUserdataType(),
                        this._publication.GetViewTitle(this._document.MepsDocumentId),
                        mediaCard.Duration));
        }

        /// <summary>
        /// The duration comes from the remote operations if present, then from the first remote
        /// file, then 0 seconds; for example, null with a first file of 183.5 gives 3 minutes 3.5
        /// seconds. Only the first duration emitted is used. DefaultIfEmpty makes the task end with
        /// null, not an error, when GetDuration completes without a value.
        /// </summary>
        public Task<IPlaylistSelectorViewModel> CreateStreamingPlaylistSelector(IEnumerable<IMediaFile> remoteMedia)
        {
            return this._remoteOperations.GetDuration(this._multimedia)
                .Take(1)
                .Select(duration => TimeSpan.FromSeconds(duration ?? remoteMedia.FirstOrDefault()?.Duration ?? 0d))
                .SelectMany(duration =>
                    this._playlistSelectorGenerator.CreateAsync((playlist, _) =>
                        this._playlistItemAdder.AddDocumentPlaylistItemAsync(
                            playlist,
                            this._publication.PublicationKey.ToPublicationLocation(),
                            new DocumentLocation(
                                (uint) this._publication.PublicationKey.MepsLanguage,
                                (uint) this._document.MepsDocumentId.Value,
                                (uint?) this._multimedia.Track?.Value),
                            Enumerable.Empty<PlaylistItemParagraphMarker>(),
                            this._multimedia.MultimediaType.ToUserdataType(),
                            this._publication.GetViewTitle(this._document.MepsDocumentId),
                            duration)))
                .DefaultIfEmpty()
                .ToTask();
        }

        /// <summary>
        /// Builds the player from the installed document and the card, with no remote lookup.
        /// </summary>
        public Task<IPlayerViewModel> CreateLocalPlayer(
            IMediaCard mediaCard,
            App.Interaction.IDialogInteractionViewModel interactions)
        {
            return this._playerViewModelGenerator.FromInstalledPublicationDocument(
                this._publication,
                mediaCard,
                this._multimedia,
                this._document);
        }

        public async Task<IPlayerViewModel> CreateStreamingPlayer(App.Interaction.IDialogInteractionViewModel interactions)
        {
            // The lookup runs behind a stream-settings guard created from the same interactions
            // object, and awaiting the observable yields its last value.
            var remoteMedia = await this._remoteOperations
                .GetRemoteMedia(
                    this._multimedia,
                    interactions,
                    this._guards.CreateStreamSettingsOptionGuard(interactions).Guard)
                .GetAwaiter();

            // When no remote files come back, the result is null rather than a player, so callers
            // must handle null.
            return remoteMedia.Any()
                ? await this._playerViewModelGenerator.FromInstalledPublication(
                    remoteMedia,
                    this._publication,
                    this._multimedia,
                    this._document,
                    interactions)
                : null;
        }

        public Task<IEnumerable<IMediaFile>> QueryRemoteMedia(
            App.Interaction.IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            // Unlike CreateStreamingPlayer, this lets the caller supply the guard.
            return this._remoteOperations.GetRemoteMedia(this._multimedia, interactions, guard)
                .ToTask();
        }

        public IObservable<LibraryItemVisualState> GetInstalledState(IMediaCard mediaCard)
        {
            // Each false flag maps straight to Installed. Once the flag turns true, the state
            // follows IsOutOfDate, with true shown as UpdateAvailable. Subscribers therefore see
            // Installed first and may then see UpdateAvailable.
            return this._updatesEnabled
                .SelectMany(updatesEnabled => !updatesEnabled
                    ? Observable.Return(LibraryItemVisualState.Installed)
                    : this._remoteOperations.IsOutOfDate(mediaCard)
                        .Select(outOfDate => outOfDate ? LibraryItemVisualState.UpdateAvailable : LibraryItemVisualState.Installed));
        }
    }
}
