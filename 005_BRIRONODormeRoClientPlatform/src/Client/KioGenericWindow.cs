using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// Base of the client's own tool windows: whether the window is listed in Alt+Tab, whether
	/// the user may close it, and whether showing it takes the focus.
	/// </summary>
	internal class KioGenericWindow : Form
	{
		private const int WS_EX_TOOLWINDOW = 0x00000080;
		private const int WS_EX_NOACTIVATE = 0x08000000;

		private readonly bool _showInAltTab;
		private readonly bool _noActivate;

		public bool AllowClose { get; set; }

		public KioGenericWindow(bool showInAltTab, bool allowClose, bool noActivate)
		{
			_showInAltTab = showInAltTab;
			_noActivate = noActivate;
			AllowClose = allowClose;
			ShowInTaskbar = false;
		}

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				if (!_showInAltTab) cp.ExStyle |= WS_EX_TOOLWINDOW;
				if (_noActivate) cp.ExStyle |= WS_EX_NOACTIVATE;
				return cp;
			}
		}

		protected override bool ShowWithoutActivation
		{
			get { return _noActivate; }
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
				e.Cancel = true;
			base.OnFormClosing(e);
		}
	}
}
