/*
 * Reads an Images object through the serializer and returns null in place of one whose five image
 * groups are all missing, so callers get either null or at least one group.
 */
using System;
using Newtonsoft.Json;

namespace Bradano.Meps.Mediator.Data.Converters
{
    internal class ImagesConverter : JsonConverter<Images>
    {
        public override Images? ReadJson(JsonReader reader, Type objectType, Images existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null yields null here and is returned as null, whereas the image group reader
            // throws.
            var images = serializer.Deserialize<Images>(reader);

            // Ensure there's at least one valid image url
            return images is not null &&
                (images.LsrImages is not null ||
                 images.PnrImages is not null ||
                 images.SqrImages is not null ||
                 images.CvrImages is not null ||
                 images.SqsImages is not null)
                ? images
                : null;
        }

        public override void WriteJson(JsonWriter writer, Images value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
