/*
 * Picks the ToolbarControl subclass from the "type" property, working through
 * JSONGenericConverterBase. AddressBar, Button, Indicator, Text, Picture and BatteryState each map
 * to their own class. A missing, unparsable or unlisted value returns null, so that control
 * deserializes as null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    internal sealed class JSONToolbarControlConverter : JSONGenericConverterBase<ToolbarControl>
    {
        private const string TypePropertyName = "type";
        private static readonly string[] _TypePropertyNames = new string[] { TypePropertyName };


        protected override string[] TypePropertyNames
        {
            get { return _TypePropertyNames; }
        }
        
        protected override Type GetTypeFromProperty(Dictionary<string, JToken> propertyValues)
        {
            JToken typeVal;
            if (!propertyValues.TryGetValue(TypePropertyName, out typeVal))
            {
                return null;
            }
            ToolbarControlTypes jsonType;
            // Accepts the enum name or numeric text. An undefined number still parses and then
            // reaches the default case.
            if (!Enum.TryParse<ToolbarControlTypes>(typeVal.ToString(), out jsonType))
            {
                return null;
            }

            switch (jsonType)
            {
                case ToolbarControlTypes.AddressBar:
                    return typeof(AddressBarToolbarControl);

                case ToolbarControlTypes.Button:
                    return typeof(ButtonToolbarControl);

                case ToolbarControlTypes.Indicator:
                    return typeof(IndicatorToolbarControl);

                case ToolbarControlTypes.Text:
                    return typeof(TextToolbarControl);

                case ToolbarControlTypes.Picture:
                    return typeof(PictureToolbarControl);

                case ToolbarControlTypes.BatteryState:
                    return typeof(BatteryStateControl);

                // Unknown control types are logged and yield null, so that control is dropped as
                // null.
                default:
                    string errMsg = "Unrecognized toolbar control type during deserializing.";
                    BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.Err(errMsg, tl: null);

                    return null;
            }
        }
    }
}
