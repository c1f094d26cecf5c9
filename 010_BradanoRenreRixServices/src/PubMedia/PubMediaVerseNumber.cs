/*
 * Wraps a marker's verse number as a value object that is compared and hashed by its integer
 * value.
 */
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.Services.PubMedia
{
    public sealed class PubMediaVerseNumber
    {
        private PubMediaVerseNumber(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public static implicit operator int(PubMediaVerseNumber number) => number.Value;

        /// <summary>
        /// Returns null for a marker without a verse number, and the implicit int conversion throws
        /// NullReferenceException on that null.
        /// </summary>
        public static PubMediaVerseNumber FromMarker(IMarker marker) =>
            marker.VerseNumber switch
            {
                var verseNumber when verseNumber != null => new PubMediaVerseNumber(verseNumber.GetValueOrDefault()),
                _ => null,
            };

        public override bool Equals(object obj) => obj is PubMediaVerseNumber otherNumber && Value == otherNumber.Value;

        public override int GetHashCode() => Value.GetHashCode();
    }
}
