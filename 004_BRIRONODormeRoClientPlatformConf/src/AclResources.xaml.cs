/*
 * Code-behind for a resource dictionary whose two focus handlers select the list box item that
 * received focus, so tabbing or clicking into an ACL entry or page container also selects it.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Interaction logic for AclResources.xaml
    /// </summary>
    public partial class AclResources : ResourceDictionary
    {
        public AclResources()
        {
            InitializeComponent();
        }

        private void OnACLEntryContainerFocused(object sender, RoutedEventArgs e)
        {
            ListBoxItem lbi = sender as ListBoxItem;

            lbi.IsSelected = true;
        }

        private void OnACLPageContainerFocused(object sender, RoutedEventArgs e)
        {
            ListBoxItem lbi = sender as ListBoxItem;

            lbi.IsSelected = true;
        }

    }
}
