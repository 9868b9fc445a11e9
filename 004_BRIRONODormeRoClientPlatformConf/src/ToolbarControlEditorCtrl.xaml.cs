/*
 * Code-behind that only loads its XAML layout in the constructor; all content lives in markup.
 */
using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Interaction logic for ToolbarControlEditorCtrl.xaml
    /// </summary>
    public partial class ToolbarControlEditorCtrl : UserControl
    {
        public ToolbarControlEditorCtrl()
        {
            InitializeComponent();
        }
    }
}
