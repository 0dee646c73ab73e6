/*
 * Lets Newtonsoft.Json store an Amount as one JSON string, written from ToString and read back
 * through the Amount string constructor.
 */
using Newtonsoft.Json;
using System;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Helpers
{
    public class AmountConverter : JsonConverter<Amount>
    {
        public override void WriteJson(JsonWriter writer, Amount value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override Amount ReadJson(JsonReader reader, Type objectType, Amount existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A non-string token, such as a number, makes this cast throw.
            return new Amount((string)reader.Value);
        }
    }
}
