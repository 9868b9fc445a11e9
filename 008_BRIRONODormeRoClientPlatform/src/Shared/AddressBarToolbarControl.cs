/*
 * Describes an address-bar toolbar entry: the constructor tags its type and sets a default width,
 * and each setter raises notification under its own property name.
 */
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class AddressBarToolbarControl : ToolbarControl
    {
        public AddressBarToolbarControl()
        {
            type = ToolbarControlTypes.AddressBar;

            // Writing into w works because _w's field initializer runs before this body; the
            // default is 400 with the Bool flag cleared, measured in pixels.
            w.Bool = false;
            w.Value = 400;
            wUnitMeasureType = Utils.SizeUnit.UnitType.Pixels;
        }

        [JsonIgnore]
        public override string DisplayName
        {
            get { return "Address Bar"; }
        }

        private string _hint;
        public string hint
        {
            get { return _hint; }
            set { _hint = value; OnPropertyChanged("hint"); }
        }

        private Boolable<double> _w = new Boolable<double>();
        public Boolable<double> w
        {
            get { return _w; }
            set { _w = value; OnPropertyChanged("w"); }
        }

        private Utils.SizeUnit.UnitType _wUnitMeasureType;
        public Utils.SizeUnit.UnitType wUnitMeasureType
        {
            get { return _wUnitMeasureType; }
            set { _wUnitMeasureType = value; OnPropertyChanged("wUnitMeasureType"); }
        }
    }
}
