/*
 * Identifies a publication by language, key symbol and issue tag, compares keys by those three
 * values, and converts keys to and from "symbol_language_issue" text. TryParse reads only the last
 * two underscore-separated parts as numbers, so a symbol that contains underscores survives the
 * round trip through ToString.
 */
using System;

namespace Bradano.RenreRix.Meps.JWPub
{
    public interface IPublicationKey
    {
        int MepsLanguage { get; }
        string KeySymbol { get; }

        /// <summary>
        /// 0 for publications that are no dated issue.
        /// </summary>
        int IssueTagNumber { get; }
    }

    /// <summary>
    /// Names a publication by language, key symbol and issue; written as "symbol_language_issue".
    /// </summary>
    public sealed class PublicationKey : IPublicationKey, IEquatable<IPublicationKey>
    {
        private static readonly string[] SongbookSymbols = { "sjj", "snnw", "sn" };

        public PublicationKey(int mepsLanguage, string keySymbol, int issueTagNumber = 0)
        {
            MepsLanguage = mepsLanguage;
            KeySymbol = keySymbol ?? throw new ArgumentNullException(nameof(keySymbol));
            IssueTagNumber = issueTagNumber;
        }

        public int MepsLanguage { get; }
        public string KeySymbol { get; }
        public int IssueTagNumber { get; }

        public static bool TryParse(string text, out PublicationKey key)
        {
            key = null;
            var parts = text?.Split('_') ?? Array.Empty<string>();
            // At least three parts are needed and the last two must be integers, so "nwt_1" or
            // "nwt_E_0" fails.
            if (parts.Length < 3 || !int.TryParse(parts[parts.Length - 2], out var language) || !int.TryParse(parts[parts.Length - 1], out var issue))
            {
                return false;
            }
            // All but the last two parts are joined back, so "a_b_3_0" gives symbol "a_b",
            // language 3 and issue 0.
            key = new PublicationKey(language, string.Join("_", parts, 0, parts.Length - 2), issue);
            return true;
        }

        public bool IsSongbook() => Array.IndexOf(SongbookSymbols, KeySymbol) >= 0;

        /// <summary>
        /// Accepts any IPublicationKey implementation with the same three values; the symbol
        /// comparison is ordinal and case-sensitive.
        /// </summary>
        public bool Equals(IPublicationKey other) =>
            other is { } && other.MepsLanguage == MepsLanguage && other.KeySymbol == KeySymbol && other.IssueTagNumber == IssueTagNumber;

        public override bool Equals(object obj) => Equals(obj as IPublicationKey);

        public override int GetHashCode() => HashCode.Combine(MepsLanguage, KeySymbol, IssueTagNumber);

        public override string ToString() => $"{KeySymbol}_{MepsLanguage}_{IssueTagNumber}";
    }
}
