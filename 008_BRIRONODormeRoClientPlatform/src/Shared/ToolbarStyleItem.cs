/*
 * A style name and value pair; each setter raises notification under its own name, and
 * ToolbarSettings keeps lists of these for body and anchor styles.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class ToolbarStyleItem : PropertyNotifyBase
    {
        private String _styleName;
        public String styleName
        {
            get { return _styleName; }
            set { _styleName = value; OnPropertyChanged("styleName"); }
        }

        private String _styleValue;
        public String styleValue
        {
            get { return _styleValue; }
            set { _styleValue = value; OnPropertyChanged("styleValue"); }
        }
    }
}
