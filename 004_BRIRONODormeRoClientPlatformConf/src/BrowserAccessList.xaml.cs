/*
 * Keeps the newest entry visible: when an item is added to the list, the list scrolls it into
 * view.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Interaction logic for BrowserAccessList.xaml
    /// </summary>
    public partial class BrowserAccessList : UserControl
    {
        public BrowserAccessList()
        {
            InitializeComponent();
            ((INotifyCollectionChanged)BAL_List.Items).CollectionChanged += BAL_List_CollectionChanged;
        }

        void BAL_List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Only the first added item is scrolled to; removals, moves and resets are
                // ignored.
                BAL_List.ScrollIntoView(e.NewItems[0]);
            }
        }
    }

}
