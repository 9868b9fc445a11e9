/*
 * Pairs a boolean flag with a value of any type and raises a property-change notification through
 * the inherited base whenever either one is set. Implicit conversion lets a Boolable be used
 * wherever its value type is expected, and explicit conversion wraps a bare value.
 */
using System.Security;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Management;
using System.Management.Instrumentation;
using Htstat = System.Net.HttpStatusCode;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Net.NetworkInformation;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Boolable object. Pairs a boolean flag with a value.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class Boolable<T> : PropertyNotifyBase
    {
        private bool _bool;
        private T _value;

        public Boolable() : this(false, default(T)) { }
        public Boolable(bool defaultBool, T defaultVal)
        {
            this._bool = defaultBool;
            this._value = defaultVal;
        }

        public bool Bool
        {
            get { return _bool; }
            set
            {
                // Notifies on every assignment, even when the new flag equals the old one.
                _bool = value;
                this.OnPropertyChanged("Bool");
            }
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                this.OnPropertyChanged("Value");
            }
        }

        public static implicit operator T(Boolable<T> value)
        {
            // A null Boolable converts to default(T), so reading an int from null gives 0 instead
            // of throwing.
            if (value != null)
            {
                return value.Value;
            }
            else
            {
                return default(T);
            }
        }

        public static explicit operator Boolable<T>(T value)
        {
            // Wrapping a value always starts with the flag cleared.
            return new Boolable<T>(false, value);
        }
    }
}
