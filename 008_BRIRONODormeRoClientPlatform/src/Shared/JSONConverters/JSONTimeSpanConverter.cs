/*
 * Stores a TimeSpan or TimeSpan? as its tick count, a long, and reads the same number back with
 * TimeSpan.FromTicks. JSON null maps to null in both directions.
 */
using System;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    internal sealed class JSONTimeSpanConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            bool rtn = ((objectType == typeof(TimeSpan)) || (objectType == typeof(TimeSpan?)));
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
                // One tick is 100 ns. For example, 600000000 ticks read back as one minute.
                return TimeSpan.FromTicks(rtn.Value);
            }

            // JSON null returns null even for a non-nullable TimeSpan target.
            return null;
        }

        public override bool CanWrite
        {
            get { return true; }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var ts = (TimeSpan?)value;
            // A null value writes JSON null instead of a number.
            var ticks = !ts.HasValue ? (long?)null : ts.Value.Ticks;
            serializer.Serialize(writer, ticks);
        }
    }
}
