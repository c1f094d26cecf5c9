using Bradano.Meps.RenreRix.Userdata.Locations;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// Reads the kinds of location a Location row holds. Each returns null when the row does not
    /// hold that kind. An IssueTagNumber of 0 is stored for "no issue" and read back as null.
    /// </summary>
    internal static class DtoConversions
    {
        internal static PublicationLocation ParsePublicationLocation(LocationDto dto) =>
            (dto.Type == LocationType.DocumentOrBibleChapter || dto.Type == LocationType.Publication) && dto.MepsLanguage != null && dto.KeySymbol != null
                ? new PublicationLocation(dto.MepsLanguage.Value, dto.KeySymbol, IssueOrNull(dto.IssueTagNumber))
                : null;

        internal static DocumentLocation ParseDocumentLocation(LocationDto dto) =>
            dto.Type == LocationType.DocumentOrBibleChapter && dto.MepsLanguage != null && dto.DocumentId is uint documentId && documentId != 0
                ? new DocumentLocation(dto.MepsLanguage.Value, documentId, dto.Track)
                : null;

        internal static BibleChapterLocation ParseBibleLocation(LocationDto dto) =>
            dto.Type == LocationType.DocumentOrBibleChapter && dto.BookNumber is uint book && book != 0 && dto.ChapterNumber is uint chapter && chapter != 0
                ? new BibleChapterLocation(book, chapter)
                : null;

        internal static MediatorLocation ParseMediatorLocation(LocationDto dto) =>
            dto.Type == LocationType.MediatorAudio || dto.Type == LocationType.MediatorVideo
                ? new MediatorLocation(dto.MepsLanguage, dto.KeySymbol, IssueOrNull(dto.IssueTagNumber), dto.DocumentId, dto.Track)
                : null;

        private static uint? IssueOrNull(uint issueTagNumber) => issueTagNumber == 0 ? (uint?)null : issueTagNumber;
    }
}
