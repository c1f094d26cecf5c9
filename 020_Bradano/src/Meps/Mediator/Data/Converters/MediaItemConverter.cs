using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace Bradano.Meps.Mediator.Data.Converters
{
    internal class MediaItemConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            throw new NotSupportedException();
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // The whole object is buffered so each property can be looked up by name in any order.
            JObject jsonObject = JObject.Load(reader);
            
            var targetProperties = objectType.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // First throws if the target type has no PersistedChecksums property, so every type
            // read here must declare one.
            PropertyInfo checksumPropertyInfo = targetProperties.First(p => p.Name == "PersistedChecksums");
            var checksums = GetPropertyValue(checksumPropertyInfo) as IList<string>;

            if (checksums is null)
                throw new Exception("Media item missing checksums value");

            // Checksums are read first because MediaItem is only constructed with them; a missing
            // or null value throws above.
            var ret = new MediaItem(checksums);

            foreach (var property in targetProperties)
            {
                // Already passed to the constructor, so it is not set again.
                if (property == checksumPropertyInfo)
                    continue;

                var value = GetPropertyValue(property);

                // Absent or JSON-null fields are skipped, leaving whatever default the constructor
                // set.
                if (value is null)
                    continue;

                // SetValue throws on a property without a setter, so every non-checksum property
                // that the JSON supplies must be writable.
                property.SetValue(ret, value);
            }

            return ret;

            object GetPropertyValue(PropertyInfo propertyInfo)
            {
                var jsonProperty = propertyInfo.GetCustomAttributes(true).OfType<JsonPropertyAttribute>().FirstOrDefault();
                var jsonConverter = propertyInfo.GetCustomAttributes(true).OfType<JsonConverterAttribute>()
                    .FirstOrDefault();

                // n.b. The Realm serializer seemingly refuses to pick-up custom converters on an
                // attribute-by-attribute basis. Manually applying the converter here works around the
                // system, however, it does not allow the user to disable the converter and it also stops
                // Newtonsoft's built-in system from respecting converter precedence order. It would be
                // better for this to just use [JsonConverter], however, this is not yet supported.
                if (jsonConverter?.ConverterType == typeof(IsConventionReleaseConverter))
                    serializer.Converters.Add(new IsConventionReleaseConverter());
                else if (jsonConverter?.ConverterType == typeof(ListConverter<string>))
                    serializer.Converters.Add(new ListConverter<string>());

                // The JsonProperty name wins; without one the CLR property name is used as the
                // JSON path.
                if (((jsonProperty?.PropertyName) ?? propertyInfo.Name) is string targetProperty)
                {
                    if (jsonObject.SelectToken(targetProperty) is JToken value &&
                        value.Type != JTokenType.Null)
                    {
                        // The shared serializer is passed so converters added above apply; they
                        // are added on each lookup, so its Converters list keeps growing.
                        return value.ToObject(propertyInfo.PropertyType, serializer);
                    }
                }

                return null;
            }
        }


        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
