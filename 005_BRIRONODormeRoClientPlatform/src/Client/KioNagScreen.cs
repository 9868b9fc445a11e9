using System.Drawing;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// Shown over the kiosk while it runs without a valid licence or lease; the user cannot
	/// close it, only the client does (allowClose) once a licence is valid.
	/// </summary>
	internal class KioNagScreen : Form
	{
		public bool allowClose;

		public KioNagScreen()
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.Manual;
			ControlBox = false;
			ShowInTaskbar = false;
			TopMost = true;
			Text = "Unlicensed";
			ClientSize = new Size(400, 150);
			Controls.Add(new Label
			{
				Dock = DockStyle.Fill,
				TextAlign = ContentAlignment.MiddleCenter,
				Font = new Font(Font.FontFamily, 12f),
				Text = "This copy of the kiosk software is not licensed.",
			});
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!allowClose)
				e.Cancel = true;
			base.OnFormClosing(e);
		}
	}
}
