using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bradano.Meps.PubMedia.Metadata
{
    /// <summary>
    /// Reads a JSON object as T; any other value (null, a string, an array) gives null.
    /// </summary>
    internal sealed class MetadataConverter<T> : JsonConverter where T : class
    {
        public override bool CanConvert(Type objectType) => objectType.IsAssignableFrom(typeof(T));

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            return token.Type == JTokenType.Object ? token.ToObject<T>(serializer) : null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => serializer.Serialize(writer, value, typeof(T));
    }
}
