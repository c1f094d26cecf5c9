/*
 * Wraps a marker's MEPS paragraph id as a value object with value equality and a matching hash
 * code, so it can serve as a dictionary key.
 */
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.Services.PubMedia
{
    public sealed class PubMediaParagraphId
    {
        private PubMediaParagraphId(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public static implicit operator int(PubMediaParagraphId number) => number.Value;

        /// <summary>
        /// Markers with no paragraph id yield null rather than an instance.
        /// </summary>
        public static PubMediaParagraphId FromMarker(IMarker marker) =>
            marker.MepsParagraphId switch
            {
                var paragraphId when paragraphId != null => new PubMediaParagraphId(paragraphId.GetValueOrDefault()),
                _ => null
            };

        public override bool Equals(object obj) => obj is PubMediaParagraphId otherNumber && Value == otherNumber.Value;

        public override int GetHashCode() => Value.GetHashCode();
    }
}
