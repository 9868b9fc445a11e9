using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Interaction logic for MessageDialogStyleEditor.xaml
	/// </summary>
	public partial class MessageDialogStyleEditor : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// This code-behind only loads the layout defined in its XAML.
		/// </summary>
		public MessageDialogStyleEditor()
		{
			this.InitializeComponent();
		}
	}
}
