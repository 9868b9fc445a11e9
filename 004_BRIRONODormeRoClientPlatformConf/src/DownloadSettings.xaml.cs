/*
 * Code-behind for the download settings view; its constructor only builds the XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Interaction logic for DownloadSettings.xaml
	/// </summary>
	public partial class DownloadSettings : System.Windows.Controls.UserControl
	{
		public DownloadSettings()
		{
			this.InitializeComponent();
		}
	}
}
