/*
 * Builds player view models for four sources: a publication document's media, an installed Bible
 * chapter, a streaming Bible chapter, and published-media Bible chapters. Each method defines
 * local functions for stop, pause, markers or share image, then chains them into an
 * IPlayerViewModelBuilder taken from _serviceLocator and awaits Build. On stop, every player
 * yields a playlist selector whose callback adds the played content to the chosen playlist at the
 * chosen position, through the IPlaylistItemAdder method that matches the source. Services used
 * inside the callbacks are resolved from the locator only when those callbacks run.
 */
using Plugin.Settings.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Plugins.Media;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Userdata;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
        /// <summary>
        /// Precondition: remoteMediaFiles must hold at least one file, because First() throws
        /// InvalidOperationException on an empty sequence when the builder chain runs.
        /// </summary>
        public async Task<IPlayerViewModel> CreateDocument(
          Bradano.Meps.Jwpub.Entity.Multimedia multimedia,
          IMediaCard mediaCard,
          IPublication publication, Bradano.Meps.Jwpub.Entity.Document document,
          string title,
          IEnumerable<IMediaFile> remoteMediaFiles,
          IDialogInteractionViewModel interactions,
          IConditionalExecutor guard)
        {
            // Lazy makes the paragraph markers get generated once and shared by GetMediaMarkers
            // and the playlist callback. The builder chain reads Value through GetMediaMarkers, so
            // generation happens during creation and the stop callback reuses the same instances.
            var markers
              = new Lazy<IEnumerable<Markers.JwpubParagraphMarkerViewModel>>(
                  () => this
                    ._serviceLocator
                    .GetInstance<IPlayerMarkerService.Generator.Jwpub>()
                    .Generate(multimedia, publication));

            // The Select is deferred, so each enumeration re-projects the cached marker view
            // models to their inner markers without generating them again.
            IEnumerable<IMediaMarkerViewModel> GetMediaMarkers()
              => markers.Value.Select(marker => marker.Marker);

            // Runs when playback stops and returns a selector; nothing is added until the selector
            // invokes the (playlist, position) callback.
            async Task<IPlaylistSelectorViewModel> onStopped()
            {
                // The document location takes the language index, document id and optional track
                // as unsigned values; a missing track stays null through the uint? cast. The
                // marker dictionary is keyed by each view model's inner Marker, so two view models
                // sharing one Marker would make ToDictionary throw ArgumentException.
                return await this._serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>()
                    .CreateAsync(async (playlist, position) => await this._serviceLocator
                      .GetInstance<IPlaylistItemAdder>()
                      .AddStreamingDocumentPlaylistItemsAsync(
                        playlist,
                        publication.PublicationKey.ToPublicationLocation(),
                        new DocumentLocation(
                            (uint)document.MepsLanguageIndex.Value,
                            (uint)document.MepsDocumentId.Value,
                            (uint?)multimedia.Track?.Value),
                        multimedia.MultimediaType.ToUserdataType(),
                        publication.BibleInfoForCitations,
                        markers.Value.CreatePlaylistItemMarkers().ToDictionary(entry => entry.Key.Marker, entry => entry.Value),
                        title,
                        remoteMediaFiles.ToStreamOptions(this._serviceLocator.GetInstance<ISettings>()),
                        position));
            }

            // The media type comes from the media card, and the first remote file becomes the
            // current item.
            var playerViewModel = await this._serviceLocator.GetInstance<IPlayerViewModelBuilder>()
                .Initialize(mediaCard.MediaKey.MediaType)
                .Stopped(onStopped)
                .CurrentItem(remoteMediaFiles.First())
                .MediaMarkers(GetMediaMarkers())
                .Guard(guard)
                .Build();

            return playerViewModel;
        }

        /// <summary>
        /// Plays an installed Bible chapter. No remote files are taken; the player gets the card's
        /// cover image and a share image instead.
        /// </summary>
        public async Task<IPlayerViewModel> CreateBible(
          IMediaCard mediaCard,
          IBible bible,
          ChapterLocation chapterLocation,
          IEnumerable<Markers.JwpubVerseMarkerViewModel> verseMarkers)
        {
            // Adds installed Bible items identified by the media card, together with the chapter
            // location, verse markers and the Bible's citation info.
            async Task<IPlaylistSelectorViewModel> onStopped()
            {
                return await this._serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>()
                    .CreateAsync(async (playlist, position) => await this._serviceLocator.GetInstance<IPlaylistItemAdder>()
                      .AddInstalledBiblePlaylistItemsAsync(
                        playlist,
                        mediaCard,
                        bible.BibleInfoForCitations,
                        chapterLocation,
                        verseMarkers,
                        position));
            }

            // Registered with the builder as the pause handler; pausing has no further effect
            // here.
            void onPaused() { }

            // Observable.Return emits the share image value once and then completes.
            IObservable<string> getShareImage()
              => Observable.Return(bible.GetShareDialogImage());

            IEnumerable<IMediaMarkerViewModel> GetMediaMarkers()
              => verseMarkers.Select(verseMarker => verseMarker.Marker);

            // The null is cast to IMediaFile so the call binds to the single-argument CurrentItem;
            // this player therefore starts with no current remote file.
            var playerViewModel = await this._serviceLocator.GetInstance<IPlayerViewModelBuilder>()
                .Initialize(mediaCard.MediaKey.MediaType)
                .Stopped(onStopped)
                .Paused(onPaused)
                .CurrentItem((IMediaFile)null)
                .CoverImage(mediaCard.GetCoverImagePath())
                .MediaMarkers(GetMediaMarkers())
                .GetShareImage(getShareImage)
                .Build();

            return playerViewModel;
        }

        /// <summary>
        /// Plays a streaming Bible chapter. remoteMediaFiles must be non-empty for the same First()
        /// reason as in CreateDocument.
        /// </summary>
        public async Task<IPlayerViewModel> CreateStreamingBible(
          Bradano.Meps.MepsUnit.Entity.LanguageId language,
          IEnumerable<Markers.JwpubVerseMarkerViewModel> verseMarkers,
          IBible bible,
          IEnumerable<IMediaFile> remoteMediaFiles,
          ChapterLocation chapterLocation)
        {
            // Stream options are built from the remote files and the settings service each time
            // the callback runs, so settings changed after creation are picked up.
            async Task<IPlaylistSelectorViewModel> onStopped()
            {
                return await this._serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>()
                    .CreateAsync(async (playlist, position) => await this._serviceLocator
                      .GetInstance<IPlaylistItemAdder>()
                      .AddStreamingBiblePlaylistItemsAsync(
                        playlist,
                        language,
                        remoteMediaFiles.ToStreamOptions(this._serviceLocator.GetInstance<ISettings>()),
                        bible.BibleInfoForCitations,
                        chapterLocation,
                        verseMarkers,
                        position));
            }

            void onPaused() { }

            IEnumerable<IMediaMarkerViewModel> GetMediaMarkers()
              => verseMarkers.Select(verseMarker => verseMarker.Marker);

            // Initialized with both Audio and Video flags rather than a type taken from a card.
            var playerViewModel = await this._serviceLocator.GetInstance<IPlayerViewModelBuilder>()
                .Initialize(MediaType.Audio | MediaType.Video)
                .Stopped(onStopped)
                .Paused(onPaused)
                .CurrentItem(remoteMediaFiles.First())
                .MediaMarkers(GetMediaMarkers())
                .Build();

            return playerViewModel;
        }

        /// <summary>
        /// Plays published-media Bible content reached through a finder link; the media type comes
        /// from the link.
        /// </summary>
        public async Task<IPlayerViewModel> CreatePubMedia(
          BibleFinderLink link,
          Bradano.Meps.MepsUnit.Entity.LanguageId language,
          IEnumerable<Markers.PubMediaVerseMarkerViewModel> verseMarkers,
          IEnumerable<IMediaFile> remoteMediaFiles,
          (MediaType mediaType, System.Uri mediaSource) currentMediaSource,
          Bradano.Meps.MepsUnit.Entity.ChapterLocation chapterLocation)
        {
            // Unlike CreateStreamingBible, this call passes no Bible citation info, so it binds to
            // a different AddStreamingBiblePlaylistItemsAsync overload.
            async Task<IPlaylistSelectorViewModel> onStopped()
            {
                return await this._serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>()
                    .CreateAsync(async (playlist, position) => await this._serviceLocator
                      .GetInstance<IPlaylistItemAdder>()
                      .AddStreamingBiblePlaylistItemsAsync(
                        playlist,
                        language,
                        remoteMediaFiles.ToStreamOptions(this._serviceLocator.GetInstance<ISettings>()),
                        chapterLocation,
                        verseMarkers,
                        position));
            }

            void onPaused() { }

            IEnumerable<IMediaMarkerViewModel> GetMediaMarkers()
              => verseMarkers.Select(verseMarker => verseMarker.Marker);

            // currentMediaSource pairs a media type with a URI and is passed with the first remote
            // file, so the player starts from that exact source rather than picking one from the
            // file alone.
            var playerViewModel = await this._serviceLocator.GetInstance<IPlayerViewModelBuilder>()
                .Initialize(link.MediaType)
                .Stopped(onStopped)
                .Paused(onPaused)
                .CurrentItem(remoteMediaFiles.First(), currentMediaSource)
                .MediaMarkers(GetMediaMarkers())
                .Build();

            return playerViewModel;
        }

        /// <summary>
        /// Same flow as the link-based overload, but the chapter location comes from the citation
        /// and the player starts with both Audio and Video flags.
        /// </summary>
        public async Task<IPlayerViewModel> CreatePubMedia(
          BibleChapterCitation chapterCitation,
          Bradano.Meps.MepsUnit.Entity.LanguageId language,
          IEnumerable<Markers.PubMediaVerseMarkerViewModel> verseMarkers,
          IEnumerable<IMediaFile> remoteMediaFiles,
          (MediaType mediaType, System.Uri mediaSource) currentMediaSource)
        {
            // The chapter location is read from chapterCitation when the callback runs, not when
            // the player is created.
            async Task<IPlaylistSelectorViewModel> onStopped()
            {
                return await this._serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>()
                    .CreateAsync(async (playlist, position) => await this._serviceLocator
                      .GetInstance<IPlaylistItemAdder>()
                      .AddStreamingBiblePlaylistItemsAsync(
                        playlist,
                        language,
                        remoteMediaFiles.ToStreamOptions(this._serviceLocator.GetInstance<ISettings>()),
                        chapterCitation.ChapterLocation,
                        verseMarkers,
                        position));
            }

            void onPaused() { }

            IEnumerable<IMediaMarkerViewModel> GetMediaMarkers()
              => verseMarkers.Select(verseMarker => verseMarker.Marker);

            // As in the link overload, the first remote file and the explicit source tuple set the
            // starting item; remoteMediaFiles must not be empty.
            var playerViewModel = await this._serviceLocator.GetInstance<IPlayerViewModelBuilder>()
                .Initialize(MediaType.Audio | MediaType.Video)
                .Stopped(onStopped)
                .Paused(onPaused)
                .CurrentItem(remoteMediaFiles.First(), currentMediaSource)
                .MediaMarkers(GetMediaMarkers())
                .Build();

            return playerViewModel;
        }
    }
}
