/*
 * Identifies a media item by language, key symbol, issue tag, document id and track, where every
 * numeric field is nullable.
 */
namespace Bradano.Meps.RenreRix.Userdata.Locations
{
    public sealed class MediatorLocation
    {
        public MediatorLocation(uint? mepsLanguage, string keySymbol, uint? issueTagNumber, uint? mepsDocumentId, uint? track)
        {
            MepsLanguage = mepsLanguage;
            KeySymbol = keySymbol;
            IssueTagNumber = issueTagNumber;
            MepsDocumentId = mepsDocumentId;
            Track = track;
        }


        public uint? MepsLanguage { get; }
        public string KeySymbol { get; }
        public uint? IssueTagNumber { get; }
        public uint? MepsDocumentId { get; }
        public uint? Track { get; }


        /// <summary>
        /// All five fields count: a null field equals only null, so locations that differ only in
        /// Track (null vs 1) are distinct keys; KeySymbol uses case-sensitive ordinal string
        /// equality.
        /// </summary>
        public override bool Equals(object obj) => obj is MediatorLocation q
            && MepsLanguage == q.MepsLanguage
            && KeySymbol == q.KeySymbol
            && IssueTagNumber == q.IssueTagNumber
            && MepsDocumentId == q.MepsDocumentId
            && Track == q.Track;

        /// <summary>
        /// A null KeySymbol and null numeric fields each contribute 0, which keeps the hash
        /// consistent with Equals treating null as equal to null.
        /// </summary>
        public override int GetHashCode() =>
            ((((((((unchecked(-1744406025 * -1521134295)
                + MepsLanguage.GetHashCode()) * -1521134295)
                + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(KeySymbol)) * -1521134295)
                + IssueTagNumber.GetHashCode()) * -1521134295)
                + MepsDocumentId.GetHashCode()) * -1521134295)
                + Track.GetHashCode();
    }
}
