using System.Drawing;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// Desktop lockdown: a plain window over all displays, kept beneath the kiosk's windows, so
	/// that nothing of the desktop can be seen or clicked.
	/// </summary>
	internal class KioDesktopCover : KioGenericWindow
	{
		public KioDesktopCover()
			: base(false, false, true)
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			BackColor = Color.Black;
			DoLayout();
			Show();
			SendToBack();
		}

		/// <summary>Covers the whole virtual screen, whatever displays there are now.</summary>
		public void DoLayout()
		{
			Bounds = SystemInformation.VirtualScreen;
		}

		/// <summary>Keeps the cover shown and beneath the other windows.</summary>
		public void Poll()
		{
			if (!Visible)
				Show();
			SendToBack();
		}
	}
}
