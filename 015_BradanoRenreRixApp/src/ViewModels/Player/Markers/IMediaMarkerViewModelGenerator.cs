/*
 * Declares how marker view models are built for media from different sources. Overloads taking an
 * installed IBible yield verse markers, overloads taking an installed IPublication yield paragraph
 * markers, and overloads taking IMediaFile sequences build markers from those files.
 * GetParagraphMarkers returns a read-only dictionary keyed by marker view model, whose values are
 * the matching PlaylistItemParagraphMarker entries. GetVerseMarkers builds
 * PubMediaVerseMarkerViewModel values from media files for either a stored playlist item or a
 * chapter citation.
 */
using Bradano.RenreRix.Meps.JWPub;
using System.Collections.Generic;
using System.Collections.Immutable;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.RenreRix.App.Navigation;
using Bradano.Meps.MepsUnit;
using Bradano.RenreRix.App.Player.Markers;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public interface IMediaMarkerViewModelGenerator
    {
        IEnumerable<JwpubVerseMarkerViewModel> GetMediaMarkerViewModels(ChapterLocation chapterLocation, IBible bible);
        IEnumerable<JwpubVerseMarkerViewModel> GetMediaMarkerViewModels(BibleFinderLink link, IBible bible);
        IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(Document document, IPublication publication);
        IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(Extract extract, IPublication targetPublication);
        IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(DocumentFinderLink link, IPublication targetPublication);
        IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(InternalLink link, IPublication publication);
        /// <summary>
        /// Combines media files with a BibleFinderLink, so it yields verse markers rather than
        /// paragraph markers.
        /// </summary>
        IEnumerable<PubMediaVerseMarkerViewModel> GetMediaMarkerViewModels(IEnumerable<IMediaFile> files, BibleFinderLink link);
        /// <summary>
        /// The only overload with no location context; it returns the general IMediaMarkerViewModel
        /// type rather than a verse or paragraph marker.
        /// </summary>
        IEnumerable<IMediaMarkerViewModel> GetMediaMarkerViewModels(IEnumerable<IMediaFile> mediaFiles);
        IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(IEnumerable<IMediaFile> mediaFiles, DocumentFinderLink link);
        /// <summary>
        /// Unlike the link and extract forms, this one needs both the stored playlist item and a
        /// DocumentLocation.
        /// </summary>
        IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(IEnumerable<IMediaFile> mediaFiles, IPlaylistItem playlistItem, Bradano.Meps.RenreRix.Userdata.Locations.DocumentLocation docLocation);
        IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(IEnumerable<IMediaFile> mediaFiles, Extract extract);
        IEnumerable<PubMediaVerseMarkerViewModel> GetVerseMarkers(IEnumerable<IMediaFile> files, IPlaylistItem playlistItem);
        IEnumerable<PubMediaVerseMarkerViewModel> GetVerseMarkers(IEnumerable<IMediaFile> files, BibleChapterCitation citation);
    }
}
