/*
 * Builds the grouped tiles for one section of a publication's table of contents, starting from a
 * given view item. The constructor picks grid or list layout and sets how document tile images are
 * found. LoadChildrenAsync indexes every view item by its parent id into _groupedItems, loads the
 * library media items, then walks the tree recursively from the root, gathering item view models
 * into titled groups and dropping empty ones. Once the section first reports loaded, image
 * multimedia with no matching video card go to the sideloader. _groupedItems must be filled before
 * the walk, because the walk reads children from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Validation;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.Jwpub.Entity;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public class PubSectionViewModel : CollectionViewModelBase<IListGroup>, IPubSectionViewModel
    {
        private readonly IMediaCollection _mediaCollection;
        private readonly IPublication _publication;
        private readonly PublicationViewItem _rootNode;
        private readonly Func<Task<IReadOnlyList<ILibraryMediaItem>>> _loadMediaItems;
        private readonly IMediaSideloader _mediaSideloader;
        private readonly bool _isSongBook;

        /// <summary>
        /// View items keyed by their parent view item id. It is set in LoadChildrenAsync and read
        /// by the recursive walk, so it stays null until a load starts.
        /// </summary>
        private Dictionary<int, IEnumerable<PublicationViewItem>> _groupedItems;
        
        public PubSectionViewModel(IPublication publication, PublicationViewItem rootNode, Func<Task<IReadOnlyList<ILibraryMediaItem>>> loadMediaItems, IMediaSideloader mediaSideloader, IMediaCollection mediaCollection)
        {
            Requires.NotNull(mediaSideloader, nameof(mediaSideloader));
            Requires.NotNull(mediaCollection, nameof(mediaCollection));
            
            _publication = publication;
            _rootNode = rootNode;
            _loadMediaItems = loadMediaItems;
            _mediaSideloader = mediaSideloader;
            _mediaCollection = mediaCollection;
            // True when the publication has any Songbook-classified document. This drives grid
            // layout and the song-number branches below.
            _isSongBook = _publication.GetDocuments(DocumentClassification.Songbook).Any();
            

            var documentImages = publication.GetVideoDocumentTileImages();
            
            SectionTitle = rootNode.Title;
            // Grid needs both conditions: the root's child schema type carries a SongNumber data
            // type, and the publication is a songbook. Anything else is a list.
            SectionType = IsNumberViewType(rootNode) && _isSongBook ? PubSectionType.Grid : PubSectionType.List;
            SelectSectionCommand = ReactiveCommand.Create(() => IsSelected = true);
            // If no tile images exist at all, the resolver returns null, and document tiles get no
            // image. If some exist, documents without one fall back to the default image.
            GetDocumentTileImagePath = documentImages.Any() ? GetTileImagePath : docId => null;
            
            string GetTileImagePath(MepsDocumentId docId)
            {
                if (!documentImages.TryGetValue(docId, out var mm))
                {
                    return "default_document.png".ToPlatformPath();
                }
                
                return _publication.GetImagePath(mm);
            }
        }

        public string SectionTitle { get; }
        public PubSectionType SectionType { get; }

        [Reactive]
        public bool IsSelected { get; set; }
        public ReactiveCommand<Unit, bool> SelectSectionCommand { get; }
        
        [Reactive]
        public IEnumerable<ILibraryMediaItemViewModel> FlatChildViewModels { get; private set; }

        internal Func<MepsDocumentId, string> GetDocumentTileImagePath { get; }

        protected override async Task<IEnumerable<IListGroup>> LoadChildrenAsync()
        {
            var multimediaDocuments = _publication.GetMultimediaDocuments(MultimediaCategory.Image);
            
            var mediaCards = (await _mediaCollection.GetMediaCardsAsync<IVideoCard>(_publication.PublicationKey)
                .ConfigureAwait(false))
                .ToList();

            // Each key is a parent id, so a node's children are found with a single lookup on its
            // own PublicationViewItemId.
            _groupedItems = _publication.GetPublicationViewItems().GroupBy(item => item.ParentPublicationViewItemId)
                .ToDictionary(group => group.Key, group => group.AsEnumerable());

            var node = _rootNode;
            var someMultimediaDocuments = multimediaDocuments;

            var libraryMediaItems = await _loadMediaItems();

            var groups = await PopulateViewModelsAsync(node, someMultimediaDocuments, libraryMediaItems);

            // ObservableForProperty skips the current value, so this fires on the first change of
            // HasLoaded. Take(1) limits it to one run, and the subscription is disposed with the
            // view model.
            this.ObservableForProperty(section => section.HasLoaded)
                .Take(1)
                .Select(async _ =>
                {
                    // Keeps only the image multimedia whose media key equals no video card's key,
                    // so media already present as cards are not sideloaded again.
                    var someImages = multimediaDocuments.Values
                        .Where(mm => 
                            !mediaCards.Any(card => card.MediaKey.Equals((MediaKey)MediaKeys.GetMediaKeyBuilder(mm)))
                        ).ToList();

                    if (someImages.Any())
                    {
                        await _mediaSideloader.FindJwpubMultimediaDocumentFilesAsync(someImages);
                    }
                })
                .Subscribe()
                .DisposeWith(Disposables);

            FlatChildViewModels = groups.SelectMany(group => group.Cast<ILibraryMediaItemViewModel>());
            
            return groups;
        }

        private async Task<IEnumerable<IListGroup>> PopulateViewModelsAsync(PublicationViewItem node, IDictionary<Document, Multimedia> multimediaDocuments, IReadOnlyList<ILibraryMediaItem> libraryMediaItems)
        {
            // Holds title and item-list pairs. The lists are added here first and filled
            // afterwards as the recursion appends to them.
            var groups = new List<(string, IEnumerable<ILibraryMediaItemViewModel>)>();

            await PopulateViewModelsAsync(node, multimediaDocuments, libraryMediaItems, groups);

            // Drops groups that received no items, such as a heading whose document children had
            // no matching image multimedia.
            var results = groups.Where(group => group.Item2.Any()).Select(group => new ListGroup<ILibraryMediaItemViewModel>(group.Item2) { Title = group.Item1 });

            return results;
        }

        /// <summary>
        /// Returns the group that later siblings should append to. A deeper heading can replace
        /// currentGroup, so the caller keeps the returned value instead of its own.
        /// </summary>
        private async Task<IList<ILibraryMediaItemViewModel>> PopulateViewModelsAsync(PublicationViewItem node, IDictionary<Document, Multimedia> multimediaDocuments, IReadOnlyList<ILibraryMediaItem> libraryMediaItems, IList<(string, IEnumerable<ILibraryMediaItemViewModel>)> groups, IList<ILibraryMediaItemViewModel> currentGroup = null)
        {
            // Document node: it contributes at most one tile and never recurses. When it is
            // reached through the child loop below, currentGroup is already set.
            if (node.DefaultDocumentId > -1)
            {
                // When no entry matches, FirstOrDefault yields a default pair whose Key is null,
                // which the check below relies on.
                var documentMultimedia = multimediaDocuments.FirstOrDefault(entry => entry.Key.DocumentId == node.DefaultDocumentId);

                var document = documentMultimedia.Key;

                if (document != null)
                {
                    // A library item matches either by MEPS document id or by the multimedia track
                    // number. The first match wins.
                    var libraryMediaItem = libraryMediaItems?.FirstOrDefault(item => item.MediaKey.MepsDocumentId == (int)document.MepsDocumentId || item.MediaKey.Track == (int?)documentMultimedia.Value.Track);
                    currentGroup.Add(await CreateDocumentItemViewModelAsync(node, document, documentMultimedia.Value, libraryMediaItem));
                }

                return currentGroup;
            }

            if (_groupedItems.TryGetValue(node.PublicationViewItemId, out var children))
            {
                // A non-root node whose direct children include a document starts a new group
                // titled with its upper-cased title, for example "CHAPTER 1". Songbook song-number
                // nodes are exempt, so their songs continue the current group.
                if (node.ParentPublicationViewItemId > -1)
                {
                    if (!_isSongBook || !node.SchemaDataTypes.Contains(PublicationViewSchemaDataType.SongNumber))
                    {
                        if (children.Any(child => child.DefaultDocumentId > -1))
                        {
                            currentGroup = new List<ILibraryMediaItemViewModel>();
                            groups.Add((node.Title.ToUpper(), currentGroup));
                        }
                    }
                }

                if (children != null)
                {
                    // Documents that appear before any heading go into an untitled group.
                    if (currentGroup == null)
                    {
                        currentGroup = new List<ILibraryMediaItemViewModel>();
                        groups.Add((string.Empty, currentGroup));
                    }
                    
                    foreach (var child in children)
                    {
                        // currentGroup is threaded through the loop, so a heading found inside one
                        // child redirects the following siblings into that heading's group.
                        currentGroup = await PopulateViewModelsAsync(child, multimediaDocuments, libraryMediaItems, groups, currentGroup);
                    }
                }
            }

            return currentGroup;
        }

        private async Task<ILibraryMediaItemViewModel> CreateDocumentItemViewModelAsync(PublicationViewItem node, Document document, Multimedia multimedia, ILibraryMediaItem libraryMediaItem = null)
        {
            // Song tiles are used only when the node has exactly one schema data type, SongNumber.
            // Mixed schemas fall through to list tiles.
            if (_isSongBook && node.SchemaDataTypes.Contains(PublicationViewSchemaDataType.SongNumber) && node.SchemaDataTypes.Count() == 1)
            {
                return libraryMediaItem == null
                    ? await LibraryMediaTocGridItemViewModel.CreateUncatalogedRemoteSongBookDocumentAsync(multimedia, document, _publication, node.Title)
                    : await LibraryMediaTocGridItemViewModel.CreateSongBookDocumentAsync(libraryMediaItem, multimedia, document, _publication, node.Title);
            }

            var tileImagePath = GetDocumentTileImagePath(document.MepsDocumentId);
            var tileImage = tileImagePath != null ? ImageSource.FromFile(tileImagePath) : null;
            var viewItem = _publication.GetParentViewItem(node);
            string featureTitle;
            string description;
            // FeatureTitle is used if set, otherwise ContextTitle. It becomes the heading only
            // when it is non-empty and differs from both the document title and the parent view
            // item's title. For example, FeatureTitle "X" with Title "Y" gives featureTitle "X"
            // and description "Y". Otherwise the trimmed node title is the description and there
            // is no heading.
            if ((document.FeatureTitle ?? document.ContextTitle) is string title && !string.IsNullOrEmpty(title) && title != document.Title && title != viewItem.Title)
            {
                featureTitle = title;
                description = document.Title;
            }
            else
            {
                description = node.Title.Trim();
                featureTitle = null;
            }

            // Without a matching library item, the tile is built as an uncataloged remote
            // document.
            return libraryMediaItem == null
                ? await LibraryMediaTocListItemViewModel.CreateUncatalogedRemoteDocumentAsync(document, multimedia, _publication, tileImage, description, featureTitle)
                : await LibraryMediaTocListItemViewModel.CreateDocumentAsync(document, multimedia, libraryMediaItem, _publication, tileImage, description, featureTitle);
        }

        private bool IsNumberViewType(PublicationViewItem rootNode)
        {
            // Compares each schema's type with the root's ChildTemplateSchemaType, and is true if
            // any matching schema has a SongNumber data type.
            return  _publication.GetPublicationViewSchemas().Where(schema => (int)schema.SchemaType == rootNode.ChildTemplateSchemaType).Any(schema => schema.DataType == PublicationViewSchemaDataType.SongNumber);
        }
    }
}
