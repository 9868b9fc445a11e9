/*
 * Holds one button's settings with change notification; the JSON-ignored DisplayName, IsCustomLink
 * and IsToolbarJS are recomputed on each read, so the setters they depend on raise notifications
 * for them as well.
 */
using BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard;
using System;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class ButtonControlState : PropertyNotifyBase
    {
        private ToolbarAction _clickAction;
        public ToolbarAction clickAction
        {
            get { return _clickAction; }
            // clickAction feeds all three derived properties, so each gets its own notification
            // here.
            set { _clickAction = value; OnPropertyChanged("clickAction"); OnPropertyChanged("IsCustomLink"); OnPropertyChanged("IsToolbarJS"); OnPropertyChanged("DisplayName"); }
        }

        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // Examples: CustomLink with label "Docs" gives "Custom Link: Docs"; with no label
                // and no href, "Custom Link: No URL Set"; any other action with an empty label
                // falls back to the action's description text from Utils.GetDescriptionAttribute.
                if (IsCustomLink)
                {
                    if (!String.IsNullOrEmpty(label))
                        return String.Format("Custom Link: {0}", label);
                    return String.Format("Custom Link: {0}", String.IsNullOrEmpty(href) ? "No URL Set" : href);
                }
                if (String.IsNullOrEmpty(label))
                    return Utils.GetDescriptionAttribute(clickAction);
                return label;
            }
        }

        [JsonIgnore]
        public bool IsCustomLink
        {
            get { return clickAction == ToolbarAction.CustomLink; }
        }

        [JsonIgnore]
        public bool IsToolbarJS
        {
            get { return clickAction == ToolbarAction.ToolbarJS; }
        }

        private string _image;
        public string image
        {
            get { return _image; }
            // image and showLabel do not enter DisplayName, so they notify only themselves.
            set { _image = value; OnPropertyChanged("image"); }
        }

        private bool _showLabel;
        public bool showLabel
        {
            get { return _showLabel; }
            set { _showLabel = value; OnPropertyChanged("showLabel"); }
        }

        private string _label;
        public string label
        {
            get { return _label; }
            set { _label = value; OnPropertyChanged("label"); OnPropertyChanged("DisplayName"); }
        }

        private string _href;
        public string href
        {
            get { return _href; }
            set { _href = value; OnPropertyChanged("href"); OnPropertyChanged("DisplayName"); }
        }
    }
}
