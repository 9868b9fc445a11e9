using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Interaction logic for TabStyleEditor.xaml
    /// </summary>
    public partial class TabStyleEditor : UserControl
    {
        public TabStyleEditor()
        {
            // Loads the XAML layout; named elements exist only after this.
            InitializeComponent();
        }
    }
}
