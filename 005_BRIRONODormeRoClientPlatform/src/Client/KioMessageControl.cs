/*
 * Displays timestamped, colour-coded public log messages in a read-only rich text box hosted by
 * the main browser window. Static ShowMessage overloads funnel into one that filters by the
 * configured public log level, picks a colour from the log type, then passes the text to the
 * single instance's AddMessage on the UI thread. AddMessage appends the text, keeps about the last
 * 100 lines by cutting the oldest text out of the RTF, and, while the control is hidden, pops a
 * topmost notification window once per active session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    /// <summary>
    /// This control is shown in the KioBrowserWnd to display public log messages.
    /// There is only one instance.
    /// </summary>
    internal class KioMessageControl : UserControl
    {
        public KioMessageControl()
        {
            InitializeComponent();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            // Relayout on becoming visible so the parent window makes room for this control, then
            // scroll to the newest message.
            if (Visible)
            {
                ((KioBrowserWnd)Parent).DoLayout();
                txtMsg.SelectionStart = txtMsg.Text.Length;
                txtMsg.ScrollToCaret();
            }
            base.OnVisibleChanged(e);
        }


        /// <summary>
        /// Show a public log message from any thread.
        /// </summary>
        public static void ShowMessage(string m)
        {
            // Overloads without a level use Extra, so those messages appear only when the
            // configured level is at least Extra.
            ShowMessage(m, KioSettings.UserInterface.PublicLogLevel.Extra);
        }
        /// <summary>
        /// Show a public log message from any thread.
        /// </summary>
        public static void ShowMessage(string m, LogType logType)
        {
            ShowMessage(m, KioSettings.UserInterface.PublicLogLevel.Extra, logType);
        }
        /// <summary>
        /// Show a public log message from any thread.
        /// </summary>
        public static void ShowMessage(string m, KioSettings.UserInterface.PublicLogLevel logLevel)
        {
            ShowMessage(m, logLevel, LogType.Info);
        }
        /// <summary>
        /// Show a public log message from any thread.
        /// </summary>
        public static void ShowMessage(string m, KioSettings.UserInterface.PublicLogLevel logLevel, LogType logType)
        {
            // Falls back to default settings objects when settings are not loaded yet, so
            // filtering still works early in start-up.
            KioSettings.UserInterface.PublicLogLevel pll = ((Globals.Settings ?? new KioSettings()).userInterface ?? new KioSettings.UserInterface()).publicLogLevel;
            // A message is dropped when its level is higher than the configured level.
            if (pll < logLevel)
                return;

            Color color;
            switch (logType)
            {
                case LogType.Info: color = Color.Black; break;
                case LogType.Warn: color = Color.FromArgb(120, 120, 0); break;
                case LogType.Err: color = Color.Red; break;
                case LogType.Diag: color = Color.Purple; break;
                default: color = Color.Black; break;
            }

            ShowMessage(m, color);
        }

        /// <summary>
        /// Show a public log message from any thread.
        /// </summary>
        public static void ShowMessage(string m, System.Drawing.Color color)
        {
            // Messages are silently discarded until the main window and its message control exist.
            if (Globals.MainBrowserWnd == null || Globals.MainBrowserWnd.MessageControl == null)
                return;

            KioMessageControl ctrl = Globals.MainBrowserWnd.MessageControl;
            // Off the UI thread the append is queued with BeginInvoke, so the caller does not wait
            // for it.
            if (Globals.IsMainThread)
                ctrl.AddMessage(m, color);
            else
                ctrl.BeginInvoke(new Action(() => { ctrl.AddMessage(m, color); }));
        }

        /// <summary>
        /// Add a message to the log control 
        /// </summary>
        public void AddMessage(string m, System.Drawing.Color color)
        {
            // Moves the caret to the end so the colour set next applies only to the appended text.
            txtMsg.SelectionStart = txtMsg.TextLength;
            txtMsg.SelectionLength = 0;

            txtMsg.SelectionColor = color;
            txtMsg.AppendText(DateTime.Now.ToString("HH:mm:ss ") + m);
            // The separator line is written in the box's default colour, not the message colour.
            txtMsg.SelectionColor = txtMsg.ForeColor;
            txtMsg.AppendText("\n ------------------------- \n");
            
            //remove message when there are too many -- 100 lines is quite a lot
            int remove = txtMsg.Lines.Length - 100;     
            // For example, 105 lines gives remove = 5, so the text up to and including the fifth
            // line break is cut.
            if (remove > 0)
            {
                // find the start index of text in the rtf string
                int start = txtMsg.Rtf.IndexOf("\n\\viewkind");
                start = txtMsg.Rtf.IndexOf(' ', start + 10) + 1;

                // count the number of line breaks
                int matches = 0; int i;
                // Each '\n' seen in the RTF from the text start is counted as one line; the loop
                // stops at the break that matches the number to remove.
                for (i = start; i < txtMsg.Rtf.Length; i++)
                {
                    if (txtMsg.Rtf[i] == '\n')
                    {
                        matches++;
                        if (matches == remove)
                        {
                            // remove everything up to and including this line break
                            string t = txtMsg.Rtf.Remove(start, i - start + 1);
                            
                            // the new Rtf string will keep only the lastest 
                            //         Length - i characters of text
                            txtMsg.Rtf = t;
                            break;
                        }
                    }
                }
            }

            // Scroll to the end again, because reassigning Rtf resets the scroll position.
            txtMsg.SelectionStart = txtMsg.Text.Length;
            txtMsg.ScrollToCaret();

            //if not visible - show the notify window
            if (!Visible && Globals.MainBrowserWnd.MessageNotifyWnd == null && UserSession.Active && !KioApp.Exiting)
            {
                KioMessageNotifyWnd notifyWnd = Globals.MainBrowserWnd.MessageNotifyWnd = new KioMessageNotifyWnd();
                // Long messages are cut to their first 50 characters so they fit the small popup.
                if (m.Length > 50)
                    m = m.Substring(0, 50);
                if (Globals.Settings.userInterface.showPublicLogOnNotifyClick)
                    m += "\n\n          CLICK for more information";
                notifyWnd.SetMessage(m);

                IntPtr handle = notifyWnd.Handle;
                // Showing without activation keeps keyboard focus in the browser.
                OS_Win.ShowWindow(handle, 4/*SW_SHOWNOACTIVATE*/);

                System.Drawing.Rectangle wa = Screen.GetWorkingArea(Globals.MainBrowserWnd);
                // Places the popup in the bottom-right corner of the working area, 10 pixels from
                // the right edge, as topmost, keeping its size.
                OS_Win.SetWindowPos(handle, new IntPtr(-1)/*HWND_TOPMOST*/, wa.Right - notifyWnd.Width - 10, wa.Bottom - notifyWnd.Height,
                    0, 0,   0x0001/*SWP_NOSIZE*/ | 0x0010/*SWP_NOACTIVATE*/);
            }
        }

        public void AddMessage(string m)
        {
            AddMessage(m, System.Drawing.Color.Black);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The close button fills the full height at the right edge; the text box takes the
            // rest, e.g. width 441 minus button 40 gives 401.
            btnClose.Height = Height;
            btnClose.Location = new Point(Width - btnClose.Width, 0);
            txtMsg.Size = new Size(Width - btnClose.Width, Height);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Hides first so DoLayout sees the control as hidden and gives its space back, then
            // returns focus to the active browser if there is one.
            Hide();
            KioBrowserWnd kioBrowserWnd = ((KioBrowserWnd)Parent);
            kioBrowserWnd.DoLayout();
            if (kioBrowserWnd.ActiveBrowser != null)
                kioBrowserWnd.ActiveBrowser.Focus();
        }

        private System.ComponentModel.IContainer components = null;
        private RichTextBox txtMsg;
        private Button btnClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.txtMsg = new System.Windows.Forms.RichTextBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.txtMsg.Location = new System.Drawing.Point(0, 0);
            this.txtMsg.Name = "txtMsg";
            this.txtMsg.ReadOnly = true;
            this.txtMsg.Size = new System.Drawing.Size(395, 77);
            this.txtMsg.TabIndex = 1;
            this.txtMsg.Text = "";
            this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.ForeColor = System.Drawing.Color.DarkRed;
            this.btnClose.Location = new System.Drawing.Point(401, 0);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(40, 74);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "X";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.txtMsg);
            this.Name = "KioMessageControl";
            this.Size = new System.Drawing.Size(441, 120);
            this.ResumeLayout(false);
        }
    }
}
