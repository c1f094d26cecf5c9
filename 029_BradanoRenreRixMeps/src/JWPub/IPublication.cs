using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.Jwpub.Data.Query;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Meps.JWPub
{
    /// <summary>
    /// An installed publication, opened.
    /// </summary>
    public interface IPublication
    {
        IPublicationKey PublicationKey { get; }
        IPublicationCard PublicationCard { get; }
        string KeySymbol { get; }
        JwpubManifest Manifest { get; }

        /// <summary>
        /// The name of the publication's folder in the publications folder.
        /// </summary>
        string JwpubFolderName { get; }

        /// <summary>
        /// The Bible edition whose verse ids the publication's citations use.
        /// </summary>
        BibleInfo BibleInfoForCitations { get; }

        IEnumerable<Document> Documents { get; }

        Document FindDocumentById(int mepsDocumentId);
        Document GetDocument(MepsDocumentId mepsDocumentId);

        /// <summary>
        /// All documents, or those of one class.
        /// </summary>
        IEnumerable<Document> GetDocuments(DocumentClassification? classification = null);

        /// <summary>
        /// The documents whose dates include the day.
        /// </summary>
        IEnumerable<Document> GetDatedDocuments(DateTime date);

        /// <summary>
        /// The documents that the documents dated on the day link to.
        /// </summary>
        IEnumerable<Document> GetLinkedDatedDocuments(DateTime date);

        /// <summary>
        /// The document's first multimedia item of the type; null when it has none.
        /// </summary>
        Multimedia FindMultimediaForDocument(Document document, MajorMediaType type = MajorMediaType.Video);

        /// <summary>
        /// The multimedia item whose media key is the key; null when there is none.
        /// </summary>
        Multimedia FindMultimedia(Bradano.RenreRix.Meps.JWMedia.MediaKey mediaKey);

        /// <summary>
        /// The key of the document's first media of that type; null when the document has none.
        /// </summary>
        Bradano.RenreRix.Meps.JWMedia.MediaKey GetMediaKey(int mepsDocumentId, Bradano.RenreRix.Meps.JWMedia.MediaType mediaType);

        /// <summary>
        /// The document the media with that key belongs to; null when the publication has no such media.
        /// </summary>
        Document GetDocument(Bradano.RenreRix.Meps.JWMedia.MediaKey mediaKey);

        /// <summary>
        /// The multimedia of the type of one document, or of all documents when mepsDocumentId is
        /// null.
        /// </summary>
        IEnumerable<DocumentMultimedia> GetDocumentMultimedia(MepsDocumentId? mepsDocumentId, MajorMediaType type);

        /// <summary>
        /// Each document that has multimedia of the category, with its first such item.
        /// </summary>
        IReadOnlyDictionary<Document, Multimedia> GetMultimediaDocuments(MultimediaCategory category);

        /// <summary>
        /// The image of the item's class; null when there is none.
        /// </summary>
        Multimedia GetLinkMultimedia(Multimedia multimedia);

        ExtractMultimedia GetExtractMultimedia(Extract extract);
        RefPublication GetRefPublication(Extract extract);

        DocumentVideoMarkerLookup GetMediaMarkers(Document document);
        IEnumerable<Multimedia> GetReferencedMultimedia(VideoMarker marker);
        IEnumerable<Extract> GetReferencedExtracts(VideoMarker marker);
        IEnumerable<InternalLink> GetReferencedInternalLinks(VideoMarker marker);
        IEnumerable<BibleCitation> GetReferencedBibleCitations(VideoMarker marker);

        /// <summary>
        /// The title of the document's table-of-contents item, else the document's title.
        /// </summary>
        string GetViewTitle(MepsDocumentId mepsDocumentId);

        string GetImagePath(Multimedia multimedia);

        /// <summary>
        /// The path of the document's illustration; null when it has none.
        /// </summary>
        string GetTocDocumentImagePath(MepsDocumentId mepsDocumentId);

        /// <summary>
        /// The path of the image of the class; null when there is none.
        /// </summary>
        Task<string> GetThumbnailImagePath(int? classNumber);

        /// <summary>
        /// The illustration of each document that has a video.
        /// </summary>
        IDictionary<MepsDocumentId, Multimedia> GetVideoDocumentTileImages();

        IEnumerable<PublicationViewItem> GetPublicationViewItems();

        /// <summary>
        /// The items whose default document is the document.
        /// </summary>
        IEnumerable<PublicationViewItem> GetPublicationViewItems(MepsDocumentId mepsDocumentId);

        PublicationViewItem GetParentViewItem(PublicationViewItem item);
        IEnumerable<PublicationViewSchema> GetPublicationViewSchemas();
    }

    public interface IBible : IPublication
    {
        IEnumerable<BibleBookNumber> BooksWithVideos { get; }

        /// <summary>
        /// The Bible's books, Hebrew Scriptures first.
        /// </summary>
        IEnumerable<BibleSectionInfo> Sections { get; }

        /// <summary>
        /// Null when the Bible does not hold the book.
        /// </summary>
        BibleBookNumber? ResolveBookNumber(BookNumber bookNumber);

        Document GetBookDocument(BookNumber bookNumber);
        BibleBookNumber? GetBookNumberForDocument(Document document);

        /// <summary>
        /// The chapter's multimedia of the type; null when there is none.
        /// </summary>
        Multimedia FindMultimediaForBibleChapter(ChapterLocation chapterLocation, MajorMediaType type = MajorMediaType.Video);

        /// <summary>
        /// The chapter's video markers by verse.
        /// </summary>
        IReadOnlyDictionary<BibleVerseId, VideoMarker> GetMediaMarkers(BibleBookNumber book, uint chapter);

        /// <summary>
        /// The path of the Bible's square image, for sharing; null when it has none.
        /// </summary>
        string GetShareDialogImage();
    }
}
