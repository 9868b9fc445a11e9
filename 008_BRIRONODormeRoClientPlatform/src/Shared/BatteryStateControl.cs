using Newtonsoft.Json;
using System.Drawing;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Battery gauge control with colors for each charge level and for charging.
    /// </summary>
    internal class BatteryStateControl : ToolbarControl
    {
        public BatteryStateControl()
        {
            type = ToolbarControlTypes.BatteryState;
        }

        [JsonIgnore]
        public override string DisplayName
        {
            get { return "Battery State"; }
        }

        #region Properties

        private bool _showLabel;
        /// <summary>
        /// Whether or not the label should be shown next to the image
        /// </summary>
        public bool showLabel
        {
            get { return _showLabel; }
            set { _showLabel = value; OnPropertyChanged("showLabel"); }
        }

        private bool _isVertical;
        /// <summary>
        /// Whether or not we should render the battery icon vertically.
        /// If not specified, horizontally will be used.
        /// </summary>
        public bool isVertical
        {
            get { return _isVertical; }
            set { _isVertical = value; OnPropertyChanged("isVertical"); }
        }

        /// <summary>
        /// Colors are parsed from HTML notation; "#FFF" is the short form of white.
        /// </summary>
        private Color _borderColor = ColorTranslator.FromHtml("#FFF");
        /// <summary>
        /// The color for the outline/border of the icon
        /// </summary>
        public Color borderColor
        {
            get { return _borderColor; }
            set { _borderColor = value; OnPropertyChanged("borderColor"); }
        }

        private Color _levelHighColor = ColorTranslator.FromHtml("#77E400");
        /// <summary>
        /// The color for the high battery state
        /// </summary>
        public Color levelHighColor
        {
            get { return _levelHighColor; }
            set { _levelHighColor = value; OnPropertyChanged("levelHighColor"); }
        }

        private Color _levelMediumColor = ColorTranslator.FromHtml("#FDCE2A");
        /// <summary>
        /// The color for the medium battery state
        /// </summary>
        public Color levelMediumColor
        {
            get { return _levelMediumColor; }
            set { _levelMediumColor = value; OnPropertyChanged("levelMediumColor"); }
        }

        private Color _levelLowColor = ColorTranslator.FromHtml("#E61616");
        /// <summary>
        /// The color for the low battery state
        /// </summary>
        public Color levelLowColor
        {
            get { return _levelLowColor; }
            set { _levelLowColor = value; OnPropertyChanged("levelLowColor"); }
        }

        private Color _chargingFillColor = ColorTranslator.FromHtml("#222");
        /// <summary>
        /// The fill color for the icon when charging
        /// </summary>
        public Color chargingFillColor
        {
            get { return _chargingFillColor; }
            set { _chargingFillColor = value; OnPropertyChanged("chargingFillColor"); }
        }

        /// <summary>
        /// This default value has no unit given here.
        /// </summary>
        private int _chargingBorderSize = 8;
        /// <summary>
        /// The border size for the charging state
        /// </summary>
        public int chargingBorderSize
        {
            get { return _chargingBorderSize; }
            set { _chargingBorderSize = value; OnPropertyChanged("chargingBorderSize"); }
        }

        #endregion
    }
}
