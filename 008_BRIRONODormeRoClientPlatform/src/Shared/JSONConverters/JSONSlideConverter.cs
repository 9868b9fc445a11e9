using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    /// <summary>
    /// Chooses the simple looper's slide subclass from the "type" property that each subclass's
    /// constructor sets.
    /// </summary>
    internal sealed class JSONSlideConverter : JSONGenericConverterBase<KioSettings.UserSession.AttractDisplay.SimpleLooper.Slide>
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

            switch (typeVal.ToString())
            {
                case "image":
                    return typeof(KioSettings.UserSession.AttractDisplay.SimpleLooper.Slide.Image);

                case "video":
                    return typeof(KioSettings.UserSession.AttractDisplay.SimpleLooper.Slide.Video);

                case "url":
                    return typeof(KioSettings.UserSession.AttractDisplay.SimpleLooper.Slide.URL);

                default:
                    string errMsg = "Unrecognized slide type during deserializing.";
                    BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.Err(errMsg, tl: null);

                    return null;
            }
        }
    }
}
