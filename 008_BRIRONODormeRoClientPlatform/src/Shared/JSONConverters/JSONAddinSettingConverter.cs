/*
 * Converts a SettingValue to and from JSON. When writing, the value's non-null Value is wrapped in
 * a one-property object whose key is the short Name of the value's runtime type. When reading, the
 * JSON is first loaded into an ExpandoObject, and ConvertObject then walks it recursively.
 * TryGetKeyAndType matches a property name against SettingValue.SupportedValueTypes to learn the
 * target type. ConvertObject also rebuilds nested SettingsCollection dictionaries, arrays and
 * Guids, and falls back to Convert.ChangeType. Any failure at any level yields null rather than an
 * exception.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    internal sealed class JSONAddinSettingConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            bool rtn = objectType == typeof(BRIRONO.DormeRo.Client.Platform.Addins.Configuration.SettingValue);
            return rtn;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Recursive worker that shapes a raw ExpandoObject tree into desiredType. It returns null
        /// on null input, a null type, an unexpected shape or any exception. Example: if Int32 is a
        /// supported type, {"Int32": 5} arrives as a dictionary holding a long 5, goes through the
        /// SettingValue branch and then the ChangeType fallback, and yields a SettingValue whose
        /// Value is int 5.
        /// </summary>
        private object ConvertObject(object obj, Type desiredType)
        {
            if (obj == null || desiredType == null)
                return null;

            // Values that already have the target type, such as plain strings, are returned as
            // they are.
            if (obj.GetType() == desiredType)
                return obj;

            try
            {
                // Allow writing dictionaries.
                if (desiredType == typeof(BRIRONO.DormeRo.Client.Platform.Addins.Configuration.SettingsCollection))
                {
                    // Nested JSON objects arrive as ExpandoObject, which implements
                    // IDictionary<string, object>. Any other shape makes the whole collection
                    // null.
                    var dic = obj as IDictionary<String, Object>;
                    if (dic == null)
                        return null;

                    var setCol = new Platform.Addins.Configuration.SettingsCollection();
                    Platform.Addins.Configuration.SettingValue setVal;
                    foreach (var k in dic.Keys)
                    {
                        // Always use setting value types.
                        setVal = ConvertObject(dic[k], typeof(BRIRONO.DormeRo.Client.Platform.Addins.Configuration.SettingValue))
                            as Platform.Addins.Configuration.SettingValue;

                        setCol.Add(k, setVal);
                    }

                    return setCol;
                }
                // Don't forget about Setting Values if may come from being deserialized.
                else if (desiredType == typeof(BRIRONO.DormeRo.Client.Platform.Addins.Configuration.SettingValue))
                {
                    var dic = obj as IDictionary<String, Object>;
                    if (dic == null)
                        return null;

                    // Each setting type would be present only once.
                    string valKey;
                    Type setValType;

                    // There is no usable key unless some property name equals the Name of a
                    // supported type. If none does, the result is null.
                    if (!TryGetKeyAndType(dic, out valKey, out setValType))
                        return null;

                    // A present key with a JSON null value gives a null SettingValue, not a
                    // SettingValue holding null.
                    if (dic[valKey] == null)
                        return null;

                    var gtgValue = new Platform.Addins.Configuration.SettingValue()
                    {
                        Value = ConvertObject(dic[valKey], setValType)
                    };

                    return gtgValue;
                }
                // Handle arrays.
                else if (desiredType.IsArray)
                {
                    var elemType = desiredType.GetElementType();
                    // Arrays deserialized into an ExpandoObject come back as lists of objects.
                    // Anything that is not an IList<object> gives null.
                    var lst = obj as IList<Object>;

                    if (lst == null)
                    {
                        return null;
                    }

                    var arry = Array.CreateInstance(elemType, lst.Count);

                    for (int i = 0; i < lst.Count; i++)
                    {
                        // Each element is converted recursively to the array's element type.
                        arry.SetValue(ConvertObject(lst[i], elemType), i);
                    }

                    return arry;
                }
                // Check any custom requirements.
                else if (desiredType == typeof(Guid))
                {
                    // Guid.Parse throws on malformed text, and the catch below turns that into
                    // null.
                    return Guid.Parse(obj.ToString());
                }
                // Fall back to conversion.
                else
                {
                    // Example: a long 5 with desiredType Int32 becomes int 5. An out-of-range long
                    // throws OverflowException, which is caught and gives null.
                    return Convert.ChangeType(obj, desiredType);
                }
            }
            catch (Exception)
            {
                // Every conversion error is swallowed here, so malformed input produces null
                // instead of failing the whole deserialization.
                return null;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reading into an ExpandoObject turns nested objects into dictionaries and arrays into
            // lists, which are the shapes ConvertObject expects.
            var pre = serializer.Deserialize<ExpandoObject>(reader);
            // The result may be null when the JSON does not match, and null is what the serializer
            // receives.
            var gtgObj = ConvertObject(pre, typeof(BRIRONO.DormeRo.Client.Platform.Addins.Configuration.SettingValue));

            return gtgObj;
        }

        public override bool CanWrite
        {
            get { return true; }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Create a json-friendly object.
            ExpandoObject exObj = null;
            var setVal = value as BRIRONO.DormeRo.Client.Platform.Addins.Configuration.SettingValue;

            // A null SettingValue, or one whose Value is null, leaves exObj null, so JSON null is
            // written.
            if ((setVal != null) && (setVal.Value != null))
            {
                object val = setVal.Value;
                exObj = new ExpandoObject();
                ((IDictionary<string, object>)exObj).Add(setVal.Value.GetType().Name, val);
            }

            serializer.Serialize(writer, exObj);
        }

        /// <summary>
        /// Returns the first key, in the dictionary's enumeration order, whose name equals the Name
        /// of a supported value type. Null and empty keys are skipped, and an exception or a null
        /// dictionary gives false with both outputs left null.
        /// </summary>
        private bool TryGetKeyAndType(IDictionary<String, Object> dic, out String valKey, out Type valType)
        {
            valKey = null;
            valType = null;

            try
            {
                // Each setting type would be present only once.
                if (dic == null)
                    return false;

                Type t;

                foreach (var key in dic.Keys)
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        t = BRIRONO.DormeRo.Client.Platform.Addins.Configuration.SettingValue.SupportedValueTypes.FirstOrDefault(
                            t2 => t2.Name == key);
                        if (t != null)
                        {
                            valKey = key;
                            valType = t;

                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
