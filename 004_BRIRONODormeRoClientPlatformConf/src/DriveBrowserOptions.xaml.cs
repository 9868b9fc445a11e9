/*
 * Code-behind for the drive browser options view; its constructor only builds the XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Interaction logic for DriveBrowserOptions.xaml
	/// </summary>
	public partial class DriveBrowserOptions : System.Windows.Controls.UserControl
	{
		public DriveBrowserOptions()
		{
			this.InitializeComponent();
		}
	}
}
