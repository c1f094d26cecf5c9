using Validation;

namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    public sealed class DailyTextIdentifier
    {
        private DailyTextIdentifier(int dateStamp, string mepsLanguageSymbol)
        {
            this.DateStamp = dateStamp;
            this.LanguageSymbol = mepsLanguageSymbol;
        }

        /// <summary>
        /// Gets the Daily Text date stamp.
        /// </summary>
        public int DateStamp { get; }

        /// <summary>
        /// Gets the language symbol.
        /// </summary>
        public string LanguageSymbol { get; }

        /// <summary>
        /// Creates an identifier for a Daily Text.
        /// </summary>
        /// <param name="dateStamp">An integer representing the date in YYYYMMDD format.</param>
        /// <param name="mepsLanguageSymbol">A symbol that is the MEPS assigned identifier for a language.</param>
        public static DailyTextIdentifier Create(int dateStamp, string mepsLanguageSymbol)
        {
            // The check only enforces eight digits, 10000001 to 99999999; it does not verify that
            // the value is a real calendar date. The parser rejects such dates when it reads the
            // link back.
            Requires.Range(dateStamp > 10000000 && dateStamp < 100000000, nameof(dateStamp), "Must pass a valid date in the YYYYMMDD format.");
            Requires.NotNullOrWhiteSpace(mepsLanguageSymbol, nameof(mepsLanguageSymbol));

            return new DailyTextIdentifier(dateStamp, mepsLanguageSymbol);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is DailyTextIdentifier target))
            {
                return false;
            }

            return this.DateStamp == target.DateStamp && this.LanguageSymbol == target.LanguageSymbol;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return DateStamp.GetHashCode() * LanguageSymbol.GetHashCode();
        }
    }
}
