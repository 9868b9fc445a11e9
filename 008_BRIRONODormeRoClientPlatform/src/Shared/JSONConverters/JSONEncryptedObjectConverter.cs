/*
 * Stores any object as one JSON string. When writing, its compact JSON text is passed through
 * LicenseServerLib.E2sPdMd5B64 with arguments 10 and 20. When reading, the stored string is passed
 * through LicenseServerLib.D2sPdMd5B64, and the resulting text is deserialized with
 * Utils.GetJSONSerializerSettings. CanConvert accepts every type.
 */
using System;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    [ContractIgnore]
    internal sealed class JSONEncryptedObjectConverter : JsonConverter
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

            tmpVal = BRIRONO.DormeRo.Licensing.LicenseServerLib.D2sPdMd5B64(tmpVal);
            // An empty or whitespace result from D2sPdMd5B64 is treated the same as empty input.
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
            // Formatting None keeps the inner JSON compact before it is transformed.
            set.Formatting = Newtonsoft.Json.Formatting.None;

            var jsonVal = JsonConvert.SerializeObject(value, set);

            jsonVal = BRIRONO.DormeRo.Licensing.LicenseServerLib.E2sPdMd5B64(jsonVal, 10, 20);

            serializer.Serialize(writer, jsonVal);
        }
    }
}
