/*
 * Pairs a Variation kind with a string value that Create guarantees is neither null nor empty,
 * checking it before the private constructor runs, so an instance cannot exist without a value.
 */
using System;

namespace Bradano.RenreRix.Services.PubMedia
{
    public sealed class PublicationVariation
    {
        private PublicationVariation(Variation type, string value)
        {
            Type = type;
            Value = value;
        }

        public Variation Type { get; }
        public string Value { get; }

        public static PublicationVariation Create(Variation variationType, string variationValue)
        {
            // Null and empty strings both throw, but a whitespace-only value passes.
            if (string.IsNullOrEmpty(variationValue))
            {
                throw new ArgumentException(nameof(variationValue));
            }

            return new PublicationVariation(variationType, variationValue);
        }
    }
}
