/*
 * Identifies a document by language, document id and optional track, and gives it value equality
 * for use as a dictionary key.
 */
namespace Bradano.Meps.RenreRix.Userdata.Locations
{
    public sealed class DocumentLocation
    {
        public DocumentLocation(uint mepsLanguage, uint mepsDocumentId, uint? track)
        {
            MepsLanguage = mepsLanguage;
            MepsDocumentId = mepsDocumentId;
            Track = track;
        }


        public uint MepsLanguage { get; }
        public uint MepsDocumentId { get; }
        public uint? Track { get; }


        /// <summary>
        /// Track is left out of equality and hash, so (language 1, document 5, track 2) equals (1,
        /// 5, null) and both fall under one key.
        /// </summary>
        public override bool Equals(object obj) => obj is DocumentLocation q
            && MepsLanguage == q.MepsLanguage
            && MepsDocumentId == q.MepsDocumentId;

        public override int GetHashCode() =>
            ((unchecked(-1303886238 * -1521134295) + MepsLanguage.GetHashCode()) * -1521134295)
            + MepsDocumentId.GetHashCode();
    }
}
