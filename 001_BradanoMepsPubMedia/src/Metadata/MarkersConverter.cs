using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Bradano.Meps.PubMedia.Metadata
{
    /// <summary>
    /// Converts an array of Markers to a List of
    /// Markers, skipping entries that cannot be read.
    /// </summary>
    internal sealed class MarkersConverter : JsonConverter
    {
        /// <summary>
        /// Only matches List&lt;IMarker&gt;; the attribute on Markers applies it directly, so this
        /// check is not what routes that property here.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<IMarker>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Loads the whole array first so each entry can be read on its own and one bad entry
            // cannot abort the rest.
            JArray jarray = JArray.Load(reader);

            List<IMarker> markers = new List<IMarker>();

            foreach (JToken item in jarray.Children())
            {
                // Skip non-objects
                if (item.Type != JTokenType.Object)
                    continue;

                // A marker that fails to deserialize is dropped silently, so the result may hold
                // fewer markers than the JSON array, possibly none.
                try
                {
                    // Deserialize each marker in the array,
                    // skipping the underserializable ones.
                    if (item.ToObject<Marker>() is Marker marker)
                    {
                        markers.Add(marker);
                    }
                }
                catch (JsonSerializationException) { }
            }

            return markers;
        }


        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the value as a plain list, without running the skipping logic used on read.
            serializer.Serialize(writer, value, typeof(List<IMarker>));
        }
    }
}
