using Validation;

namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    public sealed class MeetingIdentifier
    {
        private MeetingIdentifier(int dateStamp, string mepsLanguageSymbol)
        {
            this.DateStamp = dateStamp;
            this.LanguageSymbol = mepsLanguageSymbol;
        }

        /// <summary>
        /// Gets the TV Meeting date stamp.
        /// </summary>
        public int DateStamp { get; }

        /// <summary>
        /// Gets the language symbol.
        /// </summary>
        public string LanguageSymbol { get; }

        /// <summary>
        /// Creates a link to the meeting frontmatter page for the passed in date.
        /// </summary>
        /// <param name="dateStamp">An integer representing the date in YYYYMMDD format.</param>
        /// <param name="mepsLanguageSymbol">A symbol that is the MEPS assigned identifier for a language.</param>
        public static MeetingIdentifier Create(int dateStamp, string mepsLanguageSymbol)
        {
            // Same range rule as the daily text: eight digits, not checked as a real calendar
            // date.
            Requires.Range(dateStamp > 10000000 && dateStamp < 100000000, nameof(dateStamp), "Must pass a valid date in the YYYYMMDD format.");
            Requires.NotNullOrWhiteSpace(mepsLanguageSymbol, nameof(mepsLanguageSymbol));

            return new MeetingIdentifier(dateStamp, mepsLanguageSymbol);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is MeetingIdentifier target))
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
