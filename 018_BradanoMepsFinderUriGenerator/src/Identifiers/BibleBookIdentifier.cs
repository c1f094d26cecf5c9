using Validation;

namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    /// <summary>
    /// Identifies a specific Bible book.
    /// </summary>
    public sealed class BibleBookIdentifier
    {
        /// <summary>
        /// Initializes and instance of the <see cref="BibleBookIdentifier"/> class.
        /// </summary>
        /// <param name="mepsLanguageSymbol">The language identifier for the specific language.</param>
        /// <param name="pubSymbol">The key symbol to the Bible publication.</param>
        /// <param name="bookNumber">The book number within the Bible.</param>
        public BibleBookIdentifier(string mepsLanguageSymbol, string pubSymbol, int bookNumber)
        {
            // The book number is not validated, so any int, including zero or a negative, is
            // accepted.
            Requires.NotNullOrWhiteSpace(mepsLanguageSymbol, nameof(mepsLanguageSymbol));
            Requires.NotNullOrWhiteSpace(pubSymbol, nameof(pubSymbol));

            this.PubSymbol = pubSymbol;
            this.LanguageSymbol = mepsLanguageSymbol;
            this.BookNumber = bookNumber;
        }

        /// <summary>
        /// Gets the language identifier.
        /// </summary>
        public string LanguageSymbol { get; }

        /// <summary>
        /// Gets the symbol indicating the Bible publication.
        /// </summary>
        public string PubSymbol { get; }

        /// <summary>
        /// Gets the number of the Bible book.
        /// </summary>
        public int BookNumber { get; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is BibleBookIdentifier target))
            {
                return false;
            }

            return this.LanguageSymbol == target.LanguageSymbol && this.PubSymbol == target.PubSymbol && this.BookNumber == target.BookNumber;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash is a product, so it is 0 whenever BookNumber is 0.
            return LanguageSymbol.GetHashCode() * PubSymbol.GetHashCode() * BookNumber;
        }
    }
}
