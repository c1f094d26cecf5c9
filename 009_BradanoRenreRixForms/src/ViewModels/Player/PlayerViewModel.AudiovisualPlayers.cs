/*
 * Builds player view models that stream the video for one Bible chapter. Each factory checks its
 * arguments and gets the chapter's remote media files from pubMediaClient, passing it a guard made
 * by CreateStreamOverCellularGuard. It returns null when verse markers or remote files are
 * missing, and shows the VerseUnavailable dialog only in the marker cases. Otherwise it turns the
 * files into stream options using settings and wraps them in a streaming player item whose markers
 * are read through a delegate. CreateAsync then gets that item together with a factory for a
 * playlist selector that adds the chapter to a chosen playlist.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using Validation;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.LocalMedia;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;


namespace Bradano.RenreRix.Forms.ViewModels.Player;

public static partial class PlayerViewModel
{

  /// <summary>
  /// Variant for an installed Bible whose verse markers the caller supplies; the playlist callback
  /// adds installed-Bible items rather than streaming ones.
  /// </summary>
  public static async Task<IPlayerViewModel?> CreateForAudiovisualAsync(
    IEnumerable<JwpubVerseMarkerViewModel> verseMarkers,
    IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
    IPlaylistItemAdder playlistItemAdder,
    IMediaCard mediaCard,
    IBible bible,
    ChapterLocation chapterLocation,
    IPubMediaClient pubMediaClient,
    IDialogInteractionViewModel interactions,
    IMepsUnit mepsUnit,
    IConnectivity connectivity,
    IEventAggregator eventAggregator,
    ISettings settings
  )
  {
    Requires.NotNull(bible, nameof(bible));
    Requires.NotNull(chapterLocation, nameof(chapterLocation));
    Requires.NotNull(verseMarkers, nameof(verseMarkers));
    Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
    Requires.NotNull(interactions, nameof(interactions));
    Requires.NotNull(mepsUnit, nameof(mepsUnit));
    Requires.NotNull(connectivity, nameof(connectivity));
    Requires.NotNull(eventAggregator, nameof(eventAggregator));
    Requires.NotNull(settings, nameof(settings));
    Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

    // An empty marker set stops here, before any network query, and the user is told the verse is
    // unavailable.
    if (verseMarkers.Any() == false)
    {
      await interactions.Inform.Handle(InformDialog.VerseUnavailable);
      return null;
    }

    // Of the builder's values, only MepsLanguage, BookNumber and Track are read later; the chapter
    // number is used as the track.
    var mediaKey = new MediaKey.Builder
    {
      MepsLanguage = bible.PublicationKey.MepsLanguage,
      KeySymbol = bible.PublicationKey.KeySymbol,
      BookNumber = (int)chapterLocation.BookNumber,
      MediaType = MediaType.Video,
      Track = (int)chapterLocation.ChapterNumber
    };

    // The multimedia entry is only used for the title label.
    var multimedia = bible.FindMultimediaForBibleChapter(
      chapterLocation,
      MajorMediaType.Video
    );

    // The language is resolved so its Symbol can be passed to the remote query.
    var language = mepsUnit.GetLanguage(mediaKey.MepsLanguage);

    // The interaction handler and the cellular guard, built from interactions, the event
    // aggregator and connectivity, are both handed to the query.
    var remoteMediaFiles = await pubMediaClient.QueryForBibleChapterAsync(
      mediaKey.BookNumber,
      mediaKey.Track,
      language.Symbol,
      mepsUnit,
      interactions,
      CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity)
    );
    // No remote files means nothing to play, so null is returned without a dialog.
    if (remoteMediaFiles.Any() == false)
    {
      return null;
    }

    // A missing label becomes an empty title.
    var title = multimedia.Label ?? "";
    var streamOptions = remoteMediaFiles.ToStreamOptions(settings);
    // The markers delegate runs Select over verseMarkers each time it is invoked, so it always
    // reflects that sequence as it is at that moment.
    var item = PlayerItemViewModel.CreateForStreamingMedia(
      streamOptions,
      title,
      streamOptions.Duration,
      () => verseMarkers.Select(verseMarker => verseMarker.Marker)
    );

    // The playlist selector is only built when CreateAsync invokes the factory; the chosen
    // playlist and position are then forwarded with the media card, citation info, chapter and
    // markers.
    return await CreateAsync(
      item,
      eventAggregator,
      settings,
      async () =>
        await playlistSelectorGenerator.CreateAsync(
          async (playlist, position) => await playlistItemAdder.AddInstalledBiblePlaylistItemsAsync(
            playlist, mediaCard, bible.BibleInfoForCitations, chapterLocation, verseMarkers,
            position
          )
        )
    );
  }

  /// <summary>
  /// Variant for a citation with an explicit language; verse markers come from the remote files
  /// instead of the caller.
  /// </summary>
  public static async Task<IPlayerViewModel?> CreateForStreamingAudiovisualAsync(
    BibleChapterCitation chapterCitation,
    IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
    IPlaylistItemAdder playlistItemAdder,
    Language language,
    IPubMediaClient pubMediaClient,
    IDialogInteractionViewModel interactions,
    IConnectivity connectivity,
    IEventAggregator eventAggregator,
    ISettings settings,
    IMepsUnit mepsUnit
  )
  {
    Requires.NotNull(chapterCitation, nameof(chapterCitation));
    Requires.NotNull(language, nameof(language));
    Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
    Requires.NotNull(interactions, nameof(interactions));
    Requires.NotNull(connectivity, nameof(connectivity));
    Requires.NotNull(eventAggregator, nameof(eventAggregator));
    Requires.NotNull(settings, nameof(settings));
    Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
    Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

    var bookNumber = (int)chapterCitation.ChapterLocation.BookNumber;
    var chapterNumber = (int)chapterCitation.ChapterLocation.ChapterNumber;
    var remoteMediaFiles = await pubMediaClient.QueryForBibleChapterAsync(
      bookNumber,
      chapterNumber,
      language.Symbol,
      mepsUnit,
      interactions,
      CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity)
    );
    if (remoteMediaFiles.Any() == false)
    {
      return null;
    }

    // Only the first file that carries markers supplies them; if no file does, the marker list is
    // empty.
    var markers = remoteMediaFiles.FirstOrDefault(file => file.Markers is not null)?.Markers;
    var verseMarkers = markers is not null
      ? PubMediaVerseMarkerViewModel.Create(markers).ToList()
      : Enumerable.Empty<PubMediaVerseMarkerViewModel>();
    // ToList fixes the set of markers whose verse lies outside the citation, so the count check
    // and the loop below see the same items.
    var unreferencedMarkers = verseMarkers.Where(verseMarker =>
        chapterCitation.IncludesReference(verseMarker.VerseNumber) == false)
      .ToList();
    // This also catches the empty case (0 == 0). For example, if a citation of verses 3–5 is
    // checked against markers for verses 1–10, 7 of 10 markers are unreferenced and the method
    // continues. If none of the 10 markers is cited, the dialog is shown and null is returned.
    if (unreferencedMarkers.Count == verseMarkers.Count())
    {
      await interactions.Inform.Handle(InformDialog.VerseUnavailable);
      return null;
    }

    // These are the same objects held in verseMarkers, so the player and the playlist callback see
    // them marked as unfocused.
    foreach (var verseMarker in unreferencedMarkers)
    {
      verseMarker.Marker.IsUnfocused = true;
    }

    // First is safe here because the file list was checked to be non-empty above.
    var title = remoteMediaFiles.First().Title;
    var streamOptions = remoteMediaFiles.ToStreamOptions(settings);
    var item = PlayerItemViewModel.CreateForStreamingMedia(
      streamOptions,
      title,
      streamOptions.Duration,
      () => verseMarkers.Select(verseMarker => verseMarker.Marker)
    );

    // The streaming playlist callback gets the language Id, the stream options and every marker,
    // including the unfocused ones.
    return await CreateAsync(
      item,
      eventAggregator,
      settings,
      async () =>
        await playlistSelectorGenerator.CreateAsync(
          async (playlist, position) => await playlistItemAdder.AddStreamingBiblePlaylistItemsAsync(
            playlist, language.Id, streamOptions, chapterCitation.ChapterLocation, verseMarkers, position
          )
        )
    );
  }

  /// <summary>
  /// Same flow as the installed variant, but the playlist callback adds streaming items built from
  /// the stream options and the language Id.
  /// </summary>
  public static async Task<IPlayerViewModel?> CreateForStreamingBibleChapterAsync(
    IEnumerable<JwpubVerseMarkerViewModel> verseMarkers,
    IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
    IPlaylistItemAdder playlistItemAdder,
    IBible bible,
    ChapterLocation chapterLocation,
    IPubMediaClient pubMediaClient,
    IDialogInteractionViewModel interactions,
    IMepsUnit mepsUnit,
    IConnectivity connectivity,
    IEventAggregator eventAggregator,
    ISettings settings
  )
  {
    Requires.NotNull(bible, nameof(bible));
    Requires.NotNull(chapterLocation, nameof(chapterLocation));
    Requires.NotNull(verseMarkers, nameof(verseMarkers));
    Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
    Requires.NotNull(interactions, nameof(interactions));
    Requires.NotNull(mepsUnit, nameof(mepsUnit));
    Requires.NotNull(connectivity, nameof(connectivity));
    Requires.NotNull(eventAggregator, nameof(eventAggregator));
    Requires.NotNull(settings, nameof(settings));
    Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

    if (verseMarkers.Any() == false)
    {
      await interactions.Inform.Handle(InformDialog.VerseUnavailable);
      return null;
    }

    var mediaKey = new MediaKey.Builder
    {
      MepsLanguage = bible.PublicationKey.MepsLanguage,
      KeySymbol = bible.PublicationKey.KeySymbol,
      BookNumber = (int)chapterLocation.BookNumber,
      MediaType = MediaType.Video,
      Track = (int)chapterLocation.ChapterNumber
    };
    var multimedia = bible.FindMultimediaForBibleChapter(
      chapterLocation,
      MajorMediaType.Video
    );
    var language = mepsUnit.GetLanguage(mediaKey.MepsLanguage);

    var remoteMediaFiles = await pubMediaClient.QueryForBibleChapterAsync(
      mediaKey.BookNumber,
      mediaKey.Track,
      language.Symbol,
      mepsUnit,
      interactions,
      CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity)
    );
    if (remoteMediaFiles.Any() == false)
    {
      return null;
    }

    // Unlike the installed variant, the label is passed through unchanged, with no empty-string
    // fallback.
    var title = multimedia.Label;
    var streamOptions = remoteMediaFiles.ToStreamOptions(settings);
    var item = PlayerItemViewModel.CreateForStreamingMedia(
      streamOptions,
      title,
      streamOptions.Duration,
      () => verseMarkers.Select(verseMarker => verseMarker.Marker)
    );

    // The stream options captured here are the same ones given to the player item, so the playlist
    // entry and the player stream the same files.
    return await CreateAsync(
      item,
      eventAggregator,
      settings,
      async () =>
        await playlistSelectorGenerator.CreateAsync(
          async (playlist, position) => await playlistItemAdder.AddStreamingBiblePlaylistItemsAsync(
            playlist, language.Id, streamOptions, bible.BibleInfoForCitations, chapterLocation,
            verseMarkers, position
          )
        )
    );
  }
}
