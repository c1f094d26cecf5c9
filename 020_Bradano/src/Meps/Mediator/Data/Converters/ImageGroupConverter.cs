/*
 * Read-only Json.NET converter for ImageGroup. It hands the reader to the serializer and throws a
 * JsonReaderException instead of returning null. WriteJson throws NotSupportedException.
 */
using System;
using Newtonsoft.Json;

namespace Bradano.Meps.Mediator.Data.Converters
{
    internal sealed class ImageGroupConverter : JsonConverter<ImageGroup>
    {
        public override ImageGroup ReadJson(JsonReader reader, Type objectType, ImageGroup existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var imageGroup = serializer.Deserialize<ImageGroup>(reader);
            if (imageGroup != null)
            {
                return imageGroup;
            }

            // Reached when the serializer yields null for the current token. The message includes
            // the reader's current value.
            throw new JsonReaderException($"Could not create {nameof(ImageGroup)} from {reader.Value}");
        }

        public override void WriteJson(JsonWriter writer, ImageGroup value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
