/*
 * Code-behind for the drive browser root path editor; besides loading its XAML, it exposes a
 * bindable header text.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Interaction logic for DriveBrowserRootPathEditor.xaml
	/// </summary>
	public partial class DriveBrowserRootPathEditor : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Registered with no metadata, so HeaderText starts as null and can be bound or styled
		/// from XAML.
		/// </summary>
		public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText", typeof(string), typeof(DriveBrowserRootPathEditor));
		public string HeaderText
		{
			get { return (string)GetValue(HeaderTextProperty); }
			set { SetValue(HeaderTextProperty, value); }
		}

		public DriveBrowserRootPathEditor()
		{
			this.InitializeComponent();
		}
	}
}
