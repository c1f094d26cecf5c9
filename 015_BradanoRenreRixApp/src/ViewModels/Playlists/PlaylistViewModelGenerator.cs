/*
 * Builds the view models behind the playlist screens. CreatePlaylistViewModelAsync resolves the
 * user-data folder and the needed services from the service locator, then wraps a playlist in a
 * PlaylistViewModel. The From* methods take a playlist item and the metadata found for it, and
 * build a nested PlaylistItemViewModel whose publication subtitle and grouping subtitles are
 * formatted here. That item view model copies the playlist item's observable label, thumbnail,
 * trim offsets and end action into reactive properties. It recalculates the displayed duration
 * whenever a trim changes and writes end-action changes back to the item. User requests such as
 * navigate, ungroup, duplicate and add to playlist are exposed as observables, fed by the more
 * menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.References;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.PubMedia;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public class PlaylistViewModelGenerator : IPlaylistViewModelGenerator
    {
        /// <summary>
        /// Services are looked up through this locator on every CreatePlaylistViewModelAsync call
        /// rather than held as fields.
        /// </summary>
        private readonly CommonServiceLocator.IServiceLocator _serviceLocator;

        // These are the maximum values that will allow a two-column grid to be created.
        private const int RegularGroupingItemsCount = 3;
        /// <summary>
        /// RegularGroupingItemsCount feeds RegularGroupingSubtitle and this one feeds
        /// CompactGroupingSubtitle, as the maxItems argument of GetGroupingSubtitle.
        /// </summary>
        private const int CompactGroupingItemsCount = 1;

        public PlaylistViewModelGenerator(CommonServiceLocator.IServiceLocator serviceLocator = null)
        {
            // When no locator is passed in, ServiceLocator.Current is read once here and kept for
            // the generator's lifetime.
            _serviceLocator = serviceLocator ?? ServiceLocator.Current;
        }

        public async Task<IPlaylistViewModel> CreatePlaylistViewModelAsync(IPlaylist playlist)
        {
            // The folder is fetched anew on each call, and the same instance is handed to the
            // playlist view model.
            var userdataFolder = await _serviceLocator.GetInstance<IFileStorage>()
                .GetFolder(RenviniaFileStorage.UserDataFolderPath);

            return new PlaylistViewModel(
                playlist,
                userdataFolder,
                _serviceLocator.GetInstance<IPlaylistItemInfoLoader>(),
                _serviceLocator.GetInstance<IPlaylistItemAdder>(),
                _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>(),
                _serviceLocator.GetInstance<IPublicationCollection>(),
                _serviceLocator.GetInstance<IBackupRestoreService>(),
                _serviceLocator.GetInstance<IPlayerViewModelGenerator>());
        }

        // The remaining methods are all intended for use by implementations of IPlaylistItemInfoLoader.

        public IPlaylistItemViewModel FromWholeBibleChapter(IPlaylistItem playlistItem,
            IPublicationCard publicationCard,
            BookNames bookNames, ChapterNumber chapterNumber, IFolder userdataFolder)
        {
            // The formatted string becomes the item's PublicationSubtitle, not its Title; Title
            // always comes from the playlist item's Label stream. For example, "ShortTitle · Abbr
            // 3". Empty grouping subtitles mean no marker labels are shown.
            return new PlaylistItemViewModel(
                $"{publicationCard.ShortTitle} · {bookNames.StandardSingularBookAbbreviation} {chapterNumber}",
                String.Empty,
                String.Empty,
                playlistItem,
                userdataFolder);
        }

        public IPlaylistItemViewModel FromBibleChapterClip(IPlaylistItem playlistItem,
            IPublicationCard publicationCard,
            BibleChapterCitation citation, BibleCluesInfo clues, IFolder userdataFolder)
        {
            // Same shape as FromWholeBibleChapter, but the part after the dot is the verse
            // location formatted from the citation and clues with the standard book-name format.
            return new PlaylistItemViewModel(
                $"{publicationCard.ShortTitle} · {ReferenceFormatting.FormatVerseLocation(citation, clues, ReferenceFormatting.BookNameFormat.Standard)}",
                String.Empty,
                String.Empty,
                playlistItem,
                userdataFolder);
        }

        public IPlaylistItemViewModel FromRemoteBibleChapter(IPlaylistItem playlistItem,
            ICatalogPublication catalogItem,
            BookNames bookNames, ChapterNumber chapterNumber, IFolder userdataFolder)
        {
            // Same output as FromWholeBibleChapter, except the short title comes from the catalog
            // entry instead of a publication card.
            return new PlaylistItemViewModel(
                $"{catalogItem.ShortTitle} · {bookNames.StandardSingularBookAbbreviation} {chapterNumber}",
                String.Empty,
                String.Empty,
                playlistItem,
                userdataFolder);
        }

        public IPlaylistItemViewModel FromWholeDocument(
            IPlaylistItem playlistItem, IPublication publication,
            Document document, IFolder userdataFolder)
        {
            // FeatureTitle wins when it is non-null; otherwise ContextTitle is used. The result
            // may still be null, and it is passed as both grouping subtitles.
            var subtitle = document.FeatureTitle ?? document.ContextTitle;

            // An issue title, when the card has issue properties with a title, replaces the short
            // title ahead of the document's view title.
            return new PlaylistItemViewModel(
                $"{publication.PublicationCard.IssueProperties?.Title ?? publication.PublicationCard.ShortTitle} · {publication.GetViewTitle(document.MepsDocumentId)}",
                subtitle,
                subtitle,
                playlistItem,
                userdataFolder);
        }

        public IPlaylistItemViewModel FromDocumentClip(
            IPlaylistItem playlistItem, IPublication publication,
            MepsDocumentId documentId, IFolder userdataFolder)
        {
            // If no item has the PublicationView schema type, the first item is used. If the
            // document has no view items at all, First() throws InvalidOperationException.
            var viewItems = publication.GetPublicationViewItems(documentId);
            // First try to get a view item with a schema type of publication view,
            // denoting that it's a view that the client sees and can navigate to.
            // If none exist then fall back to the first item and hope that it's the right one.
            var titleSource = viewItems.FirstOrDefault(x =>
                                  x.SchemaType == PublicationViewSchemaType.PublicationView) ?? viewItems.First();

            // Both subtitles list the item's marker labels: up to RegularGroupingItemsCount labels
            // for the regular one and CompactGroupingItemsCount for the compact one.
            return new PlaylistItemViewModel(
                $"{publication.PublicationCard.IssueProperties?.Title ?? publication.PublicationCard.ShortTitle} · {titleSource.Title}",
                GetGroupingSubtitle(playlistItem, RegularGroupingItemsCount),
                GetGroupingSubtitle(playlistItem, CompactGroupingItemsCount),
                playlistItem,
                userdataFolder);
        }

        public IPlaylistItemViewModel FromRemotePublicationDocument(IPlaylistItem playlistItem,
            ICatalogPublication catalogPub,
            IFolder userdataFolder)
        {
            // The publication subtitle is only the issue title, or the short title when there is
            // none; no document title is appended.
            return new PlaylistItemViewModel(catalogPub.IssueTitle ?? catalogPub.ShortTitle,
                GetGroupingSubtitle(playlistItem, RegularGroupingItemsCount),
                GetGroupingSubtitle(playlistItem, CompactGroupingItemsCount),
                playlistItem, userdataFolder);
        }

        public IPlaylistItemViewModel FromMediatorVideo(IPlaylistItem playlistItem,
            IMediaItem mediatorItem,
            IFolder userdataFolder)
        {
            return new PlaylistItemViewModel(mediatorItem.Title,
                String.Empty,
                String.Empty,
                playlistItem, userdataFolder);
        }

        public IPlaylistItemViewModel FromUnknownBible(IPlaylistItem playlistItem,
            BookNames bookNames, ChapterNumber chapterNumber, IFolder userdataFolder)
        {
            // Unlike the publication-based methods, this uses the full singular book name and has
            // no publication prefix, for example "BookName 3".
            return new PlaylistItemViewModel(
                $"{bookNames.StandardSingularBookName} {chapterNumber}",
                String.Empty,
                String.Empty,
                playlistItem,
                userdataFolder);
        }

        public IPlaylistItemViewModel FromUncatalogedMedia(IPlaylistItem playlistItem,
            IFolder userdataFolder, string subtitle = null)
        {
            // A null subtitle is allowed. It makes the item view model fill PublicationSubtitle
            // from the first non-empty Title instead.
            return new PlaylistItemViewModel(subtitle,
                String.Empty,
                String.Empty,
                playlistItem, userdataFolder);
        }

        /// <summary>
        /// Paragraph marker labels come before verse marker labels, and the combined array is
        /// passed to LabelMaker together with maxItems.
        /// </summary>
        private static string GetGroupingSubtitle(IPlaylistItem playlistItem, int maxItems)
        {
            return LabelMaker.CreateGroupedLabel(
                maxItems,
                playlistItem.ParagraphMarkers.Select(marker => marker.Label)
                    .Concat(playlistItem.VerseMarkers.Select(marker => marker.Label))
                    .ToArray());
        }

        /// <summary>
        /// Item view model that copies one playlist item's observable state into bindable
        /// properties and turns menu choices into request observables or direct calls on the item.
        /// </summary>
        private sealed class PlaylistItemViewModel : ReactiveObject, IPlaylistItemViewModel
        {
            /// <summary>
            /// Holds the subscriptions to the playlist item's thumbnail, label, trim and end-action
            /// streams.
            /// </summary>
            private readonly CompositeDisposable _disposables;
            /// <summary>
            /// True is pushed for the trim menu action and false by Select, so one observable
            /// serves both kinds of navigation.
            /// </summary>
            private readonly Subject<bool> _navigateSubject;
            private readonly Subject<Unit> _ungroupRequested;
            private readonly Subject<Unit> _addToPlaylistRequested;
            private readonly Subject<Unit> _duplicateRequested;
            private readonly IPlaylistItem _playlistItem;

            public PlaylistItemViewModel(string? publicationSubtitle, string regularGroupingSubtitle,
                string compactGroupingSubtitle, IPlaylistItem playlistItem, IFolder userdataFolder)
            {
                _disposables = new CompositeDisposable();
                _navigateSubject = new Subject<bool>();
                _ungroupRequested = new Subject<Unit>();
                _addToPlaylistRequested = new Subject<Unit>();
                _duplicateRequested = new Subject<Unit>();
                Inform = new Interaction<InformDialog, Unit>();
                Prompt = new Interaction<PromptDialog, PromptOption>();
                Rename = new Interaction<string, string>();
                // Null checks run before any subscription is created, so a null item or folder
                // fails construction outright.
                _playlistItem = playlistItem ?? throw new ArgumentNullException(nameof(playlistItem));
                userdataFolder = userdataFolder ?? throw new ArgumentNullException(nameof(userdataFolder));
                NavigateRequested = _navigateSubject.AsObservable();

                // Both marker kinds count toward grouping; for example, one paragraph marker plus
                // one verse marker totals 2, so the item is grouped and offers Ungroup.
                IsGrouped = playlistItem.ParagraphMarkers.Count + playlistItem.VerseMarkers.Count > 1;
                RegularGroupingSubtitle = regularGroupingSubtitle;
                CompactGroupingSubtitle = compactGroupingSubtitle;
                Duration = playlistItem.BaseDuration;
                BaseDuration = playlistItem.BaseDuration;
                AddToPlaylistRequested = _addToPlaylistRequested.AsObservable();
                DuplicateRequested = _duplicateRequested.AsObservable();
                UngroupRequested = _ungroupRequested.AsObservable();
                // Image items show no duration, and the Trim menu option is left out for them.
                ShowDuration = playlistItem.MediaType != PlaybackMediaType.Image;

                // Verse markers take precedence: the clip starts at the first verse marker's start
                // time, else at the first paragraph marker's start time, else at zero.
                ClipStartTime = playlistItem.VerseMarkers.FirstOrDefault()?.MarkerStartTime ??
                                playlistItem.ParagraphMarkers.FirstOrDefault()?.MarkerStartTime ?? TimeSpan.Zero;
                // Subtracts the end transition of the last verse marker; with no verse markers it
                // uses the first paragraph marker's transition, and zero with no markers.
                Duration = Duration -
                           (playlistItem.VerseMarkers.LastOrDefault()?.MarkerEndTransitionDuration ??
                            playlistItem.ParagraphMarkers.FirstOrDefault()?.MarkerEndTransitionDuration ??
                            TimeSpan.Zero);

                // The option list is rebuilt on each execution. The order is add to playlist,
                // duplicate, rename, then trim and ungroup when they apply, and delete last.
                ShowMoreMenu = ReactiveCommand.Create(() =>
                {
                    var menuOptions = new List<MenuOptionViewModel>();

                    menuOptions.Add(MenuOptionViewModel.WithAction(AppResources.action_add_to_playlist,
                        () => _addToPlaylistRequested.OnNext(Unit.Default)));
                    menuOptions.Add(MenuOptionViewModel.WithAction(AppResources.action_duplicate,
                        () => _duplicateRequested.OnNext(Unit.Default)));
                    menuOptions.Add(MenuOptionViewModel.WithAsyncAction(AppResources.action_rename,
                        async () =>
                        {
                            // The view answers the Rename interaction with the new title. The item
                            // is renamed only when the answer differs from the current Title.
                            var newTitle = await Rename.Handle(Title);
                            if (newTitle != Title)
                            {
                                await playlistItem.RenameAsync(newTitle);
                            }
                        }));

                    if (ShowDuration)
                    {
                        // True on the navigate subject tells subscribers that this navigation is
                        // for trimming.
                        menuOptions.Add(MenuOptionViewModel.WithAction(AppResources.action_trim,
                            () => _navigateSubject.OnNext(true)));
                    }

                    if (IsGrouped)
                    {
                        menuOptions.Add(MenuOptionViewModel.WithAction(AppResources.action_ungroup,
                            () => _ungroupRequested.OnNext(Unit.Default)));
                    }

                    menuOptions.Add(MenuOptionViewModel.WithAsyncAction(AppResources.action_delete,
                        () => _playlistItem.DeleteAsync()));

                    var validMenuOptions = menuOptions.ToArray();

                    return SimpleOptionMenuViewModel.Create(validMenuOptions);
                });

                // With a subtitle supplied it is fixed; otherwise it is taken from the title
                // below.
                if (publicationSubtitle != null)
                {
                    PublicationSubtitle = publicationSubtitle;
                }
                else
                {
                    // Only the first non-empty title is copied, so later renames leave
                    // PublicationSubtitle unchanged.
                    this.WhenAnyValue(x => x.Title)
                        .Where(title => !String.IsNullOrEmpty(title))
                        .Take(1)
                        .Do(title => PublicationSubtitle = title)
                        .Subscribe();
                }

                // Each emitted path is resolved in the user-data folder; a null file result clears
                // Thumbnail to null.
                playlistItem.ThumbnailFilePath
                    .SelectMany(userdataFolder.GetFile)
                    .Do(file => Thumbnail = file?.Path)
                    .Subscribe()
                    .DisposeWith(_disposables);

                playlistItem.Label
                    .Do(label => Title = label)
                    .Subscribe()
                    .DisposeWith(_disposables);

                // A null offset from the item is treated as no trim, so the trim arithmetic below
                // never sees null.
                playlistItem.StartTrimOffset
                    .Do(offset => StartTrimOffset = offset ?? TimeSpan.Zero)
                    .Subscribe()
                    .DisposeWith(_disposables);

                playlistItem.EndTrimOffset
                    .Do(offset => EndTrimOffset = offset ?? TimeSpan.Zero)
                    .Subscribe()
                    .DisposeWith(_disposables);

                // Values from the item are converted to the view-model enum; an unknown value
                // makes ToPlaylistEndAction throw.
                playlistItem.EndAction
                    .Do(action => EndAction = ToPlaylistEndAction(action))
                    .Subscribe()
                    .DisposeWith(_disposables);

                // WhenAnyValue emits the current values on subscription, so Duration is
                // recalculated at once and again on every trim change. Example: BaseDuration 60s,
                // start trim 5s, end trim 0, last verse transition 2s gives 53s. With a 3s end
                // trim the result is 52s, and no transition is subtracted.
                this.WhenAnyValue(x => x.StartTrimOffset)
                    .Merge(this.WhenAnyValue(x => x.EndTrimOffset))
                    .Select(change => StartTrimOffset + EndTrimOffset)
                    .Do(totalTrim => IsTrimmed = totalTrim > TimeSpan.Zero)
                    .Do(totalTrim =>
                    {
                        // An end trim offset of zero would reveal any trailing content that the video author added
                        // to the video. Accordingly, when the end trim offset is zero, the end transition duration
                        // of the last marker is excluded from the duration.
                        var trimmedDuration = BaseDuration - totalTrim;
                        if (EndTrimOffset == TimeSpan.Zero)
                        {
                            trimmedDuration = trimmedDuration -
                                              (playlistItem.VerseMarkers.LastOrDefault()
                                                   ?.MarkerEndTransitionDuration ??
                                               playlistItem.ParagraphMarkers.LastOrDefault()
                                                   ?.MarkerEndTransitionDuration ??
                                               TimeSpan.Zero);
                        }

                        Duration = trimmedDuration;
                    })
                    .Subscribe();

                // This also fires for the value present at subscription and for values arriving
                // from the item's EndAction stream. Each one updates the label, is converted, and
                // is written back through SetEndActionAsync.
                _ = this.WhenAnyValue(x => x.EndAction)
                    .Do(endAction => EndActionLabel = GetEndActionLabel(endAction))
                    .Select(ToUserdataEndAction)
                    .SelectMany(endAction => playlistItem.SetEndActionAsync(endAction).ToObservable())
                    .Subscribe();
            }

            public Interaction<InformDialog, Unit> Inform { get; }

            public Interaction<PromptDialog, PromptOption> Prompt { get; }

            /// <summary>
            /// Rename.Handle in the menu needs a handler registered by the view; ReactiveUI
            /// interactions throw when none handles them.
            /// </summary>
            public Interaction<string, string> Rename { get; }

            [Reactive]
            public string? Title { get; private set; }

            [Reactive]
            public string? PublicationSubtitle { get; private set; }

            public string RegularGroupingSubtitle { get; }

            public string CompactGroupingSubtitle { get; }

            /// <summary>
            /// Computed once in the constructor from the markers; it does not follow trim changes.
            /// </summary>
            public TimeSpan ClipStartTime { get; }

            [Reactive]
            public TimeSpan Duration { get; private set; }

            /// <summary>
            /// Fixed copy of the item's BaseDuration, used as the starting point for every
            /// trimmed-duration calculation.
            /// </summary>
            public TimeSpan BaseDuration { get; }

            [Reactive]
            public TimeSpan StartTrimOffset { get; private set; }

            [Reactive]
            public TimeSpan EndTrimOffset { get; private set; }

            [Reactive]
            public bool IsTrimmed { get; private set; }

            /// <summary>
            /// The public setter is the way the view changes the end action; each assignment is
            /// persisted by the subscription in the constructor.
            /// </summary>
            [Reactive]
            public PlaylistItemEndAction EndAction { get; set; }

            [Reactive]
            public string? EndActionLabel { get; private set; }

            [Reactive]
            public string? Thumbnail { get; private set; }

            /// <summary>
            /// Always false for items built by this generator.
            /// </summary>
            public bool IsPendingImport => false;

            public IObservable<bool> NavigateRequested { get; }

            public IObservable<Unit> AddToPlaylistRequested { get; }

            public IObservable<Unit> DuplicateRequested { get; }

            public IObservable<Unit> UngroupRequested { get; }

            public ReactiveCommand<Unit, ISimpleOptionMenuViewModel> ShowMoreMenu { get; }

            public bool ShowDuration { get; }

            public bool IsGrouped { get; }

            /// <summary>
            /// False on the navigate subject marks a plain selection rather than a trim.
            /// </summary>
            public void Select()
            {
                _navigateSubject.OnNext(false);
            }

            /// <summary>
            /// The returned task is not awaited. The offset properties here change only when the
            /// item's StartTrimOffset and EndTrimOffset streams emit.
            /// </summary>
            public void Trim(TimeSpan? startOffset, TimeSpan? endOffset)
            {
                _playlistItem.TrimAsync(startOffset, endOffset);
            }

            /// <summary>
            /// Any value not listed, including Repeat, is shown with the repeat label.
            /// </summary>
            private static string GetEndActionLabel(PlaylistItemEndAction endAction)
            {
                return endAction switch
                {
                    PlaylistItemEndAction.Continue => AppResources.action_playlist_end_continue,
                    PlaylistItemEndAction.Stop => AppResources.action_playlist_end_stop,
                    PlaylistItemEndAction.Freeze => AppResources.action_playlist_end_freeze,
                    _ => AppResources.label_repeat
                };
            }

            /// <summary>
            /// Maps each of the four view-model values to the user-data enum of the same name; any
            /// other numeric value throws ArgumentException carrying that number.
            /// </summary>
            private static EndAction ToUserdataEndAction(PlaylistItemEndAction endAction)
            {
                return endAction switch
                {
                    PlaylistItemEndAction.Stop => Bradano.Meps.RenreRix.Userdata.Playlists.EndAction.Stop,
                    PlaylistItemEndAction.Continue => Bradano.Meps.RenreRix.Userdata.Playlists.EndAction.Continue,
                    PlaylistItemEndAction.Freeze => Bradano.Meps.RenreRix.Userdata.Playlists.EndAction.Freeze,
                    PlaylistItemEndAction.Repeat => Bradano.Meps.RenreRix.Userdata.Playlists.EndAction.Repeat,
                    _ => throw new ArgumentException($"Unknown end action with value {(int)endAction}")
                };
            }

            /// <summary>
            /// Inverse of ToUserdataEndAction, and it also throws for values outside the four known
            /// ones.
            /// </summary>
            private static PlaylistItemEndAction ToPlaylistEndAction(EndAction endAction)
            {
                return endAction switch
                {
                    Bradano.Meps.RenreRix.Userdata.Playlists.EndAction.Stop => PlaylistItemEndAction.Stop,
                    Bradano.Meps.RenreRix.Userdata.Playlists.EndAction.Continue => PlaylistItemEndAction.Continue,
                    Bradano.Meps.RenreRix.Userdata.Playlists.EndAction.Freeze => PlaylistItemEndAction.Freeze,
                    Bradano.Meps.RenreRix.Userdata.Playlists.EndAction.Repeat => PlaylistItemEndAction.Repeat,
                    _ => throw new ArgumentException($"Unknown end action with value {(int)endAction}")
                };
            }
        }
    }
}
