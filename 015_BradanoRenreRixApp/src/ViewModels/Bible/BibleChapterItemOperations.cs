/*
 * Supplies the media operations for one Bible chapter: building local or streaming players,
 * building playlist selectors that add the chapter to a chosen playlist, fetching remote media
 * files and reporting install state. Every operation pairs the injected IBible with the single
 * ChapterLocation. The remote media list is shared state. QueryRemoteMedia fills it when it is
 * empty and otherwise returns it unchanged, and GetInstalledState compares the media card against
 * whatever list is current at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public sealed class BibleChapterItemOperations : IMediaItemOperations
    {
        private readonly IBible _bible;
        private readonly ChapterLocation _chapterLocation;
        private readonly IPlayerViewModelGenerator _playerViewModelGenerator;
        private readonly IPubMediaLibraryQueries _pubMedia;
        private readonly IMepsUnit _mepsUnit;
        private readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
        private readonly IPlaylistItemAdder _playlistItemAdder;

        /// <summary>
        /// Not readonly because QueryRemoteMedia replaces it. It starts as the constructor's list,
        /// and if that list already holds files, no query is ever made.
        /// </summary>
        private IEnumerable<IMediaFile> _remoteMedia;
        
        public BibleChapterItemOperations(
            IBible bible, 
            ChapterLocation chapterLocation,
            IEnumerable<IMediaFile> remoteMedia,
            IPlayerViewModelGenerator playerViewModelGenerator,
            IPubMediaLibraryQueries pubMedia,
            IMepsUnit mepsUnit,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            // Every dependency is null-checked here, so the methods below use the fields without
            // guards.
            _bible = bible ?? throw new ArgumentNullException(nameof(bible));
            _chapterLocation = chapterLocation ?? throw new ArgumentNullException(nameof(chapterLocation));
            _remoteMedia = remoteMedia ?? throw new ArgumentNullException(nameof(remoteMedia));
            _playerViewModelGenerator = playerViewModelGenerator ?? throw new ArgumentNullException(nameof(playerViewModelGenerator));
            _pubMedia = pubMedia ?? throw new ArgumentNullException(nameof(pubMedia));
            _mepsUnit = mepsUnit ?? throw new ArgumentNullException(nameof(mepsUnit));
            _playlistSelectorGenerator = playlistSelectorGenerator ?? throw new ArgumentNullException(nameof(playlistSelectorGenerator));
            _playlistItemAdder = playlistItemAdder ?? throw new ArgumentNullException(nameof(playlistItemAdder));
        }

        public Task<IPlayerViewModel> CreateLocalPlayer(IMediaCard mediaCard, IDialogInteractionViewModel interactions) =>
            _playerViewModelGenerator.FromInstalledBibleChapter(_bible, mediaCard, _chapterLocation);

        /// <summary>
        /// A streaming player has no media card, so it is built from the Bible, the chapter and the
        /// dialog interactions alone.
        /// </summary>
        public Task<IPlayerViewModel> CreateStreamingPlayer(IDialogInteractionViewModel interactions) =>
            _playerViewModelGenerator.FromInstalledBible(_bible, _chapterLocation, interactions);

        public Task<IPlaylistSelectorViewModel> CreateLocalPlaylistSelector(IMediaCard mediaCard) =>
            _playlistSelectorGenerator.CreateAsync(delegate(IPlaylist playlist, uint? media)
            {
                // The callback ignores the media id it receives. It adds the card's chapter with
                // an empty verse-marker sequence, so no per-verse markers are passed.
                _playlistItemAdder.AddInstalledBiblePlaylistItemsAsync(
                    playlist,
                    mediaCard,
                    _bible.BibleInfoForCitations,
                    _chapterLocation,
                    Enumerable.Empty<JwpubVerseMarkerViewModel>());
            });

        public Task<IPlaylistSelectorViewModel> CreateStreamingPlaylistSelector(IEnumerable<IMediaFile> remoteMedia) =>
            _playlistSelectorGenerator.CreateAsync(delegate(IPlaylist playlist, uint? media)
            {
                // Only the first remote file is passed, and FirstOrDefault yields null when
                // remoteMedia is empty. The language id comes from mapping the Bible's MEPS
                // language through the unit.
                _playlistItemAdder.AddStreamingBiblePlaylistItemAsync(playlist, _mepsUnit.GetLanguage(_bible.PublicationKey.MepsLanguage).Id, remoteMedia.FirstOrDefault(), _bible.BibleInfoForCitations, _chapterLocation);
            });

        public async Task<IEnumerable<IMediaFile>> QueryRemoteMedia(IDialogInteractionViewModel interactions, IConditionalExecutor guard)
        {
            // A non-empty cache short-circuits the query. For example, two files given to the
            // constructor are returned as they are, while an empty query result means the next
            // call queries again.
            if (_remoteMedia.Any()) return _remoteMedia;

            // The query is keyed by chapter and publication language; the interactions and the
            // guard are handed straight through.
            _remoteMedia = await _pubMedia.Query(
                _chapterLocation,
                _bible.PublicationKey.MepsLanguage,
                interactions,
                guard);

            return _remoteMedia;
        }

        /// <summary>
        /// Observable.Return emits one value and completes, so this is a snapshot. It won't change
        /// when QueryRemoteMedia later replaces the list, so callers that want the comparison
        /// against fetched files must call it after querying.
        /// </summary>
        public IObservable<LibraryItemVisualState> GetInstalledState(IMediaCard mediaCard) => 
            Observable.Return(
                mediaCard.IsOutOfDate(_remoteMedia) ? LibraryItemVisualState.UpdateAvailable : LibraryItemVisualState.Installed);
    }
}
