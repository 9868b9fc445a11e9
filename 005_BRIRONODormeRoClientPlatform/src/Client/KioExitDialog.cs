using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Shared;
using ExitActions = BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security.ExitHandler.ExitActions;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// The exit handlers' passcode prompt. The passcode picks the exit handler whose hash it
	/// matches, and its actions are carried out (exit, restart, shut down, restart or log off the
	/// machine, navigate, run a program); add-ins see the result first and may change it. Made
	/// with a passcode (from a page), it is checked at once and DialogResult tells the outcome;
	/// made without one, the dialog asks for it.
	/// </summary>
	internal class KioExitDialog : Form
	{
		private readonly TextBox _passcode;
		private readonly Label _status;

		public KioExitDialog(string passCode)
		{
			Text = "Exit";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = MaximizeBox = false;
			ShowInTaskbar = false;
			TopMost = true;
			ClientSize = new Size(320, 130);

			Controls.Add(new Label { Text = StringTable.Get(StringTable.Strings.Password), Location = new Point(12, 15), AutoSize = true });
			_passcode = new TextBox { UseSystemPasswordChar = true, Location = new Point(12, 38), Width = 296 };
			_status = new Label { Location = new Point(12, 66), AutoSize = true, ForeColor = Color.DarkRed };
			var ok = new Button { Text = StringTable.Get(StringTable.Strings.OK), Location = new Point(152, 95) };
			var cancel = new Button { Text = StringTable.Get(StringTable.Strings.Cancel), Location = new Point(233, 95), DialogResult = DialogResult.Cancel };
			ok.Click += (s, e) => Submit(_passcode.Text, false);
			cancel.Click += (s, e) => Close();   // shown modeless: DialogResult alone does not close it
			Controls.AddRange(new Control[] { _passcode, _status, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;

			if (!string.IsNullOrEmpty(passCode))
				Submit(passCode, true);
		}

		/// <summary>Checks the passcode and carries out its exit handler's actions when it is valid.</summary>
		private void Submit(string passCode, bool silent)
		{
			var handler = Globals.Settings.security.PassCodeInUse(passCode);
			bool valid = handler != null;
			ExitActions action = valid ? handler.actionMask : ExitActions.Nothing;
			string actionData = valid ? handler.actionData1 : null;
			bool dismiss = valid;
			Addins.AddinManager.OnExitDialogResult(ref passCode, ref valid, ref action, ref dismiss, ref actionData, false, silent);

			if (!valid)
			{
				DialogResult = DialogResult.No;
				_status.Text = "Invalid passcode.";
				_passcode.Clear();
				return;
			}

			DialogResult = DialogResult.Yes;
			if (dismiss && Visible)
				Close();
			Carry(action, actionData);
		}

		private static void Carry(ExitActions action, string actionData)
		{
			if (action.HasFlag(ExitActions.Navigate) && !string.IsNullOrEmpty(actionData))
				Globals.MainBrowserWnd.ActiveBrowser.MainFrame.LoadUrl(actionData);
			if (action.HasFlag(ExitActions.Execute) && !string.IsNullOrEmpty(actionData))
				Process.Start(actionData);
			if (action.HasFlag(ExitActions.LogOut))
				OS_Win.LogOffWindows(false);
			if (action.HasFlag(ExitActions.ShutDownMachine))
				OS_Win.ShutDownWindows(false);
			if (action.HasFlag(ExitActions.RestartMachine))
				OS_Win.RebootWindows(false);
			if (action.HasFlag(ExitActions.RestartKioWare))
				KioApp.RestartAfterExit = true;
			if ((action & (ExitActions.Exit | ExitActions.RestartKioWare | ExitActions.ShutDownMachine | ExitActions.RestartMachine | ExitActions.LogOut)) != 0)
				KioApp.Exit();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (Globals.ExitDialogShowing == this)
				Globals.ExitDialogShowing = null;
			base.OnFormClosed(e);
		}
	}
}
