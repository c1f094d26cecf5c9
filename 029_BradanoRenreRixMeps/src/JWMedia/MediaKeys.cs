using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Meps.JWMedia
{
    public static class MediaKeys
    {
        /// <summary>
        /// The key of a publication's media item; its major type gives the media type (the same
        /// numbers).
        /// </summary>
        public static MediaKey.Builder GetMediaKeyBuilder(this Multimedia multimedia) => new MediaKey.Builder
        {
            KeySymbol = multimedia.KeySymbol?.Value,
            MepsLanguage = multimedia.MepsLanguageIndex?.Value ?? -1,
            IssueTagNumber = multimedia.IssueTagNumber,
            MepsDocumentId = multimedia.MepsDocumentId?.Value ?? 0,
            Track = multimedia.Track?.Value ?? -1,
            MediaType = (MediaType)multimedia.MultimediaType.MajorType
        };

        /// <summary>
        /// The key of a Bible chapter's media item: named by book and chapter, with no document,
        /// as chapter keys are everywhere.
        /// </summary>
        public static MediaKey ToMediaKey(this Multimedia multimedia, ChapterLocation chapter)
        {
            var builder = multimedia.GetMediaKeyBuilder();
            builder.MepsDocumentId = 0;
            builder.BookNumber = chapter.BookNumber;
            builder.Track = chapter.ChapterNumber;
            return builder;
        }
    }
}
