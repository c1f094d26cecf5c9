/*
 * Collapses the JSON tags array into a single bool. The token is loaded and converted to a list of
 * strings, and the result is true only when that list holds the ConventionRelease tag. A list that
 * converts to null gives false, and writing is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bradano.Meps.Mediator.Data.Converters
{
    internal sealed class IsConventionReleaseConverter : JsonConverter<bool>
    {
        public override bool ReadJson(JsonReader reader, Type objectType, bool existingValue, bool hasValue, JsonSerializer serializer)
        {
            var tags = JToken.Load(reader);
            if (tags != null)
            {
                var tagsList = tags.ToObject<List<string>>();
                if (tagsList != null)
                {
                    // The match is exact and case-sensitive: ["Featured","ConventionRelease"]
                    // gives true, while ["conventionrelease"] gives false.
                    return tagsList.Contains("ConventionRelease");
                }
            }

            return false;
        }

        public override void WriteJson(JsonWriter writer, bool value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
