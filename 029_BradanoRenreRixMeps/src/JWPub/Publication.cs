/*
 * Answers questions about one installed publication by running SQL against its database and
 * mapping rows into entity objects: documents, their multimedia, video markers and what marked
 * paragraphs refer to, and table-of-contents items. Every query goes through Select, which opens a
 * read connection, maps all rows into a list and closes the connection, so results are fully
 * loaded and one method may run several independent queries. Methods that pair rows with documents
 * first load all documents into a dictionary keyed by DocumentId. File paths join names from the
 * database or manifest with the publication's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Bradano.Meps.Jwpub.Data.Query;
using Bradano.Meps.Jwpub.Database;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Meps.JWPub
{
    /// <summary>
    /// An installed publication, read from the database in its folder.
    /// </summary>
    internal class Publication : IPublication
    {
        // The multimedia of a document with the paragraph that refers to it as its sort position.
        private const string DocumentMultimediaSql =
            "SELECT m.*, dm.BeginParagraphOrdinal AS SortPosition, dm.DocumentId AS LinkDocumentId FROM Multimedia m JOIN DocumentMultimedia dm ON dm.MultimediaId = m.MultimediaId ";

        // Joins a reference table r (DocumentId, BeginParagraphOrdinal, EndParagraphOrdinal) to the
        // paragraphs of the marker given as parameter.
        private const string AtMarkerSql =
            " JOIN VideoMarkerLocation l ON l.DocumentId = r.DocumentId AND l.ParagraphIndex BETWEEN r.BeginParagraphOrdinal AND IFNULL(r.EndParagraphOrdinal, r.BeginParagraphOrdinal) WHERE l.VideoMarkerId = ? ";

        private readonly IReadableSqliteDb _db;
        protected readonly string _folder;

        internal Publication(IPublicationCard card, JwpubManifest manifest, string folder, IReadableSqliteDb db, BibleInfo bibleInfoForCitations)
        {
            PublicationCard = card;
            Manifest = manifest;
            _folder = folder;
            _db = db;
            BibleInfoForCitations = bibleInfoForCitations;
        }

        public IPublicationKey PublicationKey => PublicationCard.PublicationKey;
        public IPublicationCard PublicationCard { get; }
        public string KeySymbol => PublicationKey.KeySymbol;
        public JwpubManifest Manifest { get; }
        /// <summary>
        /// The last segment of the folder path.
        /// </summary>
        public string JwpubFolderName => Path.GetFileName(_folder);
        public BibleInfo BibleInfoForCitations { get; }
        public IEnumerable<Document> Documents => GetDocuments();

        /// <summary>
        /// Looks up by MepsDocumentId, not by the table's own DocumentId; null if no row matches.
        /// </summary>
        public Document FindDocumentById(int mepsDocumentId) =>
            Select(row => new Document(row), "SELECT * FROM Document WHERE MepsDocumentId = ?", mepsDocumentId).FirstOrDefault();

        public Document GetDocument(MepsDocumentId mepsDocumentId) => FindDocumentById(mepsDocumentId.Value);

        /// <summary>
        /// The classification is passed twice to fill both placeholders; a null one makes the first
        /// test true, so every document is returned.
        /// </summary>
        public IEnumerable<Document> GetDocuments(DocumentClassification? classification = null) =>
            Select(row => new Document(row), "SELECT * FROM Document WHERE ? IS NULL OR Class = ? ORDER BY DocumentId", (int?)classification, (int?)classification);

        /// <summary>
        /// The date becomes a number matched against each dated text's first and last dates, both
        /// inclusive under BETWEEN.
        /// </summary>
        public IEnumerable<Document> GetDatedDocuments(DateTime date) =>
            Select(row => new Document(row), "SELECT d.* FROM Document d JOIN DatedText t ON t.DocumentId = d.DocumentId WHERE ? BETWEEN t.FirstDate AND t.LastDate", ToDateNumber(date));

        /// <summary>
        /// Starts from dated texts valid on the date and follows their internal links to the linked
        /// documents; DISTINCT drops a document reached by several links.
        /// </summary>
        public IEnumerable<Document> GetLinkedDatedDocuments(DateTime date) =>
            Select(row => new Document(row),
                "SELECT DISTINCT d.* FROM DatedText t JOIN DocumentInternalLink dl ON dl.DocumentId = t.DocumentId JOIN InternalLink l ON l.InternalLinkId = dl.InternalLinkId " +
                "JOIN Document d ON d.MepsDocumentId = l.MepsDocumentId WHERE ? BETWEEN t.FirstDate AND t.LastDate", ToDateNumber(date));

        public Multimedia FindMultimediaForDocument(Document document, MajorMediaType type = MajorMediaType.Video) =>
            GetDocumentMultimedia(document.MepsDocumentId, type).Select(entry => entry.Multimedia).FirstOrDefault();

        /// <summary>
        /// The SQL narrows by symbol and type, then each candidate's full key, built from its row,
        /// must equal the given key. The key's MediaType is compared as an integer against
        /// MajorType.
        /// </summary>
        public Multimedia FindMultimedia(JWMedia.MediaKey mediaKey) =>
            Select(row => new Multimedia(row), "SELECT * FROM Multimedia WHERE KeySymbol = ? AND MajorType = ?", mediaKey.KeySymbol, (int)mediaKey.MediaType)
                .FirstOrDefault(multimedia => JWMedia.MediaKeys.GetMediaKeyBuilder(multimedia).Build().Equals(mediaKey));

        /// <summary>
        /// Converts the media type by its numeric value; null when the document or its multimedia
        /// of that type is missing.
        /// </summary>
        public JWMedia.MediaKey GetMediaKey(int mepsDocumentId, JWMedia.MediaType mediaType) =>
            FindDocumentById(mepsDocumentId) is Document document && FindMultimediaForDocument(document, (MajorMediaType)(int)mediaType) is Multimedia multimedia
                ? JWMedia.MediaKeys.GetMediaKeyBuilder(multimedia).Build()
                : null;

        /// <summary>
        /// Returns the first document linked to the matching multimedia, or null.
        /// </summary>
        public Document GetDocument(JWMedia.MediaKey mediaKey) =>
            FindMultimedia(mediaKey) is Multimedia multimedia
                ? Select(row => new Document(row), "SELECT d.* FROM Document d JOIN DocumentMultimedia dm ON dm.DocumentId = d.DocumentId WHERE dm.MultimediaId = ?", multimedia.MultimediaId).FirstOrDefault()
                : null;

        public IEnumerable<DocumentMultimedia> GetDocumentMultimedia(MepsDocumentId? mepsDocumentId, MajorMediaType type)
        {
            // All documents are loaded so each row's LinkDocumentId resolves through the
            // dictionary; a null mepsDocumentId returns the multimedia of every document, ordered
            // by document and then paragraph.
            var documents = GetDocuments().ToDictionary(document => document.DocumentId);
            return Select(row => new DocumentMultimedia(documents[row.Int("LinkDocumentId")], new Multimedia(row)),
                DocumentMultimediaSql + "JOIN Document d ON d.DocumentId = dm.DocumentId WHERE m.MajorType = ? AND (? IS NULL OR d.MepsDocumentId = ?) ORDER BY dm.DocumentId, dm.BeginParagraphOrdinal",
                (int)type, mepsDocumentId?.Value, mepsDocumentId?.Value);
        }

        /// <summary>
        /// Keeps, per document, the multimedia linked at its lowest paragraph, since the ordering
        /// puts it first in its group; documents without multimedia of this category are absent.
        /// </summary>
        public IReadOnlyDictionary<Document, Multimedia> GetMultimediaDocuments(MultimediaCategory category)
        {
            var documents = GetDocuments().ToDictionary(document => document.DocumentId);
            return Select(row => (document: documents[row.Int("LinkDocumentId")], multimedia: new Multimedia(row)),
                    DocumentMultimediaSql + "WHERE m.CategoryType = ? ORDER BY dm.DocumentId, dm.BeginParagraphOrdinal", (int)category)
                .GroupBy(entry => entry.document)
                .ToDictionary(group => group.Key, group => group.First().multimedia);
        }

        /// <summary>
        /// Finds another image sharing the item's ClassNumber, excluding the item itself.
        /// </summary>
        public Multimedia GetLinkMultimedia(Multimedia multimedia) =>
            Select(row => new Multimedia(row), "SELECT * FROM Multimedia WHERE ClassNumber = ? AND MajorType = ? AND MultimediaId <> ?",
                multimedia.ClassNumber, (int)MajorMediaType.Image, multimedia.MultimediaId).FirstOrDefault();

        public ExtractMultimedia GetExtractMultimedia(Extract extract) =>
            Select(row => new ExtractMultimedia(row), "SELECT * FROM ExtractMultimedia WHERE ExtractId = ?", extract.ExtractId).FirstOrDefault();

        public RefPublication GetRefPublication(Extract extract) =>
            Select(row => new RefPublication(row), "SELECT p.* FROM RefPublication p JOIN Extract x ON x.RefPublicationId = p.RefPublicationId WHERE x.ExtractId = ?", extract.ExtractId).FirstOrDefault();

        /// <summary>
        /// Groups the document's markers by paragraph, each list ordered by start time, and wraps
        /// them in a lookup holding only this document's MepsDocumentId.
        /// </summary>
        public DocumentVideoMarkerLookup GetMediaMarkers(Document document)
        {
            var markers = Select(row => (paragraph: new ParagraphIndex(row.Int("ParagraphIndex")), marker: new VideoMarker(row)),
                "SELECT m.*, l.ParagraphIndex FROM VideoMarker m JOIN VideoMarkerLocation l ON l.VideoMarkerId = m.VideoMarkerId WHERE l.DocumentId = ? ORDER BY l.ParagraphIndex, m.StartTimeTicks",
                document.DocumentId);
            var byParagraph = markers
                .GroupBy(entry => entry.paragraph, entry => entry.marker)
                .ToDictionary(group => group.Key, group => (IReadOnlyList<VideoMarker>)group.ToList());
            return new DocumentVideoMarkerLookup(new Dictionary<MepsDocumentId, IReadOnlyDictionary<ParagraphIndex, IReadOnlyList<VideoMarker>>>
            {
                [document.MepsDocumentId] = byParagraph
            });
        }

        /// <summary>
        /// A reference row counts when the marker has a location inside its paragraph range: with
        /// begin 3 and end null only paragraph 3 matches, with begin 3 and end 5 paragraphs 3 to 5
        /// do. DISTINCT collapses a reference reached through several marked paragraphs into one
        /// row.
        /// </summary>
        public IEnumerable<Multimedia> GetReferencedMultimedia(VideoMarker marker) =>
            Select(row => new Multimedia(row),
                "SELECT DISTINCT m.*, r.BeginParagraphOrdinal AS SortPosition FROM Multimedia m JOIN DocumentMultimedia r ON r.MultimediaId = m.MultimediaId" + AtMarkerSql,
                marker.VideoMarkerId);

        public IEnumerable<Extract> GetReferencedExtracts(VideoMarker marker) =>
            Select(row => new Extract(row),
                "SELECT DISTINCT x.*, r.BeginParagraphOrdinal AS SortPosition FROM Extract x JOIN DocumentExtract r ON r.ExtractId = x.ExtractId" + AtMarkerSql,
                marker.VideoMarkerId);

        public IEnumerable<InternalLink> GetReferencedInternalLinks(VideoMarker marker) =>
            Select(row => new InternalLink(row),
                "SELECT DISTINCT i.*, r.BeginParagraphOrdinal AS SortPosition FROM InternalLink i JOIN DocumentInternalLink r ON r.InternalLinkId = i.InternalLinkId" + AtMarkerSql,
                marker.VideoMarkerId);

        /// <summary>
        /// Only three columns are selected, which is all BibleCitation's constructor reads.
        /// </summary>
        public IEnumerable<BibleCitation> GetReferencedBibleCitations(VideoMarker marker) =>
            Select(row => new BibleCitation(row),
                "SELECT DISTINCT r.FirstBibleVerseId, r.LastBibleVerseId, r.BeginParagraphOrdinal AS SortPosition FROM BibleCitation r" + AtMarkerSql,
                marker.VideoMarkerId);

        public string GetViewTitle(MepsDocumentId mepsDocumentId)
        {
            var document = GetDocument(mepsDocumentId);
            // Prefers the title of the first view item whose default document this is, then the
            // document's own title; null if neither exists.
            return GetPublicationViewItems(mepsDocumentId).FirstOrDefault()?.Title ?? document?.Title;
        }

        public string GetImagePath(Multimedia multimedia) => Path.Combine(_folder, multimedia.FilePath);

        /// <summary>
        /// Null when the document has no illustration image.
        /// </summary>
        public string GetTocDocumentImagePath(MepsDocumentId mepsDocumentId) =>
            GetDocumentMultimedia(mepsDocumentId, MajorMediaType.Image)
                .Where(entry => entry.Multimedia.CategoryType == MultimediaCategory.Illustration)
                .Select(entry => GetImagePath(entry.Multimedia))
                .FirstOrDefault();

        /// <summary>
        /// Runs on the thread pool. A null classNumber is compared with = NULL, which SQL never
        /// treats as true, so the result is then null.
        /// </summary>
        public Task<string> GetThumbnailImagePath(int? classNumber) =>
            Task.Run(() => Select(row => new Multimedia(row), "SELECT * FROM Multimedia WHERE ClassNumber = ? AND MajorType = ?", classNumber, (int)MajorMediaType.Image)
                .Select(GetImagePath)
                .FirstOrDefault());

        /// <summary>
        /// Only documents that also have video get an entry, mapped to their first illustration
        /// image; GetDocumentMultimedia runs twice, once per media type.
        /// </summary>
        public IDictionary<MepsDocumentId, Multimedia> GetVideoDocumentTileImages()
        {
            var withVideo = new HashSet<MepsDocumentId>(GetDocumentMultimedia(null, MajorMediaType.Video).Select(entry => entry.Document.MepsDocumentId));
            return GetDocumentMultimedia(null, MajorMediaType.Image)
                .Where(entry => entry.Multimedia.CategoryType == MultimediaCategory.Illustration && withVideo.Contains(entry.Document.MepsDocumentId))
                .GroupBy(entry => entry.Document.MepsDocumentId)
                .ToDictionary(group => group.Key, group => group.First().Multimedia);
        }

        public IEnumerable<PublicationViewItem> GetPublicationViewItems() => GetViewItems("SELECT * FROM PublicationViewItem ORDER BY PublicationViewItemId");

        public IEnumerable<PublicationViewItem> GetPublicationViewItems(MepsDocumentId mepsDocumentId) =>
            GetViewItems("SELECT v.* FROM PublicationViewItem v JOIN Document d ON d.DocumentId = v.DefaultDocumentId WHERE d.MepsDocumentId = ? ORDER BY v.PublicationViewItemId", mepsDocumentId.Value);

        /// <summary>
        /// An item whose parent id matches no row, such as -1 for a top entry, yields null.
        /// </summary>
        public PublicationViewItem GetParentViewItem(PublicationViewItem item) =>
            GetViewItems("SELECT * FROM PublicationViewItem WHERE PublicationViewItemId = ?", item.ParentPublicationViewItemId).FirstOrDefault();

        public IEnumerable<PublicationViewSchema> GetPublicationViewSchemas() =>
            Select(row => new PublicationViewSchema(row), "SELECT * FROM PublicationViewSchema");

        protected List<T> Select<T>(Func<Row, T> map, string sql, params object[] args)
        {
            using var connection = _db.OpenRead();
            // The list is built before the connection is disposed, so no result depends on an open
            // connection.
            return Row.Select(connection, map, sql, args);
        }

        private IEnumerable<PublicationViewItem> GetViewItems(string sql, params object[] args)
        {
            // Schemas are loaded on every call; each item gets the data types of its schema type,
            // or an empty list when none is defined, since a lookup yields an empty group for a
            // missing key.
            var schemas = GetPublicationViewSchemas().ToLookup(schema => schema.SchemaType, schema => schema.DataType);
            return Select(row => new PublicationViewItem(row, schemas[(PublicationViewSchemaType)row.Int("SchemaType")].ToList()), sql, args);
        }

        /// <summary>
        /// Gives the day as a YYYYMMDD number, so numeric order follows date order.
        /// </summary>
        private static int ToDateNumber(DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;
    }
}
