using System;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    /// <summary> JSON converter for ALL <see cref="FauxEnum{TUnderlying}"/> derived classes. </summary>
    /// <typeparam name="T"> The actual FauxEnum type. </typeparam>
    /// <typeparam name="U"> The underlying type of T. </typeparam>
    internal abstract class JSONFauxEnumConverter<T, U> : JsonConverter
        where T : FauxEnum<U>, new()
        where U : struct, IComparable, IComparable<U>, IConvertible, IEquatable<U>, IFormattable
    {
        public override bool CanConvert(Type objectType)
        {
            bool rtn = (objectType == typeof(T));
            return rtn;
        }

        public override bool CanRead
        {
            get { return true; }
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reads the underlying numeric value; a JSON null gives a null result rather than the
            // default FauxEnum value.
            var rtn = serializer.Deserialize(reader, typeof(U?)) as U?;

            if (!rtn.HasValue)
            {
                return null;
            }

            // FromBase maps the number back to a T instance; what it does with a number that
            // matches no defined member depends on FauxEnum.
            return FauxEnum<U>.FromBase<T>(rtn.Value);
        }

        public override bool CanWrite
        {
            get { return true; }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes only the underlying number, so T's other state is not kept in the JSON.
            var uVal = (value == null ? (U?)null : ((T)value).ToBase());
            serializer.Serialize(writer, uVal);
        }
    }

    /// <summary>
    /// JSON converter for the <see cref="BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard.KeyBlock"/> FauxEnum class.
    /// </summary>
    internal sealed class JSONKeyBlockConverter
        : JSONFauxEnumConverter<BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard.KeyBlock, ulong>
    {
    }

    /// <summary>
    /// JSON converter for the <see cref="KioSettings.UserSession.KioSessionDataType"/> FauxEnum class.
    /// </summary>
    internal sealed class JSONKioSessionDataTypeConverter
        : JSONFauxEnumConverter<KioSettings.UserSession.KioSessionDataType, uint>
    {
    }
}
