/*
 * Adds an attribute for marking StatusFlags members as "ok" and a cloneable device status holder.
 * The attribute's static constructor runs once and builds OkFlags from StatusFlags.Ok plus every
 * enum member that carries the attribute. ClearOkFlags then masks those bits out of a status, so
 * only the remaining (non-ok) bits stay set. KioDeviceStatus pairs one StatusFlags value with a
 * NameValueCollection of details.
 */
namespace BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Reflection;

    [System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false)]
    internal class StatusIsOkAttribute: Attribute
    {
        private static readonly StatusFlags OkFlags;
        static StatusIsOkAttribute()
        {
            OkFlags = StatusFlags.Ok;
            Type tStatusFlags = typeof(global::BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.StatusFlags);
            // Each enum value is looked up by its name, and its field is checked for the
            // attribute; matching values are ORed into OkFlags.
            var statusFlags = Enum.GetValues(tStatusFlags).Cast<StatusFlags>();
            foreach (var status in statusFlags)
            {
                FieldInfo field = tStatusFlags.GetField(status.ToString());
                StatusIsOkAttribute attr = Attribute.GetCustomAttribute(field, typeof(global::BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.StatusIsOkAttribute)) as StatusIsOkAttribute;
                if (attr != null)
                {
                    OkFlags |= status;
                }
            }
        }
        /// <summary>
        /// Returns the passed status with any okFlag values cleared
        /// </summary>
        /// <param name="status">Status to examine</param>
        /// <param name="okFlags">Optional OkFlags override</param>
        /// <returns>The upated status</returns>
        public static StatusFlags ClearOkFlags(StatusFlags status, StatusFlags? okFlags = null)
        {
            // A passed okFlags replaces OkFlags entirely rather than adding to it, so the built-in
            // ok bits stay set unless the override includes them.
            return status & ~(okFlags??OkFlags);
        }
    }

    internal class KioDeviceStatus: ICloneable
    {
        public StatusFlags Status { get; set; }
        public NameValueCollection Details {get; private set;}
        public KioDeviceStatus() : this(StatusFlags.Ok) { }
        public KioDeviceStatus(StatusFlags st)
        {
            Status = st;
            Details = new NameValueCollection();
        }

        public object Clone()
        {
            // The clone gets a new collection, so editing its Details leaves the source untouched.
            KioDeviceStatus ret = new KioDeviceStatus(this.Status);
            if (this.Details != null)
            {
                ret.Details = new NameValueCollection(this.Details.Count);
                foreach (string key in this.Details.Keys)
                {
                    // The NameValueCollection indexer returns all values of a key joined by
                    // commas, so a key with several values becomes one combined value in the copy.
                    ret.Details.Add(key, this.Details[key]);
                }
            }
            return ret;
        }
    }
}
