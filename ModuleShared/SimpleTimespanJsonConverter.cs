/*
 * Lets Json.NET read and write SimpleTimespan as a single string in the colon-separated form from
 * ToString, instead of as an object with four numbers.
 */
using System;
using Newtonsoft.Json;

namespace ModuleShared
{
    public class SimpleTimespanJsonConverter : JsonConverter<SimpleTimespan>
    {
        public override SimpleTimespan ReadJson(JsonReader reader, Type objectType, SimpleTimespan existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null or any token that is not a string throws here rather than producing
            // null.
            string? value = reader.Value as string ?? throw new JsonSerializationException("Expected string value.");

            if (SimpleTimespan.TryParse(value, out SimpleTimespan result))
            {
                return result;
            }

            throw new JsonSerializationException("Unable to parse '" + value + "' as SimpleTimespan.");
        }

        public override void WriteJson(JsonWriter writer, SimpleTimespan? value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
