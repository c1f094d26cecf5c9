/*
 * Presents one playlist entry to the UI. Static factories build a display subtitle and a grouping
 * subtitle from whichever source describes the entry, then pass them with the playlist item to the
 * constructor. Sources include a local or remote Bible chapter, a document or clip, catalog media
 * and uncataloged media. Context-menu actions either run on the wrapped IPlaylistItem (rename,
 * delete) or are raised as signals on subjects for an owner to act on (ungroup, add to playlist,
 * duplicate). Navigation is signalled with a flag that tells plain selection (false) from trimming
 * (true).
 */
namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    using System;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    using FFImageLoading.Cache;
    using ReactiveUI;
    using ReactiveUI.Fody.Helpers;
    using Splat;
    using Bradano.RenreRix.Core.IO;
    using Bradano.RenreRix.Forms.ImageLoading;
    using Bradano.RenreRix.Forms.Interactions;
    using Bradano.RenreRix.Forms.Recents;
    using Bradano.RenreRix.App.Strings;
    using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
    using Bradano.RenreRix.Meps.Catalog;
    using Bradano.RenreRix.Meps.JWPub;
    using Bradano.RenreRix.Services.References;
    using Bradano.Meps.RenreRix.Userdata.Playlists;
    using Bradano.Meps.MepsUnit.Entity;
    using Bradano.Meps.XPlat.Core.Gatekeeper;
    using Xamarin.Forms;

    public partial class PlaylistItemViewModel : ReactiveObject, IPlaylistItemViewModel, IImageLoadable, IDialogInteractionViewModel, IGatekeeperClient, INavigateTo<bool>, IEnableLogger
    {
        private readonly CompositeDisposable _disposables;
        /// <summary>
        /// The playlist entry shown by this view model; rename, delete and trim requests are
        /// forwarded to it.
        /// </summary>
        private readonly IPlaylistItem _playlistItem;
        /// <summary>
        /// Carries navigation requests: Select pushes false and the Trim menu action pushes true,
        /// so a subscriber can tell plain opening from opening for trimming.
        /// </summary>
        private readonly Subject<bool> _navigateSubject;
        /// <summary>
        /// These three subjects only signal. The view model does no ungroup, add or duplicate work
        /// itself and leaves it to whoever observes them.
        /// </summary>
        private readonly Subject<Unit> _ungroupRequested;
        private readonly Subject<Unit> _addToPlaylistRequested;
        private readonly Subject<Unit> _duplicateRequested;
        private ImageSource _imageSource;

        public Interaction<InformDialog, Unit> Inform { get; }

        public Interaction<PromptDialog, PromptOption> Prompt { get; }

        public Interaction<string, string> Rename { get; }

        public bool IsPendingImport { get; }

        public IObservable<Unit> AddToPlaylistRequested { get; }

        public IObservable<Unit> DuplicateRequested { get; }

        public IObservable<Unit> UngroupRequested { get; }

        public bool ShowDuration { get; }

        public bool IsGrouped { get; }

        [Reactive]
        public string Title { get; private set; }

        [Reactive]
        public string PublicationSubtitle { get; private set; }

        public string GroupingSubtitle { get; }

        public TimeSpan ClipStartTime { get; }

        [Reactive]
        public TimeSpan Duration { get; private set; }

        public TimeSpan BaseDuration { get; }

        [Reactive]
        public TimeSpan StartTrimOffset { get; private set; }

        [Reactive]
        public TimeSpan EndTrimOffset { get; private set; }

        [Reactive]
        public bool IsTrimmed { get; private set; }

        [Reactive]
        public EndAction EndAction { get; set; }

        [Reactive]
        public string EndActionLabel { get; private set; }

        public ImageSource ImageSource
        {
            get => _imageSource;
            set
            {
                // A UriImageSource switches CacheType to All and raises its change before the new
                // source is published, so a bound loader already sees the cache setting when the
                // source changes. Other source types leave CacheType as it was.
                if (value is UriImageSource)
                {
                    CacheType = CacheType.All;
                    this.RaisePropertyChanged(nameof(CacheType));
                }

                this.RaiseAndSetIfChanged(ref _imageSource, value);
            }
        }

        public CacheType CacheType { get; private set; }

        public IObservable<bool> NavigateTo { get; }

        /// <summary>
        /// The subtitle is the publication short title, a middle dot, then the singular book
        /// abbreviation and chapter number. Whole chapters get no grouping subtitle.
        /// </summary>
        public static PlaylistItemViewModel FromWholeBibleChapter(IPlaylistItem playlistItem, IPublicationCard publicationCard, BookNames bookNames, ChapterNumber chapterNumber, IFolder userdataFolder)
        {
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: $"{publicationCard.ShortTitle} · {bookNames.StandardSingularBookAbbreviation} {chapterNumber}",
                groupingSubtitle: string.Empty,
                userdataFolder: userdataFolder);
        }

        /// <summary>
        /// Same layout as a whole chapter, but the location text is formatted from the citation and
        /// clues with abbreviated book names.
        /// </summary>
        public static PlaylistItemViewModel FromBibleChapterClip(IPlaylistItem playlistItem, IPublicationCard publicationCard, BibleChapterCitation citation, BibleCluesInfo clues, IFolder userdataFolder)
        {
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: publicationCard.ShortTitle + " · " + ReferenceFormatting.FormatVerseLocation(citation, clues, ReferenceFormatting.BookNameFormat.Abbreviation),
                groupingSubtitle: string.Empty,
                userdataFolder: userdataFolder);
        }

        /// <summary>
        /// Remote chapters use the catalog short title and the full standard book name rather than
        /// the abbreviation.
        /// </summary>
        public static PlaylistItemViewModel FromRemoteBibleChapter(IPlaylistItem playlistItem, ICatalogPublicationItem catalogItem, BookNames bookNames, ChapterNumber chapterNumber, IFolder userdataFolder)
        {
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: $"{catalogItem.ShortTitle} · {bookNames.StandardBookName} {chapterNumber}",
                groupingSubtitle: string.Empty,
                userdataFolder: userdataFolder);
        }

        /// <summary>
        /// An issue title, when the card has issue properties, wins over the short title, and the
        /// document's view title follows the separator. The grouping subtitle is the feature title,
        /// or the context title when that is null.
        /// </summary>
        public static PlaylistItemViewModel FromWholeDocument(IPlaylistItem playlistItem, IPublication publication, Bradano.Meps.Jwpub.Entity.Document document, IFolder userdataFolder)
        {
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: (publication.PublicationCard.IssueProperties?.Title ?? publication.PublicationCard.ShortTitle) + " · " + publication.GetViewTitle(document.MepsDocumentId),
                groupingSubtitle: document.FeatureTitle ?? document.ContextTitle,
                userdataFolder: userdataFolder);
        }

        /// <summary>
        /// Clip subtitles come from the document's view item, and the grouping subtitle comes from
        /// the clip's paragraph and verse markers, shortened to fit the current device idiom.
        /// </summary>
        public static PlaylistItemViewModel FromDocumentClip(IPlaylistItem playlistItem, IPublication publication, Bradano.Meps.Jwpub.Entity.MepsDocumentId documentId, IFolder userdataFolder)
        {
            var viewItems = publication.GetPublicationViewItems(documentId);
            // A view item of the SuppController schema type is preferred; otherwise the first is
            // used. First throws InvalidOperationException if no view items come back for the
            // document.
            var viewItem = viewItems.FirstOrDefault(x => x.SchemaType == Bradano.Meps.Jwpub.Entity.DatabasePublicationSchemaType.SuppController) ?? viewItems.First();
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: (publication.PublicationCard.IssueProperties?.Title ?? publication.PublicationCard.ShortTitle) + " · " + viewItem.Title,
                groupingSubtitle: GetGroupingSubtitle(playlistItem, Device.Idiom),
                userdataFolder: userdataFolder);
        }

        /// <summary>
        /// The subtitle is the catalog issue title or, when that is null, the short title, with no
        /// separator or document title.
        /// </summary>
        public static PlaylistItemViewModel FromRemotePublicationDocument(IPlaylistItem playlistItem, ICatalogPublicationItem catalogPub, IFolder userdataFolder)
        {
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: catalogPub.IssueTitle ?? catalogPub.ShortTitle,
                groupingSubtitle: GetGroupingSubtitle(playlistItem, Device.Idiom),
                userdataFolder: userdataFolder);
        }

        public static PlaylistItemViewModel FromMediatorVideo(IPlaylistItem playlistItem, ICatalogMediaItem catalogItem, IFolder userdataFolder)
        {
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: catalogItem.Title,
                groupingSubtitle: string.Empty,
                userdataFolder: userdataFolder);
        }

        /// <summary>
        /// With no publication to name, the subtitle is just the singular book name and chapter
        /// number.
        /// </summary>
        public static PlaylistItemViewModel FromUnknownBible(IPlaylistItem playlistItem, BookNames bookNames, ChapterNumber chapterNumber, IFolder userdataFolder)
        {
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: $"{bookNames.StandardSingularBookName} {chapterNumber}",
                groupingSubtitle: string.Empty,
                userdataFolder: userdataFolder);
        }

        /// <summary>
        /// The subtitle is optional and passed on as given, so it may be null.
        /// </summary>
        public static PlaylistItemViewModel FromUncatalogedMedia(IPlaylistItem playlistItem, IFolder userdataFolder, string subtitle = null)
        {
            return new PlaylistItemViewModel(
                playlistItem: playlistItem,
                subtitle: subtitle,
                groupingSubtitle: string.Empty,
                userdataFolder: userdataFolder);
        }

        /// <summary>
        /// Plain selection: false asks for ordinary navigation rather than trimming.
        /// </summary>
        public void Select()
        {
            this._navigateSubject.OnNext(false);
        }

        /// <summary>
        /// Any action not matched below falls through and does nothing.
        /// </summary>
        public async Task HandleMenuActionAsync(PlaylistItemContextAction action)
        {
            switch (action)
            {
                case PlaylistItemContextAction.Rename:
                    {
                        // Awaiting the interaction waits until a handler answers; the handler
                        // receives the current title and returns the name to apply. The item is
                        // renamed only when the answer differs from the title.
                        var result = await this.Rename.Handle(this.Title);
                        if (result != this.Title)
                        {
                            await this._playlistItem.RenameAsync(result);
                        }
                    }

                    break;
                case PlaylistItemContextAction.Ungroup:
                    this._ungroupRequested.OnNext(Unit.Default);
                    break;
                case PlaylistItemContextAction.AddToPlaylist:
                    this._addToPlaylistRequested.OnNext(Unit.Default);
                    break;
                case PlaylistItemContextAction.Duplicate:
                    this._duplicateRequested.OnNext(Unit.Default);
                    break;
                case PlaylistItemContextAction.Trim:
                    // Trim changes nothing here; it only requests navigation with the trim flag
                    // set.
                    this._navigateSubject.OnNext(true);
                    break;
                case PlaylistItemContextAction.Delete:
                    // Deletion goes straight to the stored item, with no prompt in this method.
                    await this._playlistItem.DeleteAsync();
                    break;
            }
        }

        public void Trim(TimeSpan? startOffset, TimeSpan? endOffset)
        {
            // The returned task is not awaited, so this method returns before the trim completes.
            // Null offsets are passed through unchanged.
            this._playlistItem.TrimAsync(startOffset, endOffset);
        }

        private static string GetGroupingSubtitle(IPlaylistItem playlistItem, TargetIdiom deviceIdiom)
        {
            var paragraphMarkers = playlistItem.ParagraphMarkers;
            var verseMarkers = playlistItem.VerseMarkers;

            // With no markers at all the result is null rather than an empty string.
            if (!paragraphMarkers.Any() && !verseMarkers.Any())
            {
                return null;
            }

            // The resource is reused with its {language} placeholder removed, leaving text that
            // takes only the remaining count.
            var moreLanguagesFormat = AppResources.label_languages_3_or_more.Replace("{language}", string.Empty);
            // Phones show one label; every other idiom shows three.
            var viewLineCount = deviceIdiom == TargetIdiom.Phone ? 1 : 3;
            var totalMarkerCount = paragraphMarkers.Count + verseMarkers.Count;

            // Paragraph labels always come before verse labels. Only labels up to the view line
            // count are joined; the suffix stands for the rest.
            var subtitle = string.Join(", ", paragraphMarkers.Select(marker => marker.Label).Concat(verseMarkers.Select(marker => marker.Label)).Take(viewLineCount));

            // Example: on a tablet with two paragraph markers and three verse markers, the total
            // is 5. The join holds both paragraph labels and the first verse label, and {count}
            // becomes 2 in the appended suffix. On a phone with a single marker, no suffix is
            // added.
            if (totalMarkerCount > viewLineCount)
            {
                moreLanguagesFormat = moreLanguagesFormat.Replace("{count}", (totalMarkerCount - viewLineCount).ToString());
                subtitle += moreLanguagesFormat;
            }

            return subtitle;
        }

        /// <summary>
        /// Continue, Stop and Freeze each get their own label. Any other value, including one
        /// outside the named members, falls back to the repeat label.
        /// </summary>
        private static string GetEndActionLabel(EndAction endAction)
        {
            if (endAction == EndAction.Continue)
            {
                return AppResources.action_playlist_end_continue;
            }
            else if (endAction == EndAction.Stop)
            {
                return AppResources.action_playlist_end_stop;
            }
            else if (endAction == EndAction.Freeze)
            {
                return AppResources.action_playlist_end_freeze;
            }
            else
            {
                return AppResources.label_repeat;
            }
        }
    }
}
