/*
 * Builds the marker view models that media players show, from two sources: video markers stored in
 * publication and Bible documents, and marker containers carried by media files. Each public
 * overload picks the markers relevant to a link, extract, citation, document location or playlist
 * item, and passes OrderAndFocus a dictionary saying which markers are in focus. Document-based
 * markers get a lazy loader that resolves their references (multimedia, internal links, Bible
 * citations and extracts), sorted by reference type and sort position. Bible citation references
 * open players through CreateBiblePlayerViewModelAsync and
 * CreateInstalledBiblePlayerViewModelAsync. Services are injected or fall back to the service
 * locator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Validation;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Images;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.RenreRix.Services.References;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.Jwpub.Data.Query;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
   public sealed partial class MediaMarkerViewModelGenerator : IMediaMarkerViewModelGenerator
   {
      /// <summary>
      /// Assigned once in the constructor and only read afterwards; the reference view models built
      /// below receive several of these services directly.
      /// </summary>
      readonly IMepsUnit _mepsUnit;
      readonly IPublicationCollection _publicationCollection;
      readonly IMediaCollection _mediaCollection;
      readonly IRenviniaMediator _mediator;
      readonly ICatalogClient _catalogClient;
      readonly IPubMediaLibraryQueries _pubMedia;
      readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
      readonly IPublicationNavigationViewModelGenerator _tocGenerator;
      readonly IShareViewModelGenerator _shareGenerator;
      readonly IPlaylistItemAdder _playlistItemAdder;
      readonly IPlayerViewModelGenerator _playerGenerator;
      readonly IInstallationTracker _installer;
      readonly IConditionalExecutorProvider _guards;
      readonly IRemoteImageCache _remoteImageCache;
      readonly IImageLocatorService _imageLocator;

      /// <summary>
      /// Every parameter defaults to null, and each null argument is replaced by the instance
      /// registered with ServiceLocator.Current, so a caller can supply any subset of the services
      /// and the locator resolves the rest.
      /// </summary>
      public MediaMarkerViewModelGenerator(
         IMepsUnit mepsUnit = default,
         IPublicationCollection publicationCollection = default,
         IMediaCollection mediaCollection = default,
         IRenviniaMediator mediator = default,
         ICatalogClient catalogClient = default,
         IPubMediaLibraryQueries pubMediaClient = default,
         IPlaylistSelectorViewModelGenerator playlistSelectorGenerator = default,
         IPublicationNavigationViewModelGenerator tocGenerator = default,
         IShareViewModelGenerator shareGenerator = default,
         IPlaylistItemAdder playlistItemAdder = default,
         IPlayerViewModelGenerator playerGenerator = default,
         IInstallationTracker installer = default,
         IConditionalExecutorProvider guards = default,
         IImageLocatorService imageLocator = default,
         IRemoteImageCache remoteImageCache = default)
      {
         _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
         _publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
         _mediaCollection = mediaCollection ?? ServiceLocator.Current.GetInstance<IMediaCollection>();
         _mediator = mediator ?? ServiceLocator.Current.GetInstance<IRenviniaMediator>();
         _catalogClient = catalogClient ?? ServiceLocator.Current.GetInstance<ICatalogClient>();
         _pubMedia = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaLibraryQueries>();
         _playlistSelectorGenerator = playlistSelectorGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistSelectorViewModelGenerator>();
         _tocGenerator = tocGenerator ?? ServiceLocator.Current.GetInstance<IPublicationNavigationViewModelGenerator>();
         _shareGenerator = shareGenerator ?? ServiceLocator.Current.GetInstance<IShareViewModelGenerator>();
         _playlistItemAdder = playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>();
         _playerGenerator = playerGenerator ?? ServiceLocator.Current.GetInstance<IPlayerViewModelGenerator>();
         _installer = installer ?? ServiceLocator.Current.GetInstance<IInstallationTracker>();
         _guards = guards ?? ServiceLocator.Current.GetInstance<IConditionalExecutorProvider>();
         _imageLocator = imageLocator ?? ServiceLocator.Current.GetInstance<IImageLocatorService>();
         _remoteImageCache = remoteImageCache ?? ServiceLocator.Current.GetInstance<IRemoteImageCache>();
      }

      public IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(Document document, IPublication publication)
      {
         // Requires.NotNull throws on a null argument, so neither value reaches the marker lookup
         // as null.
         Requires.NotNull(publication, nameof(publication));
         Requires.NotNull(document, nameof(document));

         // The predicate accepts every document and paragraph, so every marker in the document
         // counts as in focus.
         return ConvertToViewModels(publication, publication.GetMediaMarkers(document), (_, __) => true);
      }

      public IEnumerable<JwpubVerseMarkerViewModel> GetMediaMarkerViewModels(ChapterLocation chapterLocation, IBible bible)
      {
         // Picks the first book in BooksWithVideos whose number equals the location's book. If
         // none matches, FirstOrDefault yields the type's default value, which is then passed on
         // to GetMediaMarkers.
         var bookNumber = bible.BooksWithVideos
            .FirstOrDefault(book => (int)book == (int)chapterLocation.BookNumber);
         // Every verse is accepted, so no marker in the chapter is left out of focus.
         return ConvertToViewModels(bible, bible.GetMediaMarkers(bookNumber, (uint)(int)chapterLocation.ChapterNumber), _ => true);
      }

      public IEnumerable<JwpubVerseMarkerViewModel> GetMediaMarkerViewModels(BibleFinderLink link, IBible bible)
      {
         Func<BibleVerseId, bool> isIncludedInReference;
         // With a verse range, focus is limited to verses whose ids fall inside it. Without one,
         // every marker in the chapter is in focus.
         if (link.VerseRange is LinkRange includedVerseRange)
         {
            var bibleInfo = bible.BibleInfoForCitations;
            // Verse numbers in the link are converted to verse ids in the Bible's own citation
            // scheme, in its language, so they can be compared with the marker keys.
            var book = _mepsUnit.GetBibleBook(link.BookNumber, bibleInfo, _mepsUnit.GetLanguage(bible.PublicationKey.MepsLanguage).Id);
            // First throws if the book has no chapter with the link's chapter number.
            var chapterInfo = book.Chapters.First(chapter => (int)chapter.ChapterNumber == link.ChapterNumber);
            var firstVerseId = _mepsUnit.GetVerseId(bibleInfo, book.Info.BookNumber, chapterInfo.ChapterNumber, includedVerseRange.Start);
            var lastVerseId = _mepsUnit.GetVerseId(bibleInfo, book.Info.BookNumber, chapterInfo.ChapterNumber, includedVerseRange.End);

            // Inclusive id range: for a link to verses 3 to 5, a marker at the id of verse 4
            // passes. If either id is null, the lifted comparison is false and no verse is in
            // focus.
            isIncludedInReference = (verseId) => (int)verseId >= (int?)firstVerseId && (int)verseId <= (int?)lastVerseId;
         }
         else
         {
            isIncludedInReference = _ => true;
         }

         var book2 = bible.BooksWithVideos
            .FirstOrDefault(book => (int)book == link.BookNumber);
         return ConvertToViewModels(bible, bible.GetMediaMarkers(book2, (uint)link.ChapterNumber), isIncludedInReference);
      }

      public IEnumerable<PubMediaVerseMarkerViewModel> GetMediaMarkerViewModels(IEnumerable<IMediaFile> files, BibleFinderLink link)
      {
         // Only the first file that carries markers is used; markers on later files are ignored.
         IMarkersContainer markersContainer = files
             .Select((file) => file.Markers)
             .FirstOrDefault((markers) => markers is { });

         // A share link is built only when the container names both a book and a chapter;
         // otherwise the callback yields default. With no container at all the result is an empty
         // sequence.
         var vms = markersContainer is { }
            ? PubMediaVerseMarkerViewModel.Create(
               markersContainer,
               (verse) => markersContainer.BibleBookNumber is int book && markersContainer.BibleBookChapter is int chapter
                  ? _shareGenerator.CreateShareBibleVerseLink(markersContainer.MepsLanguageWritten, book, chapter, (int)verse)
                  : default)
               .ToList()
            : Enumerable.Empty<PubMediaVerseMarkerViewModel>();
         // Markers whose verse number lies within Start..End, inclusive, are in focus. The return
         // value of OrderAndFocus is not used here, so vms keeps its own order.
         if (link.VerseRange is LinkRange includedVerses)
         {
            vms.ToDictionary((marker) => (IMediaMarkerViewModel)marker.Marker,
               (marker) => (int)marker.VerseNumber >= includedVerses.Start && (int)marker.VerseNumber <= includedVerses.End)
               .OrderAndFocus();
         }
         return vms;
      }

      /// <summary>
      /// Markers come from GetDistinctParagraphMarkers, and no focus is applied. The share link is
      /// resolved only when the dialog asks for it, and it needs the first marker-bearing file to
      /// have a document id and the marker to have a paragraph id; otherwise it is default.
      /// </summary>
      public IEnumerable<IMediaMarkerViewModel> GetMediaMarkerViewModels(IEnumerable<IMediaFile> files) =>
         files.GetDistinctParagraphMarkers()
            .Select((marker) => MediaMarkerViewModel.FromPubMediaMarker(
               marker,
               (dialogInfo) => dialogInfo.CreateViewModel(
                  marker.Label,
                  () => files
                     .Select((file) => file.Markers)
                     .Where((markers) => markers is { })
                     .FirstOrDefault() is IMarkersContainer containerMarker
                     && containerMarker.DocumentId is int docId
                     && marker.MepsParagraphId is int paragraphId
                        ? _shareGenerator.CreateShareDocumentLink(marker.Label, containerMarker.MepsLanguageWritten, docId, paragraphId)
                        : default)));

      /// <summary>
      /// The dictionary maps each marker view model to the playlist paragraph marker it came from,
      /// for the link's document.
      /// </summary>
      public IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(IEnumerable<IMediaFile> mediaFiles, DocumentFinderLink link)
      {
         var markersContainer = mediaFiles
            .Select((file) => file.Markers)
            .FirstOrDefault((container) => container is { });
         // No file carries markers, so an empty dictionary is returned rather than null.
         if (markersContainer is null)
         {
            return new Dictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>();
         }

         // The lookup groups the container's markers by paragraph for the link's document. Each
         // key is a new view model whose share link uses the container's language and the link's
         // document id.
         var markerViewModels = PubMediaParagraphMarkerLookup.Create(markersContainer.Markers).GetParagraphMarkers(link.MepsDocumentId)
            .ToDictionary(
            (markerGroup) => (IMediaMarkerViewModel)MediaMarkerViewModel.FromPubMediaMarker(
               markerGroup.Key,
               (dialogInfo) => dialogInfo.CreateViewModel(
                  markerGroup.Key.Label,
                  () => _shareGenerator.CreateShareDocumentLink(markerGroup.Key.Label, markersContainer.MepsLanguageWritten, link.MepsDocumentId, markerGroup.Key.MepsParagraphId))),
            (markerGroup) => markerGroup.Value);
         if (link.ParagraphRange is LinkRange targetRange)
         {
            // Lists the target paragraphs. For Start 4 and End 6 the count is 3, giving 4, 5 and
            // 6. When End is not greater than Start the count is 1, so only Start is listed.
            var targetRangeParagraphs = Enumerable.Range(targetRange.Start, (targetRange.End > targetRange.Start) ? targetRange.End - targetRange.Start + 1 : 1);
            // A marker is in focus when any of its ranges contains any target paragraph in the
            // link's document. The reordered dictionary is discarded; the original dictionary is
            // returned.
            markerViewModels
               .ToDictionary(
                  (entry) => entry.Key,
                  (entry) => entry.Value.Ranges.Any((range) => targetRangeParagraphs.Any((targetParagraph) => range.Contains((uint)link.MepsDocumentId, (uint)targetParagraph))))
               .OrderAndFocus();
         }
         return markerViewModels;
      }

      /// <summary>
      /// Unlike the link overload, this one applies no focus. It narrows the markers to the
      /// playlist item's own paragraph ranges and builds share links from the document location.
      /// </summary>
      public IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(IEnumerable<IMediaFile> mediaFiles, IPlaylistItem playlistItem, DocumentLocation docLocation)
      {
         var markersContainer = mediaFiles
          .Select((file) => file.Markers)
          .FirstOrDefault((container) => container is { });
         if (markersContainer is null)
         {
            return new Dictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>();
         }

         // docId.Value and each marker's MepsParagraphId.Value are read below, and Nullable.Value
         // throws when no value is present, so both must be set whenever the playlist item has
         // ranges.
         var docId = markersContainer.DocumentId;
         IEnumerable<IMarker> markers = markersContainer.Markers;
         // ranges is lazy, so it is enumerated again for each marker tested in the filter below.
         var ranges = playlistItem.ParagraphMarkers
            .SelectMany((marker) => marker.Ranges);
         // A playlist item without paragraph ranges keeps all of the container's markers.
         // Otherwise only markers whose paragraph lies in one of its ranges remain.
         if (ranges.Any())
         {
            markers = markers.Where(
               (marker) => ranges.Any((range) => range.Contains((uint)docId.Value, (uint)marker.MepsParagraphId.Value)));
         }
         // The share link takes its language symbol and document id from docLocation, not from the
         // marker container.
         return PubMediaParagraphMarkerLookup.Create(markers).GetParagraphMarkers((int)docLocation.MepsDocumentId)
            .ToDictionary(
            (markerGroup) => (IMediaMarkerViewModel)MediaMarkerViewModel.FromPubMediaMarker(
               markerGroup.Key,
               (dialogInfo) => dialogInfo.CreateViewModel(
                  markerGroup.Key.Label,
                  () => _shareGenerator.CreateShareDocumentLink(markerGroup.Key.Label, _mepsUnit.GetLanguage((int)docLocation.MepsLanguage).Symbol, (int)docLocation.MepsDocumentId, markerGroup.Key.MepsParagraphId))),
            (markerGroup) => markerGroup.Value);
      }

      /// <summary>
      /// Focus is set for markers whose paragraph ranges lie wholly inside the extract's quoted
      /// paragraphs.
      /// </summary>
      public IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(IEnumerable<IMediaFile> files, Extract extract)
      {
         // Three conditions must all hold: some file carries markers, its container has a document
         // id, and the files produce a paragraph lookup. If any fails, an empty dictionary is
         // returned.
         if (!(files
           .Select((file) => file.Markers)
           .Where((markers) => markers is { })
           .FirstOrDefault() is IMarkersContainer container
            && container.DocumentId is int docId
            && files.GetParagraphMarkersLookup() is PubMediaParagraphMarkerLookup lookup))
         {
            return new Dictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>();
         }

         // Markers are grouped for the document the extract refers to. The share link uses the
         // container's document id and the label of the grouped playlist marker.
         var markerViewModels = lookup.GetParagraphMarkers((int)extract.RefMepsDocumentId)
            .ToDictionary(
            (markerGroup) => (IMediaMarkerViewModel)MediaMarkerViewModel.FromPubMediaMarker(
               markerGroup.Key,
               (dialogInfo) => dialogInfo.CreateViewModel(
                  markerGroup.Key.Label,
                  () => _shareGenerator.CreateShareDocumentLink(markerGroup.Value.Label, container.MepsLanguageWritten, docId, markerGroup.Key.MepsParagraphId))),
            (markerGroup) => markerGroup.Value);
         // A range is in focus only if it fits entirely within the extract. For an extract of
         // paragraphs 3 to 8, a range starting at 4 with 3 paragraphs ends at 6 and qualifies. If
         // the extract's begin or end ordinal is null, the lifted comparison is false.
         markerViewModels
            .ToDictionary(
               (entry) => entry.Key,
               (entry) => entry.Value.Ranges.Any((range) => extract.RefBeginParagraphOrdinal <= range.StartParagraphIndex
                  && extract.RefEndParagraphOrdinal >= GetLastParagraphIndex(range)))
            .OrderAndFocus();
         return markerViewModels;
      }

      /// <summary>
      /// Returns the file's verse markers, narrowed to the time window covered by the playlist
      /// item's own verse markers.
      /// </summary>
      public IEnumerable<PubMediaVerseMarkerViewModel> GetVerseMarkers(IEnumerable<IMediaFile> files, IPlaylistItem playlistItem)
      {
         var markersContainer = files
            .Select((file) => file.Markers)
            .FirstOrDefault((container) => container is { });
         // Verse marker view models are built only when the container names a book and a chapter,
         // because the share link needs both.
         var playlistItemModels = markersContainer is { }
            && markersContainer.BibleBookNumber is int book
            && markersContainer.BibleBookChapter is int chapter
               ? PubMediaVerseMarkerViewModel.Create(
                  markersContainer,
                  (verse) => _shareGenerator.CreateShareBibleVerseLink(markersContainer.MepsLanguageWritten, book, chapter, verse.Value))
               : Enumerable.Empty<PubMediaVerseMarkerViewModel>();
         var lookup = playlistItemModels;

         // Sorting by start time makes First the earliest marker and Last the latest one.
         var markers = playlistItem.VerseMarkers.OrderBy((marker) => marker.MarkerStartTime);
         if (markers.Any())
         {
            // The window runs from the earliest start to the end of the latest marker. Markers at
            // 10 (duration 5) and 30 (duration 8) give a window of 10 to 38, and file markers
            // starting inside it, inclusive, are kept.
            var start = markers.First().MarkerStartTime;
            var lastMarker = markers.Last();
            var end = lastMarker is { }
               ? lastMarker.MarkerStartTime + lastMarker.MarkerDuration
               : start;
            lookup = lookup.Where((marker) => marker.Marker.Start >= start && marker.Marker.Start <= end);
         }
         // With no playlist verse markers, every file marker is kept. ToList materializes the
         // result so the filter runs only once.
         return lookup.ToList();
      }

      public IEnumerable<PubMediaVerseMarkerViewModel> GetVerseMarkers(IEnumerable<IMediaFile> files, BibleChapterCitation citation)
      {
         var markersContainer = files
            .Select((file) => file.Markers)
            .FirstOrDefault((container) => container is { });
         // The share link always uses the citation's book and chapter, whatever the container
         // says.
         var models = markersContainer is { }
            ? PubMediaVerseMarkerViewModel.Create(
               markersContainer,
               (verse) => _shareGenerator.CreateShareBibleVerseLink(markersContainer.MepsLanguageWritten, (int)citation.ChapterLocation.BookNumber, (int)citation.ChapterLocation.ChapterNumber, verse.Value))
               .ToList()
            : new List<PubMediaVerseMarkerViewModel>();
         var unrelatedModels = models
            .Where((verseMarker) => !citation.IncludesReference(verseMarker.VerseNumber))
            .ToList();
         // This also holds when there are no markers at all (0 equals 0), so an empty container
         // gives an empty result.
         if (unrelatedModels.Count == models.Count) // All markers were unrelated
         {
            return Enumerable.Empty<PubMediaVerseMarkerViewModel>();
         }
         // Related markers keep their state, and only the unrelated ones are marked unfocused.
         // Every marker is still returned.
         foreach (var unrelatedModel in unrelatedModels)
         {
            unrelatedModel.Marker.IsUnfocused = true;
         }
         return models;
      }

      /// <summary>
      /// The markers come from the document the extract refers to, and focus goes to the paragraphs
      /// the extract includes.
      /// </summary>
      public IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(Extract extract, IPublication targetPub) =>
         ConvertToViewModels(targetPub, targetPub.GetMediaMarkers(targetPub.GetDocument(extract.RefMepsDocumentId)),
            (docId, paragraph) => extract.IncludesReference(docId, paragraph));

      /// <summary>
      /// First throws if the publication has no document with the link's document id.
      /// </summary>
      public IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(DocumentFinderLink link, IPublication targetPub) =>
         ConvertToViewModels(targetPub, targetPub.GetMediaMarkers(targetPub.Documents.First(doc => (int)doc.MepsDocumentId == link.MepsDocumentId)),
            (docId, paragraph) => IncludedInLink(link, docId, paragraph));

      /// <summary>
      /// Markers come from the link's document, and focus goes to the paragraphs the link includes.
      /// </summary>
      public IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(InternalLink link, IPublication publication) =>
         ConvertToViewModels(publication, publication.GetMediaMarkers(publication.GetDocument(link.MepsDocumentId)),
            (docId, paragraph) => link.IncludesReference(docId, paragraph));

      (IEnumerable<IMediaMarkerViewModel> viewModels, IEnumerable<Multimedia> multimedia) GetReferenceViewModels(VideoMarker marker, IPublication publication, IEnumerable<Multimedia> previousMarkerImages)
      {
         (var sortedMultimediaVm, var remainingMultimedia) = GetMultimediaReferences(publication, marker, previousMarkerImages);
         // The four reference kinds are merged and sorted by ReferenceType in descending order,
         // then by sort position. A missing position sorts as uint.MaxValue, so unpositioned
         // references come last within their type. The image list is handed back for use by the
         // next marker.
         return (
            sortedMultimediaVm
                  .Concat(GetInternalLinkReferences(publication, marker))
                  .Concat(GetBibleCitationReferences(publication, marker))
                  .Concat(GetExtractReferences(publication, marker))
                  .OrderByDescending((mm) => mm.Item2.ReferenceType)
                  .ThenBy((mm) => mm.Item1 ?? uint.MaxValue)
                  .Select((mm) => mm.Item2),
            remainingMultimedia);
      }

      /// <summary>
      /// Without a paragraph range every location is included. With one, only paragraphs in the
      /// link's document within Start..End inclusive are included.
      /// </summary>
      bool IncludedInLink(DocumentFinderLink link, MepsDocumentId docId, ParagraphIndex paragraph)
      {
         if (!(link.ParagraphRange is LinkRange targetRange))
         {
            return true;
         }
         return (int)docId == link.MepsDocumentId
            && (int)paragraph >= targetRange.Start
            && (int)paragraph <= targetRange.End;
      }
      /// <summary>
      /// Builds Bible verse markers for a citation's verse id range. It returns nothing when the
      /// book cannot be resolved or when no marked verse falls within the citation.
      /// </summary>
      IEnumerable<JwpubVerseMarkerViewModel> GetMediaMarkerViewModels(ChapterLocation location, int citationFirstVerseId, int citationLastVerseId, IBible bible)
      {
         if (!(bible.ResolveBookNumber(location.BookNumber) is BibleBookNumber book))
         {
            return Enumerable.Empty<JwpubVerseMarkerViewModel>();
         }
         var verseLookup = bible.GetMediaMarkers(book, (uint)(int)location.ChapterNumber);
         // includedVerses is lazy, so the Where is evaluated again on each Any and Contains call
         // below.
         var includedVerses = verseLookup.Keys.Where((verseId) => verseId.IncludesReference(citationFirstVerseId, citationLastVerseId));
         if (!includedVerses.Any())
         {
            return Enumerable.Empty<JwpubVerseMarkerViewModel>();
         }
         return ConvertToViewModels(bible, verseLookup, (verseId) => includedVerses.Contains(verseId));
      }
      /// <summary>
      /// Turns a document marker lookup into one paragraph marker view model per video marker, with
      /// focus decided by isIncludedInReference.
      /// </summary>
      IEnumerable<JwpubParagraphMarkerViewModel> ConvertToViewModels(IPublication publication, DocumentVideoMarkerLookup markerLookup, Func<MepsDocumentId, ParagraphIndex, bool> isIncludedInReference)
      {
         // Flattens the lookup (document → paragraph → markers) into triples and groups them by
         // VideoMarkerId, so a marker spanning several paragraphs becomes one entry. A marker in
         // paragraphs 2 and 3 of document 100 yields (marker, {100: [2, 3]}), keeping the first
         // marker instance.
         var paragraphsByMarker = markerLookup
            .SelectMany((docIdPara) => docIdPara.Value.SelectMany((entry) => entry.Value.Select((marker) => (docId: docIdPara.Key, paragraph: entry.Key, marker: marker))))
            .GroupBy((entry) => entry.marker.VideoMarkerId)
            .ToDictionary((entry) => entry.Key,
               (entry) => (marker: entry.First().marker, paragraphs: entry.GroupBy((docIdPara) => docIdPara.docId, (docIdPara) => docIdPara.paragraph)
                  .ToDictionary((docIdGroup) => docIdGroup.Key, (docIdGroup) => (IEnumerable<ParagraphIndex>)docIdGroup)));

         // These two values are shared by every loader created below and change as loaders run, so
         // the results depend on which markers load first.
         var loadedReferenceLocations = new HashSet<(MepsDocumentId docId, ParagraphIndex paragraph)>();
         var previousMarkerImages = Enumerable.Empty<Multimedia>();
         // Called only when a marker's references are requested. If any of its paragraphs was
         // already claimed by a marker loaded earlier, it returns no references, so each
         // paragraph's references appear under only one marker.
         Func<IEnumerable<IMediaMarkerViewModel>> loadReferences(VideoMarker marker)
         {
            var locations = paragraphsByMarker[marker.VideoMarkerId].paragraphs
               .SelectMany((markerEntry) => markerEntry.Value.Select((paragraph) => (docId: markerEntry.Key, paragraph)));
            if (locations.Any((location) => loadedReferenceLocations.Contains(location)))
            {
               return () => Enumerable.Empty<IMediaMarkerViewModel>();
            }
            // Locations are claimed before the references are resolved, so a later marker that
            // overlaps them gets an empty list even if this resolution yields nothing.
            loadedReferenceLocations.UnionWith(locations);
            return () =>
            {
               var (resolvedRefs, remainingImages) = GetReferenceViewModels(marker, publication, previousMarkerImages);
               // The images referenced by this marker become the exclusion list for the next
               // marker that loads, so an image already offered is not repeated.
               previousMarkerImages = remainingImages;
               return resolvedRefs;
            };
         }
         // Ordered by start time. Each key is a view model, and its value says whether any of its
         // paragraphs passes isIncludedInReference.
         var vms = paragraphsByMarker
            .OrderBy((markerEntry) => markerEntry.Value.marker.StartTimeTicks)
            .ToDictionary(
               (markerEntry) => new JwpubParagraphMarkerViewModel(markerEntry.Value.paragraphs, MediaMarkerViewModel.FromJwpubMarker(
                  markerEntry.Value.marker,
                  (dialogInfo) =>
                  {
                     // Collects the labels of every distinct marker found in any of this marker's
                     // paragraphs. The first label titles the dialog, and the full list is passed
                     // as well.
                     var markerLabels = markerEntry.Value.paragraphs
                        .SelectMany((entry) => entry.Value.Select((paragraph) => (docId: entry.Key, paragraph)))
                        .SelectMany((location) => markerLookup[location.docId][location.paragraph])
                        .GroupBy((marker) => marker.VideoMarkerId)
                        .Select((group) => group.First())
                        .Select((marker) => marker.Label);
                     // The share link points at the first document and the first paragraph
                     // recorded for the marker.
                     return dialogInfo.CreateViewModel(
                        markerLabels.First(),
                        () => _shareGenerator.CreateShareDocumentLink(
                           markerLabels.First(),
                           publication.PublicationKey.MepsLanguage,
                           (int)markerEntry.Value.paragraphs.First().Key,
                           (int)markerEntry.Value.paragraphs.First().Value.First()),
                        markerLabels.ToArray());
                  },
                  () => Task.FromResult(loadReferences(markerEntry.Value.marker)()))),
               (markerEntry) => paragraphsByMarker[markerEntry.Key].paragraphs
                  .Any((docIdGroup) => docIdGroup.Value.Any((paragraph) => isIncludedInReference(docIdGroup.Key, paragraph))));
         // Rekeyed by the inner marker view model so OrderAndFocus can set focus on it. The keys
         // of vms are returned.
         vms.ToDictionary((entry) => entry.Key.Marker, (entry) => entry.Value)
            .OrderAndFocus();
         return vms.Keys;
      }
      /// <summary>
      /// Builds one verse marker view model per marked verse. Focus follows isIncludedInReference,
      /// and references are Bible citations resolved by the local loadReferences.
      /// </summary>
      IEnumerable<JwpubVerseMarkerViewModel> ConvertToViewModels(IBible bible, IReadOnlyDictionary<BibleVerseId, VideoMarker> videoMarkers, Func<BibleVerseId, bool> isIncludedInReference)
      {
         // Each marker view model is keyed to its verse id, so the focused and reordered markers
         // can be mapped back to their verses below.
         var markerToVerseId = videoMarkers.ToDictionary((entry) => (IMediaMarkerViewModel)MediaMarkerViewModel.FromJwpubMarker(
            entry.Value,
            (dialogInfo) => dialogInfo.CreateViewModel(
               entry.Value.Label,
               () => _shareGenerator.CreateShareBibleVerseLink(bible.PublicationKey.MepsLanguage, entry.Key, bible.BibleInfoForCitations)),
            () => Task.FromResult(loadReferences(entry.Value))),
            (entry) => entry.Key);
         // The markers come back from OrderAndFocus, and each is paired again with its verse id
         // through markerToVerseId.
         return markerToVerseId
            .ToDictionary(
               (entry) => entry.Key,
               (entry) => isIncludedInReference(entry.Value))
            .OrderAndFocus()
            .Select((marker) => new JwpubVerseMarkerViewModel(markerToVerseId[marker], marker));

         // Resolves the Bible citations referenced by a marker into reference view models, in the
         // Bible's own language and citation scheme.
         IEnumerable<IMediaMarkerViewModel> loadReferences(VideoMarker marker)
         {
            var citations = bible.GetReferencedBibleCitations(marker);
            var language = _mepsUnit.GetLanguage(bible.PublicationKey.MepsLanguage);
            var bibleInfo = bible.BibleInfoForCitations;
            var bibleClues = _mepsUnit.GetBibleCluesInfo(bibleInfo, language.Id);
            return citations
               .Select((citation) =>
               {
                  // A citation is split into one citation per chapter. A citation that yields none
                  // becomes null and is dropped by the Where below.
                  var chapterCitations = _mepsUnit.GetBibleChapterCitations(bibleInfo, language.Id, (int)citation.FirstBibleVerseId, (int)citation.LastBibleVerseId).ToList();
                  if (!chapterCitations.Any())
                  {
                     return null;
                  }
                  Func<BibleChapterCitation, (int? firstVerseId, int? lastVerseId)> getVerseIds;
                  // A single-chapter citation can reuse its own verse ids. A citation spanning
                  // chapters 3 and 4 is split in two, and each part recomputes its first and last
                  // ids from its own verse numbers.
                  if (chapterCitations.Count == 1)
                  {
                     getVerseIds = (_) => ((int?)citation.FirstBibleVerseId, (int?)citation.LastBibleVerseId);
                  }
                  else
                  {
                     getVerseIds = (chapterCitation) => (
                        (int?)_mepsUnit.GetVerseId(bibleInfo, chapterCitation.ChapterLocation.BookNumber, chapterCitation.ChapterLocation.ChapterNumber, (int)chapterCitation.FirstVerseNumber),
                        (int?)_mepsUnit.GetVerseId(bibleInfo, chapterCitation.ChapterLocation.BookNumber, chapterCitation.ChapterLocation.ChapterNumber, (int)chapterCitation.LastVerseNumber));
                  }
                  return chapterCitations.Select((chapterCitation) =>
                  {
                     return MediaReferenceMarkerViewModel.ForVideoReference(
                        chapterCitation.FormatVerseLocation(bibleClues, ReferenceFormatting.BookNameFormat.Standard),
                        default,
                        getPlayerViewModel: async (interactions) =>
                        {
                           // Verse ids are computed only when a player is requested, not when the
                           // references are listed.
                           var (firstVerseId, lastVerseId) = getVerseIds(chapterCitation);
                           return await CreateInstalledBiblePlayerViewModelAsync(bible, chapterCitation.ChapterLocation, firstVerseId, lastVerseId, interactions);
                        });
                  });
               })
               .Where((markerVm) => markerVm != null)
               .SelectMany((markerVm) => markerVm)
               .ToList();
         }
      }

      /// <summary>
      /// Prefers an installed Bible in the target language, opened with a fixed key symbol.
      /// Otherwise it falls back to a remote player for the chapter citation.
      /// </summary>
      async Task<IPlayerViewModel> CreateBiblePlayerViewModelAsync(BibleCitation citation, BibleChapterCitation chapterCitation, LanguageId language, BibleInfo sourceBibleInfo, bool isSingleChapterCitation, IDialogInteractionViewModel interactions)
      {
         var targetBible = await _publicationCollection.OpenBibleAsync(new PublicationKey((int)language, "nwt"));
         IPlayerViewModel player;
         if (targetBible is { })
         {
            var targetBibleInfo = targetBible.BibleInfoForCitations;
            var book = chapterCitation.ChapterLocation.BookNumber;
            var chapter = chapterCitation.ChapterLocation.ChapterNumber;
            // Source ids are reused only for a single-chapter citation in a Bible with the same
            // citation scheme name. Otherwise the verse numbers are mapped to ids in the target
            // Bible's scheme.
            var (targetFirstVerseId, targetLastVerseId) = isSingleChapterCitation && targetBibleInfo.Name == sourceBibleInfo.Name
               ? ((int?)citation.FirstBibleVerseId, (int?)citation.LastBibleVerseId)
               : ((int?)_mepsUnit.GetVerseId(targetBibleInfo, book, chapter, (int)chapterCitation.FirstVerseNumber),
                  (int?)_mepsUnit.GetVerseId(targetBibleInfo, book, chapter, (int)chapterCitation.LastVerseNumber));
            player = await CreateInstalledBiblePlayerViewModelAsync(targetBible, chapterCitation.ChapterLocation,
               targetFirstVerseId,
               targetLastVerseId,
               interactions);
         }
         else
         {
            // With no installed Bible, a remote player is built. A null player returns null, and a
            // created player is loaded and focused before it is returned.
            player = await _playerGenerator.FromRemoteBibleCitation(chapterCitation, language, interactions);
            if (player is null)
            {
               return null;
            }
            await player.LoadAndFocus();
         }
         return player;
      }

      async Task<IPlayerViewModel> CreateInstalledBiblePlayerViewModelAsync(
         IBible targetBible, ChapterLocation citationChapterLocation, int? citationFirstVerseId, int? citationLastVerseId,
         IDialogInteractionViewModel interactions)
      {
         // If either id is null, the user is told that the citation has no verse markers.
         if (!citationFirstVerseId.HasValue || !citationLastVerseId.HasValue)
         {
            await interactions.Inform.Handle(InformDialog.VODRVCitationHasNoVerseMarkers);
            return null;
         }
         // A single key for the chapter's video (book number and, as track, the chapter number) is
         // used both to find the chapter document and to look up an installed media card.
         var keyBuilder = new MediaKey.Builder
         {
            MepsLanguage = targetBible.PublicationKey.MepsLanguage,
            KeySymbol = targetBible.PublicationKey.KeySymbol,
            BookNumber = (int)citationChapterLocation.BookNumber,
            MediaType = MediaType.Video,
            Track = (int)citationChapterLocation.ChapterNumber
         };
         // If no chapter document exists, or it maps to no book, null is returned without
         // informing the user.
         if (targetBible.GetDocument((MediaKey)keyBuilder) is not Document bibleChapterDoc || targetBible.GetBookNumberForDocument(bibleChapterDoc) is null)
         {
            return null;
         }

         // Markers are limited to verses inside the citation. An empty result means the chapter
         // has no markers for it, and the user is told so.
         var videoMarkers = GetMediaMarkerViewModels(citationChapterLocation, citationFirstVerseId.Value, citationLastVerseId.Value, targetBible);
         if (!videoMarkers.Any())
         {
            await interactions.Inform.Handle(InformDialog.VODRVCitationHasNoVerseMarkers);
            return null;
         }
         // With a media card for the chapter, a chapter player is built. Otherwise a player is
         // built from the whole Bible, which also receives the dialog interactions.
         var mediaCard = await _mediaCollection.GetMediaCardAsync((MediaKey)keyBuilder);
         IPlayerViewModel player;
         if (mediaCard is { })
         {
            player = await _playerGenerator.FromInstalledBibleChapter(targetBible, mediaCard, citationChapterLocation, videoMarkers);
         }
         else
         {
            player = await _playerGenerator.FromInstalledBible(targetBible, citationChapterLocation, videoMarkers, interactions);
         }
         if (player is null)
         {
            return null;
         }
         // The player is loaded and focused before it is returned, as on the remote path.
         await player.LoadAndFocus();
         return player;
      }

      (IReadOnlyList<(uint? sortPosition, IMediaMarkerViewModel viewModel)>, IEnumerable<Multimedia> remainingImages) GetMultimediaReferences(IPublication publication, VideoMarker marker, IEnumerable<Multimedia> previousMarkerImages)
      {
         // Only audio and image multimedia become references.
         var majorTypeFilter = new[] {
            MajorMediaType.Audio,
            MajorMediaType.Image };
         // could filter by MajorMediaType here, but in cases like sjjm, we need to filter by keySymbol
         var references = publication.GetReferencedMultimedia(marker);
         // Excludes the marker's own multimedia, any type other than audio or image, items with
         // SuppressZoom, images already offered by the previous marker, and items whose key symbol
         // matches the excluded symbol. Images become ImageReferenceMarkerViewModel and audio
         // becomes MediatorReferenceMarkerViewModel.
         return (references
            .Where((media) => media.MultimediaId != marker.MultimediaId && majorTypeFilter.Contains(media.MultimediaType.MajorType) && !media.SuppressZoom
               && !previousMarkerImages.Any((previous) => previous.MultimediaId == media.MultimediaId)
               && (media.KeySymbol.HasValue ? (string)media.KeySymbol.Value : null) != "sjjm")
            .Select((media) =>
            {
               // The second tuple element holds every image the marker references, unfiltered. It
               // becomes previousMarkerImages for the next marker.
               var sortOrder = (uint?)media.SortPosition;
               return (sortOrder, media.MultimediaType.MajorType == MajorMediaType.Image
                   ? new ImageReferenceMarkerViewModel(media, publication, _playlistSelectorGenerator, _playlistItemAdder) as IMediaMarkerViewModel
                   : new MediatorReferenceMarkerViewModel(publication, media, _mediator, _playerGenerator, _mediaCollection, _remoteImageCache));
            })
            .ToList(), references.Where((mm) => mm.MultimediaType.MajorType == MajorMediaType.Image));
      }

      /// <summary>
      /// Extracts that quote paragraphs become extract references. Extracts without a begin
      /// paragraph become publication references that use the table-of-contents generator.
      /// </summary>
      IEnumerable<(uint? sortPosition, IMediaMarkerViewModel viewModel)> GetExtractReferences(IPublication publication, VideoMarker marker) =>
         publication.GetReferencedExtracts(marker)
            .Select((extract) =>
            {
               var sortOrder = (uint?)extract.SortPosition;
               return (sortOrder, !IsTocReference(extract)
                   ? new ExtractReferenceMarkerViewModel(extract, publication, _publicationCollection, _mediaCollection, _catalogClient, _playerGenerator, _imageLocator) as IMediaMarkerViewModel
                   : new PublicationReferenceMarkerViewModel(extract, publication, _publicationCollection, _catalogClient, _installer, _tocGenerator, _imageLocator));
            });

      /// <summary>
      /// An extract that quotes no paragraphs points at the publication as a whole.
      /// </summary>
      static bool IsTocReference(Extract extract) => extract.RefBeginParagraphOrdinal == null;

      /// <summary>
      /// Each internal link becomes a reference that opens its target through the player generator,
      /// keeping the link's sort position.
      /// </summary>
      IEnumerable<(uint? sortPosition, IMediaMarkerViewModel viewModel)> GetInternalLinkReferences(IPublication publication, VideoMarker marker) =>
         publication.GetReferencedInternalLinks(marker)
            .Select((link) =>
            {
               var sortOrder = (uint?)link.SortPosition;
               return (sortOrder, (IMediaMarkerViewModel)new InternalLinkReferenceMarkerViewModel(publication, link, _playerGenerator));
            });

      /// <summary>
      /// Each citation is split per chapter with the source publication's citation scheme and
      /// language. Every chapter part shares the citation's sort position, so the parts stay
      /// together when sorted.
      /// </summary>
      IEnumerable<(uint? sortPosition, IMediaMarkerViewModel viewModel)> GetBibleCitationReferences(IPublication publication, VideoMarker sourceMarker)
      {
         var language = _mepsUnit.GetLanguage(publication.PublicationKey.MepsLanguage);
         var sourceBibleInfo = publication.BibleInfoForCitations;
         var bibleClues = _mepsUnit.GetBibleCluesInfo(sourceBibleInfo, language.Id);
         return publication.GetReferencedBibleCitations(sourceMarker)
            .SelectMany((citation) =>
            {
               // chapterCitations.Count is captured by the player lambda. When it is 1,
               // CreateBiblePlayerViewModelAsync may reuse the citation's own verse ids.
               var chapterCitations = _mepsUnit.GetBibleChapterCitations(sourceBibleInfo, language.Id, (int)citation.FirstBibleVerseId, (int)citation.LastBibleVerseId).ToList();
               return chapterCitations.Select((chapterCitation) =>
               {
                  var sortOrder = (uint?)citation.SortPosition;
                  return (sortOrder, (IMediaMarkerViewModel)MediaReferenceMarkerViewModel.ForVideoReference(
                     chapterCitation
                        .FormatVerseLocation(bibleClues, ReferenceFormatting.BookNameFormat.Standard),
                     default,
                     getPlayerViewModel: async (interactions) => await CreateBiblePlayerViewModelAsync(citation, chapterCitation, language.Id, sourceBibleInfo, (chapterCitations.Count == 1), interactions)));
               });
            });
      }

      /// <summary>
      /// Index of the range's last paragraph: a range starting at 5 with 3 paragraphs covers 5, 6
      /// and 7, so this returns 7.
      /// </summary>
      static uint GetLastParagraphIndex(PlaylistItemMarkerParagraphRange range) =>
         range.StartParagraphIndex + (range.ParagraphCount - 1u);
   }
}
