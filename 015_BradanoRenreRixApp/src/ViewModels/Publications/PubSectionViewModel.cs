/*
 * Builds the view model for one section of a publication's table of contents. On load it walks the
 * view-item tree under a root node and gathers document entries that have multimedia into titled
 * list groups. The constructor picks a grid layout for numbered-song sections of a songbook and a
 * list layout otherwise; for grids, the loaded groups are flattened into GridItemViewModels on the
 * main thread. LoadChildrenAsync fills the parent-id lookup and tile-image map before the
 * recursive builders read them. After HasLoaded next changes, it searches for sideloaded files and
 * then connects each item's remote state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.Jwpub.Entity;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public class PubSectionViewModel : CollectionViewModelBase<IListGroup<IDocumentMediaItemViewModel>>,
        IPubSectionViewModel
    {
        /// <summary>
        /// True when the publication has any songbook-classified document; it drives the grid
        /// choice, group creation and which generator method builds each item.
        /// </summary>
        private readonly bool _isSongbook;
        private readonly IMediaCollection _mediaCollection;
        private readonly ILibraryItemViewModelGenerator _libraryItemViewModelGenerator;
        private readonly IPublication _publication;
        private readonly PublicationViewItem _rootNode;
        /// <summary>
        /// Searched linearly by DocumentId for each leaf node, and its values are also checked
        /// against installed video cards after loading.
        /// </summary>
        private readonly IReadOnlyDictionary<Document, Multimedia> _documentMultimedia;
        private readonly IRemoteMediaOperations _remoteOperations;
        private readonly IMediaSideloader _mediaSideloader;
        /// <summary>
        /// Stays null until LoadChildrenAsync runs; while null, every item gets the default image
        /// path.
        /// </summary>
        private IDictionary<MepsDocumentId, Multimedia> _documentImages;
        /// <summary>
        /// Child view items keyed by their parent's id; a node with no children has no key here.
        /// </summary>
        private IDictionary<int, IEnumerable<PublicationViewItem>> _groupedItems;

        public PubSectionViewModel(
            IPublication publication,
            PublicationViewItem rootNode,
            IReadOnlyDictionary<Document, Multimedia> documentMultimedia,
            IRemoteMediaOperations remoteOperations,
            IMediaSideloader mediaSideloader,
            IMediaCollection mediaCollection,
            ILibraryItemViewModelGenerator libraryItemViewModelGenerator)
        {
            GridItemViewModels = new ObservableCollection<IMediaItemViewModel>();

            _publication = publication;
            _rootNode = rootNode;
            _documentMultimedia = documentMultimedia;
            _remoteOperations = remoteOperations;
            _mediaSideloader = mediaSideloader;
            _mediaCollection = mediaCollection;
            _libraryItemViewModelGenerator = libraryItemViewModelGenerator;

            _isSongbook = _publication.GetDocuments(DocumentClassification.Songbook).Any();

            SectionTitle = rootNode.Title;
            // Both checks must hold: a numbered-song child schema on a publication with no
            // songbook documents still yields a list.
            SectionType = IsNumberViewType(rootNode) && _isSongbook
                ? PubSectionType.Grid
                : PubSectionType.List;

            // Defer makes the IsSelected assignment happen on each execution rather than once at
            // creation, and the command emits true.
            SelectSectionCommand = ReactiveCommand.CreateFromObservable(() => Observable
                .Defer(() => Observable.Return(IsSelected = true))
                .SubscribeOn(RxApp.MainThreadScheduler));
        }

        public string SectionTitle { get; }

        public PubSectionType SectionType { get; }

        [Reactive]
        public ObservableCollection<IMediaItemViewModel> GridItemViewModels { get; private set; }

        [Reactive]
        public bool IsSelected { get; set; }

        public ReactiveCommand<Unit, bool> SelectSectionCommand { get; }

        protected override void OnChildrenLoaded(
            ObservableCollection<IListGroup<IDocumentMediaItemViewModel>> childViewModels)
        {
            // The base handling runs before the grid copy is made from the same groups.
            base.OnChildrenLoaded(childViewModels);

            if (SectionType is PubSectionType.Grid)
            {
                // OfType drops null media items, and the whole collection is replaced so the
                // reactive property raises one change instead of many adds.
                Observable.Return(childViewModels.SelectMany(group
                    => group.ChildItems.Select(item => item?.MediaItem).OfType<IMediaItemViewModel>()))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(flattenedItems => GridItemViewModels = new ObservableCollection<IMediaItemViewModel>(flattenedItems));
            }
        }

        protected override async Task<IEnumerable<IListGroup<IDocumentMediaItemViewModel>>> LoadChildrenAsync()
        {
            // Both fields must be set before PopulateViewModelsAsync, which reads them during
            // recursion.
            _documentImages = _publication.GetVideoDocumentTileImages();
            _groupedItems = _publication
                .GetPublicationViewItems()
                .GroupBy(item => item.ParentPublicationViewItemId)
                .ToDictionary(group => group.Key, group => group.AsEnumerable());

            var groupedViewModels = await PopulateViewModelsAsync(_rootNode);

            // Takes only the first change of HasLoaded after subscription, skipping the current
            // value, so the follow-up work runs once.
            this
            .ObservableForProperty(section => section.HasLoaded, false, true)
            .Take(1)
            .SelectMany(_ => DeferAsyncAndEmitUnit())
            .SelectMany(_ => _mediaCollection.GetMediaCardsAsync<IVideoCard>(_publication.PublicationKey))
            .Select(installedDocumentCards => installedDocumentCards.ToList())
            .Select(installedDocumentCards => _documentMultimedia.Values.Where(mm =>
                !installedDocumentCards.Any(card => card.MediaKey.Track == (int?)mm.Track ||
                                                    card.MediaKey.MepsDocumentId == (int?)mm.MepsDocumentId)).ToList())
            .SelectMany(multimedia => multimedia.Any()
                ? _mediaSideloader.FindJwpubMultimediaDocumentFilesAsync(multimedia).ToObservable()
                : Observable.Return(Unit.Default))
            .SelectMany(_ => groupedViewModels.SelectMany(group => group))
            .SelectMany(child => DeferAsyncAndEmitUnit().Select(_ => child))
            .Do(child => child.ConnectRemoteState())
            .Subscribe()
            .DisposeWith(Disposables);

            return groupedViewModels;
        }

        protected override void OnDisposing()
        {
            // Child item view models are disposed here because they belong to this section.
            var children = ChildViewModels.SelectMany(group => group);
            foreach (var child in children)
            {
                child.Dispose();
            }
        }

        private async Task<IEnumerable<ListGroup<IDocumentMediaItemViewModel>>> PopulateViewModelsAsync(PublicationViewItem node)
        {
            var groups = new List<(string key, IEnumerable<IDocumentMediaItemViewModel> items)>();
            await PopulateViewModelsAsync(node, groups);

            // Groups that ended up empty are dropped; headings with only unmatched documents
            // vanish.
            return groups
                .Where(group => group.items.Any())
                .Select(group => new ListGroup<IDocumentMediaItemViewModel>(group.items)
                {
                    Title = group.key
                });
        }

        /// <summary>
        /// Returns the group in use so later siblings keep appending to it; a nested heading that
        /// opens a new group replaces it for the rest of the walk.
        /// </summary>
        private async Task<IList<IDocumentMediaItemViewModel>> PopulateViewModelsAsync(
            PublicationViewItem node,
            IList<(string key, IEnumerable<IDocumentMediaItemViewModel> items)> groups,
            IList<IDocumentMediaItemViewModel> currentGroup = null)
        {
            // A non-negative default document id marks a document node, which never recurses
            // further.
            if (node.DefaultDocumentId > -1)
            {
                var documentEntry = _documentMultimedia
                    .FirstOrDefault(entry => entry.Key.DocumentId == node.DefaultDocumentId);

                // FirstOrDefault on the dictionary yields a default pair when nothing matches, so
                // document and multimedia are both null and nothing is added.
                var document = documentEntry.Key;
                var multimedia = documentEntry.Value;

                if (currentGroup != null && document != null && multimedia != null)
                {
                    var itemViewModel = CreateDocumentItemViewModel(node, document, multimedia);
                    if (itemViewModel != null)
                    {
                        currentGroup.Add(itemViewModel);
                    }
                }

                return currentGroup;
            }

            if (_groupedItems == null || !_groupedItems.TryGetValue(node.PublicationViewItemId, out var children))
            {
                return currentGroup;
            }
            
            // Only non-root nodes can open a titled group, and only when a direct child is a
            // document; songbook nodes carrying numbered-song data never do.
            if (node.ParentPublicationViewItemId > -1)
            {
                if (!_isSongbook || !node.SchemaDataTypes.Contains(PublicationViewSchemaDataType.NumberedOrTitledSongs))
                {
                    if (children.Any(child => child.DefaultDocumentId > -1))
                    {
                        currentGroup = new List<IDocumentMediaItemViewModel>();
                        groups.Add((node.Title.ToUpper(), currentGroup));
                    }
                }
            }

            if (children != null)
            {
                // The root, or a node that opened no group, gets an untitled group keyed by an
                // empty string.
                if (currentGroup == null)
                {
                    currentGroup = new List<IDocumentMediaItemViewModel>();
                    groups.Add((string.Empty, currentGroup));
                }

                foreach (var child in children)
                {
                    // Reassigning carries a group opened by a nested heading on to later siblings;
                    // for root → A(doc 1) → B(doc 2), doc 1 lands in group "A" and doc 2 in group
                    // "B".
                    currentGroup = await PopulateViewModelsAsync(child, groups, currentGroup);
                }
            }

            return currentGroup;
        }

        private IDocumentMediaItemViewModel CreateDocumentItemViewModel(
            PublicationViewItem node,
            Document document,
            Multimedia multimedia)
        {
            // The numeric songbook item is used only when numbered/titled songs is the node's sole
            // schema data type.
            if (_isSongbook && node.SchemaDataTypes.Contains(PublicationViewSchemaDataType.NumberedOrTitledSongs) && node.SchemaDataTypes.Count() == 1)
            {
                return _libraryItemViewModelGenerator.CreateNumericSongbookDocument(
                    node.Title,
                    _publication,
                    document,
                    multimedia,
                    _remoteOperations);
            }

            string name;
            string kind;

            // Feature title wins over context title; it becomes the kind only when non-empty and
            // distinct from both the document title and the parent node's title, for example kind
            // "Lesson" with name "Study 1".
            var contextTitle = document.FeatureTitle ?? document.ContextTitle;
            if (contextTitle != null && contextTitle != "" &&
                contextTitle != document.Title &&
                contextTitle != _publication.GetParentViewItem(node).Title)
            {
                kind = contextTitle;
                name = document.Title;
            }
            else
            {
                // Otherwise the trimmed node title is the name and no kind is shown.
                name = node.Title.Trim();
                kind = null;
            }

            // Tile images are looked up by MEPS document id and resolved to a path; missing
            // entries fall back to the default file name.
            var imagePath = _documentImages != null && _documentImages.TryGetValue(document.MepsDocumentId, out var mediaItem)
                ? _publication.GetImagePath(mediaItem)
                : "default_document.png";

            return _isSongbook
                ? _libraryItemViewModelGenerator.CreateSongbookTocDocument(
                    name, kind, imagePath, _publication, document, multimedia,
                    _remoteOperations)
                : _libraryItemViewModelGenerator.CreateTocDocument(
                    name, kind, imagePath, _publication, document, multimedia,
                    _remoteOperations);
        }

        private bool IsNumberViewType(PublicationViewItem rootNode)
        {
            // Schema type is cast to int to compare with the root's child template schema type; a
            // matching numbered-song schema makes this true.
            var schemas = _publication.GetPublicationViewSchemas()
                .Where(schema => (int)schema.SchemaType == rootNode.ChildTemplateSchemaType)
                .Where(schema => schema.DataType == PublicationViewSchemaDataType.NumberedOrTitledSongs);

            var isNumberViewType = schemas.Any();
            return isNumberViewType;
        }

        private IObservable<bool> BeginLoadingWork()
        {
            // Produces the same observable as SelectSectionCommand, setting IsSelected on
            // subscription on the main thread.
            return Observable.Defer(() => Observable.Return(IsSelected = true))
                .SubscribeOn(RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Yielding forces the continuation to run asynchronously, then one Unit is emitted; the
        /// load pipeline uses it before fetching cards and before each child connects.
        /// </summary>
        internal static IObservable<Unit> DeferAsyncAndEmitUnit() => Observable.FromAsync(async () =>
        {
            await Task.Yield();
        });
    }
}
