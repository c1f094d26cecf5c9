using Bradano.Meps.Jwpub.Database;

namespace Bradano.Meps.Jwpub.Entity
{
    public sealed class MultimediaType
    {
        internal MultimediaType(MajorMediaType majorType) => MajorType = majorType;

        public MajorMediaType MajorType { get; }
    }

    /// <summary>
    /// A media item of a publication: a file inside it (FilePath) or a media file outside it,
    /// named by key symbol, language, issue, document and track.
    /// </summary>
    public sealed class Multimedia
    {
        internal Multimedia(Row row)
        {
            MultimediaId = row.Int("MultimediaId");
            MultimediaType = new MultimediaType((MajorMediaType)row.Int("MajorType"));
            CategoryType = (MultimediaCategory)row.Int("CategoryType");
            MimeType = row.Text("MimeType");
            FilePath = row.Text("FilePath");
            Label = row.Text("Label");
            Caption = row.Text("Caption");
            KeySymbol = row.Text("KeySymbol") is string keySymbol ? new KeySymbol(keySymbol) : (KeySymbol?)null;
            Track = row.IntOrNull("Track") is int track ? new TrackNumber(track) : (TrackNumber?)null;
            MepsDocumentId = row.IntOrNull("MepsDocumentId") is int docId ? new MepsDocumentId(docId) : (MepsDocumentId?)null;
            MepsLanguageIndex = row.IntOrNull("MepsLanguageIndex") is int language ? new MepsLanguageIndex(language) : (MepsLanguageIndex?)null;
            IssueTagNumber = row.Int("IssueTagNumber");
            ClassNumber = row.IntOrNull("ClassNumber");
            SuppressZoom = row.Int("SuppressZoom") != 0;
            SortPosition = row.IntOrNull("SortPosition");
        }

        public int MultimediaId { get; }
        public MultimediaType MultimediaType { get; }
        public MultimediaCategory CategoryType { get; }
        public string MimeType { get; }
        public string FilePath { get; }
        public string Label { get; }
        public string Caption { get; }
        public KeySymbol? KeySymbol { get; }
        public TrackNumber? Track { get; }
        public MepsDocumentId? MepsDocumentId { get; }
        public MepsLanguageIndex? MepsLanguageIndex { get; }
        public int IssueTagNumber { get; }

        /// <summary>
        /// Multimedia of one class belong together; the image of a class is the thumbnail of its
        /// other items.
        /// </summary>
        public int? ClassNumber { get; }
        public bool SuppressZoom { get; }

        /// <summary>
        /// Where the item is referenced in the text (its first paragraph), when it was read as a
        /// reference.
        /// </summary>
        public int? SortPosition { get; }
    }

    /// <summary>
    /// The media file of another publication that an extract shows.
    /// </summary>
    public sealed class ExtractMultimedia
    {
        internal ExtractMultimedia(Row row)
        {
            FilePath = row.Text("FilePath");
            KeySymbol = row.Text("KeySymbol") is string keySymbol ? new KeySymbol(keySymbol) : (KeySymbol?)null;
            Track = row.IntOrNull("Track") is int track ? new TrackNumber(track) : (TrackNumber?)null;
            MepsDocumentId = row.IntOrNull("MepsDocumentId") is int docId ? new MepsDocumentId(docId) : (MepsDocumentId?)null;
            MepsLanguageIndex = row.IntOrNull("MepsLanguageIndex") is int language ? new MepsLanguageIndex(language) : (MepsLanguageIndex?)null;
            IssueTagNumber = row.Int("IssueTagNumber");
        }

        public string FilePath { get; }
        public KeySymbol? KeySymbol { get; }
        public TrackNumber? Track { get; }
        public MepsDocumentId? MepsDocumentId { get; }
        public MepsLanguageIndex? MepsLanguageIndex { get; }
        public int IssueTagNumber { get; }
    }
}
