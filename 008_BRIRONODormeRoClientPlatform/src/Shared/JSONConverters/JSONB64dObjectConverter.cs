/*
 * Stores any object as one JSON string holding the Base64 of its compact JSON text in UTF-8.
 * Reading reverses the steps: read a string, decode Base64, decode UTF-8, then deserialize with
 * the settings from Utils.GetJSONSerializerSettings. CanConvert accepts every type, so the
 * converter applies only where it is attached.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    [ContractIgnore]
    internal sealed class JSONB64dObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override bool CanRead
        {
            get { return true; }
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // An empty input yields a zeroed instance for value types and null for reference
            // types.
            object defVal = (objectType.IsValueType ? Activator.CreateInstance(objectType) : null);

            var tmpVal = serializer.Deserialize(reader, typeof(string)) as string;
            if (string.IsNullOrWhiteSpace(tmpVal))
            {
                return defVal;
            }

            // Convert.FromBase64String throws FormatException on text that is not valid Base64.
            // This method does not catch it.
            tmpVal = Encoding.UTF8.GetString(Convert.FromBase64String(tmpVal));
            if (string.IsNullOrWhiteSpace(tmpVal))
            {
                return defVal;
            }

            var rtn = JsonConvert.DeserializeObject(tmpVal, objectType, Utils.GetJSONSerializerSettings());

            return rtn;
        }

        public override bool CanWrite
        {
            get { return true; }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var set = Utils.GetJSONSerializerSettings();
            // Formatting None keeps the inner JSON free of whitespace before it is encoded.
            set.Formatting = Newtonsoft.Json.Formatting.None;

            var jsonVal = JsonConvert.SerializeObject(value, set);

            jsonVal = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonVal));

            serializer.Serialize(writer, jsonVal);
        }
    }
}
