/*
 * Toolbar control holding an HTML string; DisplayName embeds that string, so setting htmlstring
 * also notifies DisplayName.
 */
using System;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class TextToolbarControl : ToolbarControl
    {
        public TextToolbarControl()
        {
            type = ToolbarControlTypes.Text;
        }

        [JsonIgnore]
        public override string DisplayName
        {
            // A null or empty string shows as "Text: None Set"; "<b>Hi</b>" shows as "Text:
            // <b>Hi</b>".
            get { return String.Format("Text: {0}", String.IsNullOrEmpty(htmlstring) ? "None Set" : htmlstring); }
        }

        private string _htmlstring;
        public string htmlstring
        {
            get { return _htmlstring; }
            set { _htmlstring = value; OnPropertyChanged("htmlstring"); OnPropertyChanged("DisplayName"); }
        }
    }
}
