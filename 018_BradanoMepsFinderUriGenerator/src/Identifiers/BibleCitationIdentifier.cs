/*
 * Holds a Bible citation, either one location or a start-to-end range, together with a key symbol
 * and a language, and compares citations by value.
 */
using Validation;

namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    public sealed class BibleCitationIdentifier
    {
        /// <summary>
        /// Only the two factories call this constructor, so all validation happens there;
        /// EndLocation stays null for a single-location citation.
        /// </summary>
        private BibleCitationIdentifier(string keySymbol, string languageSymbol, BibleLocation startLocation, BibleLocation endLocation)
        {
            this.LanguageSymbol = languageSymbol;
            this.StartLocation = startLocation;
            this.EndLocation = endLocation;
            this.KeySymbol = keySymbol;
        }

        public string KeySymbol { get; }

        public string LanguageSymbol { get; }

        public BibleLocation StartLocation { get; }

        public BibleLocation EndLocation { get; }

        public static BibleCitationIdentifier CreateSingleLocationCitation(string keySymbol, string languageSymbol, BibleLocation location)
        {
            Requires.NotNullOrWhiteSpace(languageSymbol, nameof(languageSymbol));
            Requires.NotNull(location, nameof(location));
            Requires.NotNullOrWhiteSpace(keySymbol, nameof(keySymbol));

            return new BibleCitationIdentifier(keySymbol, languageSymbol, location, null);
        }

        /// <summary>
        /// Start and end are neither compared nor ordered, and an end equal to the start is still
        /// kept as a range.
        /// </summary>
        public static BibleCitationIdentifier CreateRangeCitation(string keySymbol, string languageSymbol, BibleLocation startLocation, BibleLocation endLocation)
        {
            Requires.NotNullOrWhiteSpace(languageSymbol, nameof(languageSymbol));
            Requires.NotNull(startLocation, nameof(startLocation));
            Requires.NotNull(endLocation, nameof(endLocation));
            Requires.NotNullOrWhiteSpace(keySymbol, nameof(keySymbol));

            return new BibleCitationIdentifier(keySymbol, languageSymbol, startLocation, endLocation);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is BibleCitationIdentifier target))
            {
                return false;
            }

            if (this.LanguageSymbol != target.LanguageSymbol || !this.StartLocation.Equals(target.StartLocation) || this.KeySymbol != target.KeySymbol)
            {
                return false;
            }

            // A single-location citation and a range whose end equals its start are not equal,
            // because one EndLocation is null and the other is not.
            return this.EndLocation == null ? target.EndLocation == null : object.Equals(this.EndLocation, target.EndLocation);
        }

        public override int GetHashCode()
        {
            // EndLocation is left out of the hash, so citations that differ only in their end
            // share a hash while Equals still tells them apart.
            return LanguageSymbol.GetHashCode() * StartLocation.GetHashCode() * KeySymbol.GetHashCode();
        }
    }
}
