/*
 * Hosts a Windows Forms WebBrowser inside a WPF window to show help pages, starting at
 * Globals.DefaultDocsPage. Home, back and forward buttons drive the browser, and the window title
 * follows the document title. Each handler fetches the browser from the wfBrowser host and
 * swallows any exception, so a failure leaves the window as it was.
 */
using System;
using System.Windows;

using BRIRONO.DormeRo.Client.Platform.Shared;

using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Interaction logic for HelpBrowserWindow.xaml
	/// </summary>
	public partial class HelpBrowserWindow : Window
	{
		public HelpBrowserWindow()
		{
			this.InitializeComponent();
			try
			{
				// If the host's child is not a WebBrowser, this is null and the next line throws
				// into the empty catch.
				WebBrowser wbWinForms = wfBrowser.Child as WebBrowser;
				// Drag-drop, the context menu and browser keyboard shortcuts are turned off, which
				// leaves the window's buttons as the navigation controls.
				wbWinForms.AllowWebBrowserDrop = false;
				wbWinForms.IsWebBrowserContextMenuEnabled = false;
				wbWinForms.WebBrowserShortcutsEnabled = false;
				wbWinForms.DocumentTitleChanged += new EventHandler(wbWinForms_DocumentTitleChanged);
				wbWinForms.Navigate(Globals.DefaultDocsPage);
			}
			catch (Exception)
			{
				
			}
		}

		void wbWinForms_DocumentTitleChanged(object sender, EventArgs e)
		{
			// Copies each new page title into the WPF window caption.
			this.Title = (sender as WebBrowser).DocumentTitle;
		}

		private void btnHome_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				WebBrowser wbWinForms = wfBrowser.Child as WebBrowser;
				wbWinForms.Navigate(Globals.DefaultDocsPage);
			}
			catch (Exception)
			{
				
			}
		}

		private void btnBack_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				WebBrowser wbWinForms = wfBrowser.Child as WebBrowser;
				// With no earlier page in the history, GoBack returns false and does not navigate.
				wbWinForms.GoBack();
			}
			catch (Exception)
			{
				
			}
		}

		private void btnForward_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				WebBrowser wbWinForms = wfBrowser.Child as WebBrowser;
				wbWinForms.GoForward();
			}
			catch (Exception)
			{
				
			}
		}
	}
}
