/*
 * Chooses the concrete Device subclass to deserialize into, working through
 * JSONGenericConverterBase. The base loads the JSON object, collects the "cat" and "type"
 * properties and calls GetTypeFromProperty. The "cat" value picks a device category, and only the
 * Monitored category also looks at "type". A null type makes the base return null for the whole
 * object. Writing is not supported.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    internal sealed class JSONDeviceConverter : JSONGenericConverterBase<KioSettings.Devices.Device>
    {
        private const string CategoryPropertyName = "cat";
        private const string MonitoredTypePropertyName = "type";

        /// <summary>
        /// Both names are listed so that the base collects "type" as well, which GetMonitoredType
        /// needs.
        /// </summary>
        private static readonly string[] _TypePropertyNames = new string[] { CategoryPropertyName, MonitoredTypePropertyName };


        protected override string[] TypePropertyNames
        {
            get { return _TypePropertyNames; }
        }

        protected override Type GetTypeFromProperty(Dictionary<string, JToken> propertyValues)
        {
            JToken typeVal;
            if (!propertyValues.TryGetValue(CategoryPropertyName, out typeVal))
            {
                return null;
            }

            KioSettings.Devices.DeviceCategories jsonType;
            // Enum.TryParse accepts the enum name or numeric text, case-sensitively. A number with
            // no defined member, such as "99", still parses and reaches the default case.
            if (!Enum.TryParse<KioSettings.Devices.DeviceCategories>(typeVal.ToString(), out jsonType))
            {
                return null;
            }

            switch (jsonType)
            {
                case KioSettings.Devices.DeviceCategories.Input:
                    return GetInputType(propertyValues);

                case KioSettings.Devices.DeviceCategories.Output:
                    return GetOutputType(propertyValues);

                case KioSettings.Devices.DeviceCategories.Security:
                    return GetSecurityType(propertyValues);

                case KioSettings.Devices.DeviceCategories.Monitored:
                    return GetMonitoredType(propertyValues);

                // Unknown categories are logged, and null is returned so that the object is
                // skipped.
                default:
                    string errMsg = "Unrecognized device category during deserializing.";
                    BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.Err(errMsg, tl: null);

                    return null;
            }
        }

        /// <summary>
        /// Input, Output and Security categories map to a single type each, whatever the other
        /// properties hold.
        /// </summary>
        private Type GetInputType(Dictionary<string, JToken> propertyValues)
        {
            // Everything else can be an input.
            return typeof(KioSettings.Devices.InputDevice);
        }
        private Type GetOutputType(Dictionary<string, JToken> propertyValues)
        {
            // Everything else can be an output.
            return typeof(KioSettings.Devices.OutputDevice);
        }
        private Type GetSecurityType(Dictionary<string, JToken> propertyValues)
        {
            // Everything else can be a security device.
            return typeof(KioSettings.Devices.SecurityDevice);
        }
        private Type GetMonitoredType(Dictionary<string, JToken> propertyValues)
        {
            JToken typeVal;
            // A missing "type" gives null for monitored devices, rather than the MonitoredDevice
            // fallback.
            if (!propertyValues.TryGetValue(MonitoredTypePropertyName, out typeVal))
            {
                return null;
            }

            KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes jsonType;
            if (!Enum.TryParse<KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes>(typeVal.ToString(), out jsonType))
            {
                return null;
            }

            switch (jsonType)
            {
                case KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes.SystemBattery:
                    return typeof(KioSettings.Devices.SystemBatteryMonitor);

                case KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes.WatchportTH:
                    return typeof(KioSettings.Devices.WatchportT_H);

                // None and any other parsed value fall back to the base MonitoredDevice type.
                case KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes.None:
                default:
                    return typeof(KioSettings.Devices.MonitoredDevice);
            }
        }
    }
}
