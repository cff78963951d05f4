/*
 * Writes UInt16 values to JSON as strings, so 42 becomes "42", and parses them back.
 */
using Newtonsoft.Json;
using System;

namespace Zenvatix.Matter.Core.Commissioning
{
    public class UshortConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Parses both numeric and string tokens as text. A null token, non-numeric text or a
            // value above 65535 throws.
            return UInt16.Parse(reader.Value.ToString());
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(UInt16);
        }
    }
}
