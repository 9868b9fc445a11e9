/*
 * Code-behind for the download-rule editor view; its constructor only builds the XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Interaction logic for DownloadRuleEditor.xaml
	/// </summary>
	public partial class DownloadRuleEditor : System.Windows.Controls.UserControl
	{
		public DownloadRuleEditor()
		{
			this.InitializeComponent();
		}
	}
}
