using System;
using System.Reflection;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// A class that behaves as a flags enum over an integer type T: derived classes declare their
    /// members as static instances, and values convert to and from T.
    /// </summary>
    public class FauxEnum<T> where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
    {
        private T _value;

        public FauxEnum() { }

        public FauxEnum(T value)
        {
            _value = value;
        }

        public T ToBase()
        {
            return _value;
        }

        public static TD FromBase<TD>(T value) where TD : FauxEnum<T>, new()
        {
            return new TD { _value = value };
        }

        /// <summary>All the static instances of TD ORed together.</summary>
        public static T OrStaticInstances<TD>() where TD : FauxEnum<T>
        {
            ulong bits = 0;
            foreach (FieldInfo field in typeof(TD).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.FieldType == typeof(TD) && field.GetValue(null) is TD member)
                    bits |= member._value.ToUInt64(null);
            }
            return (T)Convert.ChangeType(bits, typeof(T));
        }

        public static implicit operator T(FauxEnum<T> value)
        {
            return value == null ? default(T) : value._value;
        }

        public static explicit operator FauxEnum<T>(T value)
        {
            return new FauxEnum<T>(value);
        }

        public static bool operator ==(FauxEnum<T> a, FauxEnum<T> b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return ReferenceEquals(a, b);
            return a._value.Equals(b._value);
        }

        public static bool operator !=(FauxEnum<T> a, FauxEnum<T> b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is FauxEnum<T> other && this == other;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }
}
