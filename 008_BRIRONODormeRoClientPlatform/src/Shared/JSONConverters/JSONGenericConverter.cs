/*
 * Base for polymorphic reading. ReadJson loads one JSON object, gathers the values of the
 * properties named by TypePropertyNames, and asks GetTypeFromProperty for a concrete type. It then
 * deserializes the same object into that type with the caller's serializer. Subclasses supply the
 * names and the mapping. JSONGenericConverter takes both through its constructor. WriteJson always
 * throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    internal abstract class JSONGenericConverterBase<TBase> : JsonConverter
    {
        protected abstract string[] TypePropertyNames { get; }

        protected abstract Type GetTypeFromProperty(Dictionary<string, JToken> propertyValues);


        public override bool CanConvert(Type objectType)
        {
            // Only the exact base type matches. The concrete subtype passed to ToObject is
            // therefore not handled by this converter again, which avoids endless recursion.
            bool rtn = (typeof(TBase) == objectType);
            return rtn;
        }

        public override bool CanRead
        {
            get { return true; }
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null returns null before JObject.Load, which needs an object token.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var jsonObj = JObject.Load(reader);
            // If TypePropertyNames is null, an empty array is used, so GetTypeFromProperty
            // receives an empty dictionary.
            var propNames = (TypePropertyNames ?? new string[0]);
            var propVals = new Dictionary<string, JToken>(propNames.Length);

            foreach (var pn in propNames)
            {
                // Get the property value.
                JToken val;
                // Property lookup uses exact names. Names that are absent are simply missing from
                // propVals.
                if (jsonObj.TryGetValue(pn, out val))
                {
                    propVals.Add(pn, val);
                }
            }

            var desType = GetTypeFromProperty(propVals);

            // A null type, meaning unknown or missing discriminators, makes the whole object
            // deserialize as null.
            if (desType == null)
            {
                return null;
            }

            // Passing the same serializer keeps its settings and converters for the object's
            // nested members.
            var rtn = jsonObj.ToObject(desType, serializer);

            return rtn;
        }

        public override bool CanWrite
        {
            get { return true; }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Don't support writing.
            throw new NotSupportedException();
        }
    }

    internal sealed class JSONGenericConverter<TBase> : JSONGenericConverterBase<TBase>
    {
        /// <summary>
        /// Names of the discriminator properties, fixed by the constructor. The constructor ensures
        /// the array is non-empty.
        /// </summary>
        private string[] typePropertyNames;
        /// <summary>
        /// Mapping from collected property values to a concrete type. It may return null to reject
        /// the object.
        /// </summary>
        private Func<Dictionary<string, JToken>, Type> getTypeFromProperty;


        protected override string[] TypePropertyNames
        {
            get { return typePropertyNames; }
        }

        protected override Type GetTypeFromProperty(Dictionary<string, JToken> propertyValues)
        {
            return getTypeFromProperty(propertyValues);
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="JSONGenericConverter{TBase}" /> class.
        /// </summary>
        /// <param name="typePropNames">The names of all properties used to keep track of the derived type.</param>
        /// <param name="getTypeDel">A delegate used to determinte the type from the named properties.</param>
        /// <exception cref="ArgumentNullException"><c>typePropNames</c>
        /// or <c>getTypeDel</c> is null.</exception>
        public JSONGenericConverter(string[] typePropNames, Func<Dictionary<string, JToken>, Type> getTypeDel)
        {
            // An empty array is rejected with ArgumentNullException, the same as a null one.
            if ((typePropNames == null) || (typePropNames.Length == 0))
            {
                throw new ArgumentNullException("typePropNames");
            }
            if (getTypeDel == null)
            {
                throw new ArgumentNullException("getTypeDel");
            }
            
            typePropertyNames = typePropNames;
            getTypeFromProperty = getTypeDel;
        }
    }
}
