/*
 * Carries out the actions offered on one mediator media item. These are creating a local or
 * streaming player, creating playlist selectors that add the item, querying its remote media files
 * and reporting its installed state. Each method delegates to an injected generator or service and
 * passes along the item held from construction. Local playback chooses among three player sources,
 * depending on whether the downloaded card came from a publication and whether that publication's
 * matching video track can be found.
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
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Media
{
  public sealed class MediatorItemOperations : IMediaItemOperations
  {
    private readonly IMediaItem _mediatorItem;
    private readonly IMepsUnit _mepsUnit;
    private readonly IPublicationCollection _publicationCollection;
    private readonly IPubMediaLibraryQueries _pubMedia;
    private readonly IPlayerViewModelGenerator _playerViewModelGenerator;
    private readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
    private readonly IPlaylistItemAdder _playlistItemAdder;

    public MediatorItemOperations(
      IMediaItem mediatorItem, IMepsUnit mepsUnit, IPublicationCollection publicationCollection,
      IPubMediaLibraryQueries pubMedia, IPlayerViewModelGenerator playerViewModelGenerator,
      IPlaylistSelectorViewModelGenerator playlistSelectorGenerator, IPlaylistItemAdder playlistItemAdder)
    {
      // Every dependency is required; a null argument throws ArgumentNullException at construction
      // rather than later, when an action runs.
      _mediatorItem = mediatorItem ?? throw new ArgumentNullException(nameof(mediatorItem));
      _mepsUnit = mepsUnit ?? throw new ArgumentNullException(nameof(mepsUnit));
      _publicationCollection = publicationCollection ?? throw new ArgumentNullException(nameof(publicationCollection));
      _pubMedia = pubMedia ?? throw new ArgumentNullException(nameof(pubMedia));
      _playerViewModelGenerator = playerViewModelGenerator ?? throw new ArgumentNullException(nameof(playerViewModelGenerator));
      _playlistSelectorGenerator = playlistSelectorGenerator ?? throw new ArgumentNullException(nameof(playlistSelectorGenerator));
      _playlistItemAdder = playlistItemAdder ?? throw new ArgumentNullException(nameof(playlistItemAdder));
    }

    public async Task<IPlayerViewModel> CreateLocalPlayer(
      IMediaCard mediaCard, IDialogInteractionViewModel interactions)
    {
      // Cards that did not come from a publication go straight to the installed mediator media
      // player.
      if (mediaCard.Source != MediaSource.Jwpub)
        return await _playerViewModelGenerator.FromInstalledMediatorMedia(mediaCard);

      // The publication key combines the item's language ID, publication symbol and issue date. A
      // missing issue date becomes the type's default value.
      IPublication? pub = await _publicationCollection.OpenPublicationAsync(new PublicationKey(
        (int) _mepsUnit.GetLanguage(_mediatorItem.LanguageSymbol).Id, _mediatorItem.PubSymbol,
        _mediatorItem.IssueDate.GetValueOrDefault()));

      if (pub != null)
      {
        // Takes the first video entry whose track equals the item's track. If the item has no
        // track, nothing matches. With no match, FirstOrDefault returns the default pair, whose
        // key and value are both null.
        KeyValuePair<Document, Multimedia> docMmEntry = pub.GetMultimediaDocuments(MultimediaCategory.Video)
          .FirstOrDefault(mmDocEntry => (int?) mmDocEntry.Value.Track == _mediatorItem.Track);

        // Both parts must be present, which also rules out the default pair from a failed match.
        if (docMmEntry.Key is { } document && docMmEntry.Value is { } mm)
          return await _playerViewModelGenerator.FromInstalledPublicationDocument(pub, mediaCard, mm, document);
      }

      // Used when the publication cannot be opened or none of its videos has the item's track.
      return await _playerViewModelGenerator.FromInstalledVideoWithoutPublication(mediaCard, _mediatorItem,
        interactions);
    }

    public Task<IPlayerViewModel> CreateStreamingPlayer(IDialogInteractionViewModel interactions)
    {
      return _playerViewModelGenerator.FromRemoteMediatorMedia(_mediatorItem, interactions);
    }

    /// <summary>
    /// When a playlist is chosen, the callback adds the downloaded card as a local item; the
    /// callback's second argument is ignored.
    /// </summary>
    public Task<IPlaylistSelectorViewModel> CreateLocalPlaylistSelector(IMediaCard mediaCard)
    {
      return _playlistSelectorGenerator.CreateAsync((playlist, _) =>
        _playlistItemAdder.AddLocalMediatorPlaylistItemAsync(playlist, mediaCard));
    }

    public Task<IPlaylistSelectorViewModel> CreateStreamingPlaylistSelector(
      IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> mediaFiles)
    {
      // The streaming playlist item is built from the mediator item held by this instance.
      return _playlistSelectorGenerator.CreateAsync((playlist, _) => _playlistItemAdder
        .AddStreamingMediatorPlaylistItemAsync(playlist, _mediatorItem));
    }

    public Task<IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile>> QueryRemoteMedia(
      IDialogInteractionViewModel interactions, IConditionalExecutor guard)
    {
      return _pubMedia.Query(_mediatorItem, interactions, guard);
    }

    /// <summary>
    /// Reports Installed unless the card is out of date relative to the item, in which case it
    /// reports UpdateAvailable. The state is emitted once and the observable then completes.
    /// </summary>
    public IObservable<LibraryItemVisualState> GetInstalledState(IMediaCard mediaCard)
    {
      LibraryItemVisualState libraryItemVisualState;
      if (!mediaCard.IsOutOfDate(_mediatorItem))
      {
        libraryItemVisualState = LibraryItemVisualState.Installed;
      }
      else
      {
        libraryItemVisualState = LibraryItemVisualState.UpdateAvailable;
      }

      LibraryItemVisualState state = libraryItemVisualState;
      return Observable.Return(state);
    }
  }
}
