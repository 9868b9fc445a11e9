/*
 * Wraps one configuration value, limited to a fixed set of scalar, array and nested-collection
 * types, and notifies listeners whenever it is replaced. Every write goes through the Value
 * setter, which checks the runtime type against SupportedValueTypes and stores null for anything
 * else. The typed Get methods and explicit cast operators read the value back without conversion,
 * falling back to a default or null on a type mismatch. The typed Set overloads and casts into
 * SettingValue are the matching write path. ISerializable stores the single field under the key
 * "Value".
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BRIRONO.DormeRo.Client.Platform.Addins.Configuration
{
    /// <summary>
    /// Sealed holder implementing both INotifyPropertyChanged and ISerializable; the private
    /// serialization constructor further down is required for ISerializable round-tripping.
    /// </summary>
    [Serializable]
    public sealed class SettingValue : INotifyPropertyChanged, ISerializable
    {
        // PROPERTIES

        private object _value;
        
        /// <summary>
        /// Setter is internal, so outside the assembly values can only be written through the typed
        /// Set overloads or Clear.
        /// </summary>
        public object Value
        {
            get
            {
                return _value;
            }
            internal set
            {
                // Contains compares exact runtime types, so a subclass of SettingsCollection, a
                // short, a float or a decimal is not stored; null is stored instead.
                if (value != null && SupportedValueTypes.Contains(value.GetType()))
                {
                    _value = value;
                }
                else
                {
                    _value = null;
                }

                // Raised on every assignment, even when the new value equals the old one or the
                // input was rejected and null replaced null.
                OnValueChanged();
            }
        }

        /// <summary>
        /// Derived from Value on each read, so it is not written separately to JSON; it is null
        /// whenever Value is null.
        /// </summary>
        [JsonIgnore]
        public Type ValueType
        {
            get { return (Value?.GetType()); }
        }

        // METHODS
        
        #region "Get"

        #region "Settings Collection"
        
        public SettingsCollection GetCollection(SettingsCollection defaultValue = null)
        {
            // The pattern for every getter below: `as` gives null on a type mismatch and `??`
            // substitutes the caller's default. No numeric conversion happens, so with Value
            // holding Int32 5, GetInt64(7) returns 7 and GetDouble() returns null.
            return Value as SettingsCollection ?? defaultValue;
        }

        /// <summary>
        /// The explicit casts out of SettingValue pass no default, so a null SettingValue or a
        /// mismatched type both yield null.
        /// </summary>
        public static explicit operator SettingsCollection(SettingValue value)
        {
            return value?.GetCollection();
        }

        #endregion

        #region "String"

        public String GetString(String defaultValue = null)
        {
            return Value as String ?? defaultValue;
        }

        public static explicit operator String(SettingValue value)
        {
            return value?.GetString();
        }

        #endregion

        #region "Boolean"
        public Boolean? GetBool(Boolean? defaultValue = null)
        {
            // Unboxing via `as Boolean?` succeeds only for a boxed Boolean; a stored string "true"
            // gives the default.
            return Value as Boolean? ?? defaultValue;
        }

        public static explicit operator Boolean? (SettingValue value)
        {
            return value?.GetBool();
        }
        #endregion

        #region "Int32"

        public Int32? GetInt32(Int32? defaultValue = null)
        {
            return Value as Int32? ?? defaultValue;
        }

        public static explicit operator Int32? (SettingValue value)
        {
            return value?.GetInt32();
        }

        #endregion

        #region "Int64"

        public Int64? GetInt64(Int64? defaultValue = null)
        {
            return Value as Int64? ?? defaultValue;
        }

        public static explicit operator Int64? (SettingValue value)
        {
            return value?.GetInt64();
        }

        #endregion

        #region "GUID"

        public Guid? GetGuid(Guid? defaultValue = null)
        {
            return Value as Guid? ?? defaultValue;
        }

        public static explicit operator Guid? (SettingValue value)
        {
            return value?.GetGuid();
        }

        #endregion

        #region "Double (Decimal)"

        public Double? GetDouble(Double? defaultValue = null)
        {
            return Value as Double? ?? defaultValue;
        }

        public static explicit operator Double? (SettingValue value)
        {
            return value?.GetDouble();
        }

        #endregion

        #region "Byte"

        public Byte? GetByte(Byte? defaultValue = null)
        {
            return (Value as Byte?) ?? defaultValue;
        }

        public static explicit operator Byte? (SettingValue value)
        {
            return value?.GetByte();
        }
        #endregion

        #region "DateTime"

        public DateTime? GetDateTime(DateTime? defaultValue = null)
        {
            return Value as DateTime? ?? defaultValue;
        }

        public static explicit operator DateTime? (SettingValue value)
        {
            return value?.GetDateTime();
        }
        #endregion
        
        #region "Strings"

        /// <summary>
        /// Array getters return the stored array instance itself, so changes made to its elements
        /// are seen by every reader and raise no PropertyChanged.
        /// </summary>
        public String[] GetStringArray(String[] defaultValue = null)
        {
            return Value as String[] ?? defaultValue;
        }

        public static explicit operator String[] (SettingValue value)
        {
            return value?.GetStringArray();
        }

        #endregion

        #region "Booleans"

        public Boolean[] GetBoolArray(Boolean[] defaultValue = null)
        {
            return Value as Boolean[] ?? defaultValue;
        }

        public static explicit operator Boolean[] (SettingValue value)
        {
            return value?.GetBoolArray();
        }

        #endregion

        #region "Int32s"

        public Int32[] GetInt32Array(Int32[] defaultValue = null)
        {
            return Value as Int32[] ?? defaultValue;
        }

        public static explicit operator Int32[] (SettingValue value)
        {
            return value?.GetInt32Array();
        }

        #endregion

        #region "Int64s"

        public Int64[] GetInt64Array(Int64[] defaultValue = null)
        {
            return Value as Int64[] ?? defaultValue;
        }

        public static explicit operator Int64[] (SettingValue value)
        {
            return value?.GetInt64Array();
        }
        #endregion

        #region "GUIDs"

        public Guid[] GetGuidArray(Guid[] defaultValue = null)
        {
            return Value as Guid[] ?? defaultValue;
        }

        public static explicit operator Guid[] (SettingValue value)
        {
            return value?.GetGuidArray();
        }

        #endregion

        #region "Doubles (Decimals)"

        public Double[] GetDoubleArray(Double[] defaultValue = null)
        {
            return Value as Double[] ?? defaultValue;
        }

        public static explicit operator Double[] (SettingValue value)
        {
            return value?.GetDoubleArray();
        }

        #endregion

        #region "Bytes"

        public Byte[] GetByteArray(Byte[] defaultValue = null)
        {
            return Value as Byte[] ?? defaultValue;
        }

        public static explicit operator Byte[] (SettingValue value)
        {
            return value?.GetByteArray();
        }

        #endregion

        #region DateTime

        public DateTime[] GetDateTimeArray(DateTime[] defaultValue = null)
        {
            return Value as DateTime[] ?? defaultValue;
        }

        public static explicit operator DateTime[] (SettingValue value)
        {
            return value?.GetDateTimeArray();
        }

        #endregion

        #endregion

        #region "Set"

        /// <summary>
        /// Stores null and raises change notifications for Value and ValueType like any other
        /// assignment.
        /// </summary>
        public void Clear()
        {
            Value = null;
        }

        #region "Strings"

        public void Set(String value)
        {
            // A null string passes the setter's null check and ends up as a null Value, the same
            // as Clear.
            Value = value;
        }

        public static explicit operator SettingValue(String value)
        {
            // The new instance has no PropertyChanged subscribers, so the notification raised
            // inside Set reaches no one.
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Booleans"

        public void Set(Boolean value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Boolean value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Int32s"

        public void Set(Int32 value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Int32 value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "GUIDs"

        public void Set(Guid value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Guid value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Int64s"

        public void Set(Int64 value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Int64 value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Doubles (Decimals)"

        public void Set(Double value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Double value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Bytes"

        public void Set(Byte value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Byte value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "DateTimes"

        public void Set(DateTime value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(DateTime value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Strings"

        /// <summary>
        /// Array overloads keep the caller's array instance, so later edits to it by the caller
        /// change this setting's contents without notification.
        /// </summary>
        public void Set(String[] value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(String[] value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Booleans"

        public void Set(Boolean[] value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Boolean[] value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Int32s"

        public void Set(Int32[] value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Int32[] value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "GUIDs"

        public void Set(Guid[] value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Guid[] value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Int64s"

        public void Set(Int64[] value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Int64[] value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Doubles (Decimals)"

        public void Set(Double[] value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Double[] value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "Bytes"

        public void Set(Byte[] value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(Byte[] value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }
        #endregion

        #region "DateTimes"

        public void Set(DateTime[] value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(DateTime[] value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #region "SettingsCollection"

        /// <summary>
        /// A SettingsCollection nests further settings; passing null clears the value.
        /// </summary>
        public void Set(SettingsCollection value)
        {
            Value = value;
        }

        public static explicit operator SettingValue(SettingsCollection value)
        {
            var sv = new SettingValue();
            sv.Set(value);
            return sv;
        }

        #endregion

        #endregion

        /// <summary>
        /// Starts with Value null and ValueType null.
        /// </summary>
        public SettingValue()
        {
            
        }

        /// <summary>
        /// Returns "[NULL]" when empty; otherwise the type name and the value's own ToString, e.g.
        /// Int32 42 gives { "Int32": 42 }.
        /// </summary>
        public override string ToString()
        {
            // Reads Value once into a local so the null check and the formatted output use the
            // same value.
            object value = Value;
            if (value == null)
            {
                return "[NULL]";
            }

            Type valueType = ValueType;
            // For arrays the element contents are not listed: a Byte[] shows as { "Byte[]":
            // System.Byte[] }.
            return ("{ \"" + (valueType == null ? "" : valueType.Name) + "\": " + value.ToString() + " }");
        }

        /// <summary>
        /// The 17 exact runtime types the Value setter accepts: SettingsCollection, eight scalars
        /// and arrays of those eight scalars. Adding a type here without matching Get and Set
        /// members leaves it reachable only through the internal setter.
        /// </summary>
        internal static readonly IReadOnlyList<Type> SupportedValueTypes = new ReadOnlyCollection<Type>(new List<Type>()
        {
            typeof (SettingsCollection)
            , typeof (String)
            , typeof (Guid)
            , typeof (DateTime)
            , typeof (Boolean)
            , typeof (Byte)
            , typeof (Int32)
            , typeof (Int64)
            , typeof (Double)
            , typeof (String[])
            , typeof (Guid[])
            , typeof (DateTime[])
            , typeof (Boolean[])
            , typeof (Byte[])
            , typeof (Int32[])
            , typeof (Int64[])
            , typeof (Double[])
        });

        #region "INotifyPropertyChanged Implementation"

        /// <summary>
        /// Raised twice per assignment, first for "Value" then for "ValueType".
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // With no subscribers nothing is raised and no event args are allocated.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// ValueType is computed from Value, so both names are raised to let bound views refresh
        /// both.
        /// </summary>
        private void OnValueChanged()
        {
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("ValueType");
        }

        #endregion

        #region "ISerializable Implementation"

        /// <summary>
        /// Writes the field directly, so the SupportedValueTypes check in the Value setter is not
        /// applied and no PropertyChanged is raised while deserializing. The key "Value" must match
        /// the one used in GetObjectData.
        /// </summary>
        private SettingValue(SerializationInfo info, StreamingContext context)
        {
            _value = info.GetValue("Value", typeof (Object));
        }

        /// <summary>
        /// Explicit interface implementation, so it is called only through an ISerializable
        /// reference, as formatters do.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Serializes the raw field under "Value"; a nested SettingsCollection or array is
            // handed to the formatter as-is.
            info.AddValue("Value", _value);
        }

        #endregion
    }
}
