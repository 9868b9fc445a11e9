/*
 * Picks the DockedUIElement subclass from the "elementType" property, on top of
 * JSONGenericConverterBase, which does the loading and the final ToObject call. Spacer, Browser
 * and Toolbar map to their own classes. A missing, unparsable or unlisted value returns null, so
 * the element deserializes as null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    internal sealed class JSONDockedUIElementConverter : JSONGenericConverterBase<DockedUIElement>
    {
        private const string TypePropertyName = "elementType";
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
            DockedUIElement.ElementTypes jsonType;
            // Accepts the enum name or numeric text. An undefined number parses successfully but
            // then falls to the default case.
            if (!Enum.TryParse<DockedUIElement.ElementTypes>(typeVal.ToString(), out jsonType))
            {
                return null;
            }

            switch (jsonType)
            {
                case DockedUIElement.ElementTypes.Spacer:
                    return typeof(DockedUISpacer);

                case DockedUIElement.ElementTypes.Browser:
                    return typeof(DockedUIBrowser);

                case DockedUIElement.ElementTypes.Toolbar:
                    return typeof(DockedUIToolbar);

                // Logs the unknown value, and the null return makes the base converter yield null
                // for the whole element.
                default:
                    string errMsg = "Unrecognized docked UI element type during deserializing.";
                    BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.Err(errMsg, tl: null);

                    return null;
            }
        }
    }
}
