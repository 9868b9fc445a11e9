using System.Windows;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Interaction logic for KWStyles.xaml
    /// </summary>
    public partial class KWStyles : ResourceDictionary
    {
        /// <summary>
        /// Loads the markup-defined resources; without this call the dictionary stays empty.
        /// </summary>
        public KWStyles()
        {
            InitializeComponent();
        }
    }
}
