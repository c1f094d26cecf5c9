using Validation;

namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    /// <summary>
    /// An identifier is periodical exactly when an issue tag is present. The generator uses this to
    /// add a year code to the pub parameter and to write an issue parameter.
    /// </summary>
    public sealed class PublicationIdentifier
    {
        private PublicationIdentifier(string mepsLanguageSymbol, string keySymbol, int? issueNumber)
        {
            Requires.NotNullOrWhiteSpace(mepsLanguageSymbol, nameof(mepsLanguageSymbol));
            Requires.NotNullOrWhiteSpace(keySymbol, nameof(keySymbol));

            this.KeySymbol = keySymbol;
            this.LanguageSymbol = mepsLanguageSymbol;
            this.IssueTagNumber = issueNumber;
        }

        /// <summary>
        /// Gets the unique identifier for this item's language.
        /// </summary>
        public string LanguageSymbol { get; }

        /// <summary>
        /// Gets the unique identifier for this item.
        /// </summary>
        public string KeySymbol { get; }

        /// <summary>
        /// Gets the issue tag number. Only set for periodical publications.
        /// </summary>
        public int? IssueTagNumber { get; }

        /// <summary>
        /// Gets a value indicating whether or not the <see cref="IssueTagNumber"/> has been set.
        /// </summary>
        /// <remarks>
        /// If set, this identifies a periodical publication; otherwise this identifies any other type of publication.
        /// </remarks>
        public bool IsPeriodical => this.IssueTagNumber != null;

        /// <summary>
        /// Creates an identifier for a non-periodical publication.
        /// </summary>
        /// <param name="languageSymbol">A symbol that is the MEPS LanguageSymbol assigned identifier for a language.</param>
        /// <param name="keySymbol">The unique identifier for the publication.</param>
        public static PublicationIdentifier CreateNonPeriodicalIdentifier(string languageSymbol, string keySymbol)
        {
            Requires.NotNullOrWhiteSpace(languageSymbol, nameof(languageSymbol));
            Requires.NotNullOrWhiteSpace(keySymbol, nameof(keySymbol));

            return new PublicationIdentifier(languageSymbol, keySymbol, null);
        }

        /// <summary>
        /// Creates an identifier for a periodical publication.
        /// </summary>
        /// <param name="languageSymbol">A symbol that is the MEPS LanguageSymbol assigned identifier for a language.</param>
        /// <param name="keySymbol">The unique identifier for the publication.</param>
        /// <param name="issueTagNumber">The issue tag number.</param>
        public static PublicationIdentifier CreatePeriodicalIdentifier(string languageSymbol, string keySymbol, int issueTagNumber)
        {
            Requires.NotNullOrWhiteSpace(languageSymbol, nameof(languageSymbol));
            Requires.NotNullOrWhiteSpace(keySymbol, nameof(keySymbol));

            // The issue tag is stored without range checks. Tags of 999 or less get no year code,
            // but are still written as the issue parameter.
            return new PublicationIdentifier(languageSymbol, keySymbol, issueTagNumber);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is PublicationIdentifier target))
            {
                return false;
            }

            return this.LanguageSymbol == target.LanguageSymbol && this.KeySymbol == target.KeySymbol && this.IssueTagNumber == target.IssueTagNumber;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // A null issue multiplies by 1; an issue tag of 0 makes the hash 0.
            return LanguageSymbol.GetHashCode() * KeySymbol.GetHashCode() * (this.IssueTagNumber ?? 1);
        }
    }
}
