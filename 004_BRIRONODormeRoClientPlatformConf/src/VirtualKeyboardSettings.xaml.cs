/*
 * Code-behind that only loads its XAML layout in the constructor; all content lives in markup.
 */
using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Interaction logic for VirtualKeyboardSettings.xaml
    /// </summary>
    public partial class VirtualKeyboardSettings : UserControl
    {
        public VirtualKeyboardSettings()
        {
            InitializeComponent();
        }
    }
}
