/*
 * Identifies a publication by language, key symbol and optional issue tag, with value equality for
 * dictionary keys.
 */
namespace Bradano.Meps.RenreRix.Userdata.Locations
{
    public sealed class PublicationLocation
    {
        public PublicationLocation(uint mepsLanguage, string keySymbol, uint? issueTagNumber)
        {
            MepsLanguage = mepsLanguage;
            KeySymbol = keySymbol;
            IssueTagNumber = issueTagNumber;
        }


        public uint MepsLanguage { get; }
        public string KeySymbol { get; }
        public uint? IssueTagNumber { get; }


        /// <summary>
        /// Compares all three fields: KeySymbol uses case-sensitive ordinal equality, so "w" and
        /// "W" differ, and a null issue tag matches only another null.
        /// </summary>
        public override bool Equals(object obj) => obj is PublicationLocation q
            && MepsLanguage == q.MepsLanguage
            && KeySymbol == q.KeySymbol
            && IssueTagNumber == q.IssueTagNumber;

        public override int GetHashCode() =>
            ((((unchecked(425673465 * -1521134295) + MepsLanguage.GetHashCode()) * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(KeySymbol)) * -1521134295)
            + IssueTagNumber.GetHashCode();
    }
}
