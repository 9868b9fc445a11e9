/*
 * Toolbar control showing a single image: the constructor tags its type, DisplayName is the fixed
 * text "Picture", and image raises its own change notification.
 */
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class PictureToolbarControl : ToolbarControl
    {
        public PictureToolbarControl()
        {
            type = ToolbarControlTypes.Picture;
        }

        [JsonIgnore]
        public override string DisplayName
        {
            get { return "Picture"; }
        }

        private string _image;
        public string image
        {
            get { return _image; }
            set { _image = value; OnPropertyChanged("image"); }
        }
    }
}
