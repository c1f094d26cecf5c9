using Validation;

namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    /// <summary>
    /// Identifies a document.
    /// </summary>
    public sealed class DocumentIdentifier
    {
        /// <summary>
        /// Initializes an instance of the <see cref="DocumentIdentifier"/> class.
        /// </summary>
        /// <param name="languageSymbol">The symbol that identifies the language.</param>
        /// <param name="documentId">The MEPS document id.</param>
        public DocumentIdentifier(string languageSymbol, int documentId)
        {
            Requires.NotNullOrWhiteSpace(languageSymbol, nameof(languageSymbol));

            this.LanguageSymbol = languageSymbol;
            this.DocumentId = documentId;
        }

        /// <summary>
        /// Gets the symbol that identifies the language.
        /// </summary>
        public string LanguageSymbol { get; }

        /// <summary>
        /// Gets the MEPS document id.
        /// </summary>
        public int DocumentId { get; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is DocumentIdentifier target))
            {
                return false;
            }

            return this.LanguageSymbol == target.LanguageSymbol && this.DocumentId == target.DocumentId;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // A DocumentId of 0 makes the hash 0 for every language.
            return LanguageSymbol.GetHashCode() * DocumentId;
        }
    }
}
