using System.Drawing;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// The client's own taskbar: a bar along the bottom of the main display, kept out of the
	/// work area of the browser windows.
	/// </summary>
	internal class KioTaskbar : KioGenericWindow
	{
		private const int BarHeight = 40;

		public KioTaskbar()
			: base(false, false, true)
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			BackColor = SystemColors.ControlDark;
			TopMost = true;
			DoLayout();
		}

		/// <summary>Fits the bar to the bottom of the main display.</summary>
		public void DoLayout()
		{
			Rectangle screen = Screen.PrimaryScreen.Bounds;
			Bounds = new Rectangle(screen.Left, screen.Bottom - BarHeight, screen.Width, BarHeight);
		}
	}
}
