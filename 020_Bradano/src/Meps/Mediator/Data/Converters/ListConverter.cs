using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bradano.Meps.Mediator.Data.Converters
{
    internal sealed class ListConverter<T> : JsonConverter<List<T>>
    {
        // Overridden to create or augment an existing value. We always just wish to
        // create a value, but some callers pass an existing value to be filled.
        // Our implementation of this simply falls back to returning the existing
        // value if the JSON was invalid.
        public override List<T> ReadJson(JsonReader reader, Type objectType, List<T> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // JToken.Load consumes the whole value, including a JSON null, so the reader is left
            // past it whatever happens below.
            JToken token = JToken.Load(reader);
            if (!(token is null))
            {
                // A token that cannot become a list (a JSON null) falls through to the defaults
                // below instead of returning null.
                if (token.ToObject<List<T>>() is List<T> list)
                {
                    // Parsed entries are appended, so a list already holding items keeps them
                    // ahead of the new ones.
                    if (hasExistingValue && !(existingValue is null))
                    {
                        existingValue.AddRange(list);
                        return existingValue;
                    }

                    return list;
                }
            }
            
            if (hasExistingValue && !(existingValue is null))
                return existingValue;

            // Callers never get null back: with no usable JSON and no existing list, an empty list
            // is returned.
            return new List<T>();
        }

        
        // The JSON schema does not contain a list on output so it is not
        // expected that this would ever be used.
        public override void WriteJson(JsonWriter writer, List<T> value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
