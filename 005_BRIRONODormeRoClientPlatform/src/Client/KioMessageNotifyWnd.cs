using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// A small note at the corner of the screen telling of a new message in the on-screen log;
	/// it closes by itself after a few seconds, and a click on it shows the log when the settings
	/// allow.
	/// </summary>
	internal class KioMessageNotifyWnd : KioGenericWindow
	{
		private const long ShowMs = 5000;

		private readonly Label _text;
		private long _closeAtMs;

		public KioMessageNotifyWnd()
			: base(false, true, true)
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			BackColor = SystemColors.Info;
			ClientSize = new Size(300, 80);
			_text = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8) };
			_text.Click += OnNoteClick;
			Controls.Add(_text);
		}

		public void SetMessage(string message)
		{
			_text.Text = message;
			_closeAtMs = Shared.Globals.GetProcUptimeMs() + ShowMs;
		}

		/// <summary>Closes the note once its time is up.</summary>
		public void Poll()
		{
			if (Shared.Globals.GetProcUptimeMs() >= _closeAtMs)
				CloseNote();
		}

		private void OnNoteClick(object sender, EventArgs e)
		{
			var wnd = Globals.MainBrowserWnd;
			if (Globals.Settings.userInterface.showPublicLogOnNotifyClick && wnd.MessageControl != null)
			{
				wnd.MessageControl.Visible = true;
				wnd.DoLayout();
			}
			CloseNote();
		}

		private void CloseNote()
		{
			if (Globals.MainBrowserWnd.MessageNotifyWnd == this)
				Globals.MainBrowserWnd.MessageNotifyWnd = null;
			Close();
		}
	}
}
