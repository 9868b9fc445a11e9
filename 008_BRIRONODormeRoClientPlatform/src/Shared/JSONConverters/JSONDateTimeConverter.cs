/*
 * Stores a DateTime or DateTime? as the long from DateTime.ToBinary, which also encodes the Kind.
 * Reading turns that number back with DateTime.FromBinary. JSON null maps to null in both
 * directions.
 */
using System;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    [ContractIgnore]
    internal sealed class JSONDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            bool rtn = ((objectType == typeof(DateTime)) || (objectType == typeof(DateTime?)));
            return rtn;
        }

        public override bool CanRead
        {
            get { return true; }
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var rtn = (long?)serializer.Deserialize(reader, typeof(long?));

            if (rtn.HasValue)
            {
                // FromBinary reverses ToBinary and restores the Kind that was encoded with the
                // value.
                return DateTime.FromBinary(rtn.Value);
            }

            // JSON null returns null even when the target is a non-nullable DateTime.
            return null;
        }

        public override bool CanWrite
        {
            get { return true; }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var date = (DateTime?)value;
            // A null value writes JSON null instead of a number.
            var ticks = (!date.HasValue ? (long?)null : date.Value.ToBinary());
            serializer.Serialize(writer, ticks);
        }
    }
}
