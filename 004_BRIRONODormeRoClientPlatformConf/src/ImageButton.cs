using System.Windows;
using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// A left-menu button: PanelToActivate names the panel group it shows, Selected marks the
    /// button of the panel shown.
    /// </summary>
    public class ImageButton : Button
    {
        public static readonly DependencyProperty SelectedProperty =
            DependencyProperty.Register("Selected", typeof(bool), typeof(ImageButton), new PropertyMetadata(false));

        public bool Selected
        {
            get { return (bool)GetValue(SelectedProperty); }
            set { SetValue(SelectedProperty, value); }
        }

        public string PanelToActivate { get; set; }
    }
}
