/*
 * Shows a borderless, topmost modal login prompt with a message, a user-name box and a masked
 * password box, and returns both entries on OK. Sizing and styling follow the single-input prompt.
 * DialogStyle reads the global settings on each access, the private constructor builds every
 * control from screen size and font metrics, and the static Show method runs and disposes the
 * dialog. Loaded dialogs are kept in the shared _Instances list for CloseAll. Both boxes are
 * single-line, so their panels stay one line high.
 */
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class UserPassDialog : Form
    {
        protected Label lblMessage;
        protected TextBox txtUser;
        protected TextBox txtPass;

        /// <summary>
        /// Live read-only view of the dialogs that have loaded and not yet closed.
        /// </summary>
        public static ReadOnlyCollection<UserPassDialog> Instances { get => _Instances.AsReadOnly(); }
        private static readonly List<UserPassDialog> _Instances = new List<UserPassDialog>(2);
        /// <summary>
        /// Read fresh on every access. A missing settings object, user-interface section or style
        /// yields a new default style.
        /// </summary>
        private static MessageDialogStyle DialogStyle
        {
            get
            {
                if (Globals.Settings != null &&
                    Globals.Settings.userInterface != null &&
                    Globals.Settings.userInterface.messageDialogStyle != null) return Globals.Settings.userInterface.messageDialogStyle;
                return new MessageDialogStyle();
            }
        }

        /// <summary>
        /// Rows run top to bottom: message, user caption, user box, password caption, password box,
        /// then the footer. defaultInputValue pre-fills both boxes, but Show passes none, so both
        /// start empty.
        /// </summary>
        private UserPassDialog(string msgText, string defaultInputValue = null)
        {
            this.TopMost = true;

            var pl = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = DialogStyle.backgroundColor,
                Padding = new Padding(20),
            };
            // An empty message becomes one space, so its measured label is still one line high.
            this.lblMessage = new Label
            {
                Font = DialogStyle.messageFont,
                ForeColor = DialogStyle.messageTextColor,
                Text = string.IsNullOrEmpty(msgText) ? " " : msgText,
            };
            // Same message bound as the single-input prompt: 90% of the primary screen less 40,
            // and in height also less the four-line input allowance, the button height and 20. On
            // 1920x1080 with input font 16 and button font 20, this is 1688 by 800.
            var MaxDlgSize = new Size(((int)Math.Round(Screen.PrimaryScreen.Bounds.Width * 0.9, 0) - 40), ((int)Math.Round(Screen.PrimaryScreen.Bounds.Height * 0.9, 0) - 40) - (DialogStyle.inputFont.Height * 4 + 10 + 3) - (Math.Max(30, (int)Math.Ceiling(DialogStyle.buttonFont.GetHeight()) + 15)) - 20);
            var rem = TextRenderer.MeasureText(lblMessage.Text, DialogStyle.messageFont, MaxDlgSize, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            if (rem.Width > MaxDlgSize.Width) { rem.Width = MaxDlgSize.Width; }
            // Clamping keeps a long message from growing past that bound.
            if (rem.Height > MaxDlgSize.Height) { rem.Height = MaxDlgSize.Height; }
            lblMessage.Size = rem;
            // At least 360 wide and as wide as the message. A zero margin keeps the box directly
            // under its caption, and txtPl_Paint draws the frame.
            var txtPl = new Panel
            {
                BorderStyle = BorderStyle.None,
                Width = Math.Max(lblMessage.Width, 360),
                Padding = new Padding(5),
                BackColor = DialogStyle.inputBackgroundColor,
                Margin = new Padding(0, 0, 0, 0),
            };
            txtPl.Paint += txtPl_Paint;
            // Top margins of 15 here and 10 on the password caption separate the rows.
            var lblUser = new Label
            {
                BorderStyle = BorderStyle.None,
                Font = DialogStyle.inputFont,
                ForeColor = DialogStyle.messageTextColor,
                Margin = new Padding(0, 15, 0, 0),
                Text = StringTable.Get(StringTable.Strings.UserName) + ":",
            };
            this.txtUser = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = DialogStyle.inputFont,
                BackColor = DialogStyle.inputBackgroundColor,
                Multiline = false,
                WordWrap = false,
                Text = defaultInputValue ?? "",
            };
            // Both boxes share txtInput_KeyDown, so Enter in either one presses OK.
            this.txtUser.KeyDown += txtInput_KeyDown;
            if (!string.IsNullOrEmpty(this.txtUser.Text)) this.txtUser.SelectAll();
            txtPl.Controls.Add(this.txtUser);
            // Sets the panel's one-line height before the form is shown. The same happens for the
            // password panel.
            txtInput_KeyDown(this.txtUser, new KeyEventArgs(Keys.None));

            var txtPl2 = new Panel
            {
                BorderStyle = BorderStyle.None,
                Width = Math.Max(lblMessage.Width, 360),
                Padding = new Padding(5),
                BackColor = DialogStyle.inputBackgroundColor,
                Margin = new Padding(0, 0, 0, 0),
            };
            txtPl2.Paint += txtPl_Paint;
            var lblPass = new Label
            {
                BorderStyle = BorderStyle.None,
                Font = DialogStyle.inputFont,
                ForeColor = DialogStyle.messageTextColor,
                Margin = new Padding(0, 10, 0, 0),
                Text = StringTable.Get(StringTable.Strings.Password) + ":",
            };
            // UseSystemPasswordChar masks the typed password.
            this.txtPass = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = DialogStyle.inputFont,
                BackColor = DialogStyle.inputBackgroundColor,
                Multiline = false,
                UseSystemPasswordChar = true,
                WordWrap = false,
                Text = defaultInputValue ?? "",
            };
            this.txtPass.KeyDown += txtInput_KeyDown;
            if (!string.IsNullOrEmpty(this.txtPass.Text)) this.txtUser.SelectAll();
            txtPl2.Controls.Add(this.txtPass);
            txtInput_KeyDown(this.txtPass, new KeyEventArgs(Keys.None));
            // The footer is the button height plus 20. Right-to-left flow puts the first-added
            // Cancel at the right edge and OK to its left.
            var btmPl = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
                Height = Math.Max(30, (int)Math.Ceiling(DialogStyle.buttonFont.GetHeight()) + 15) + 20,
                BackColor = DialogStyle.footerBackgroundColor,
            };
            var bW = 0;
            // Button cap is a third of 80% of the screen width (512 on a 1920-wide screen), and
            // the height is at least 30.
            var bMaxSize = new Size((int)Math.Round(Screen.PrimaryScreen.Bounds.Width * 0.8, 0) / 3, Math.Max(30, (int)Math.Ceiling(DialogStyle.buttonFont.GetHeight()) + 15));
            var btnCncl = new Button
            {
                Text = StringTable.Get(StringTable.Strings.Cancel),
                ForeColor = DialogStyle.buttonTextColor,
                Font = DialogStyle.buttonFont,
                Padding = new Padding(3),
                FlatStyle = FlatStyle.Flat,
                Height = bMaxSize.Height,
            };
            btnCncl.FlatAppearance.BorderColor = DialogStyle.buttonBorderColor;
            // bW keeps the larger of each button's default width and its text width plus 6 pixels
            // of padding. Both buttons later get this shared width.
            bW = Math.Max(bW, Math.Max(btnCncl.Width, TextRenderer.MeasureText(btnCncl.CreateGraphics(), btnCncl.Text, btnCncl.Font, bMaxSize, TextFormatFlags.SingleLine | TextFormatFlags.TextBoxControl | TextFormatFlags.LeftAndRightPadding).Width + btnCncl.Padding.Horizontal));
            btnCncl.Click += btnCancel_Click;
            // Clicking ends ShowDialog with Cancel, and CancelButton maps Escape here.
            btnCncl.DialogResult = DialogResult.Cancel;
            this.CancelButton = btnCncl;
            var btnOK = new Button
            {
                Text = StringTable.Get(StringTable.Strings.OK),
                ForeColor = DialogStyle.buttonTextColor,
                Font = DialogStyle.buttonFont,
                Padding = new Padding(3),
                FlatStyle = FlatStyle.Flat,
                Height = bMaxSize.Height,
            };
            btnOK.FlatAppearance.BorderColor = DialogStyle.buttonBorderColor;
            bW = Math.Max(bW, Math.Max(btnOK.Width, TextRenderer.MeasureText(btnOK.CreateGraphics(), btnOK.Text, btnOK.Font, bMaxSize, TextFormatFlags.SingleLine | TextFormatFlags.TextBoxControl | TextFormatFlags.LeftAndRightPadding).Width + btnOK.Padding.Horizontal));
            btnOK.Click += btnOK_Click;
            btnOK.DialogResult = DialogResult.OK;
            // Enter on the form, and the Return branch of txtInput_KeyDown, press this button.
            this.AcceptButton = btnOK;
            bW = Math.Min(bW, (int)Math.Round(Screen.PrimaryScreen.Bounds.Width * 0.8, 0) / 3); /// width not really important; it will be forced
            btnCncl.Width = btnOK.Width = bW;
            btmPl.Controls.Add(btnCncl);
            btmPl.Controls.Add(btnOK);
            // A flow break after each control puts every caption and box on its own row.
            pl.Controls.Add(this.lblMessage);
            pl.SetFlowBreak(this.lblMessage, true);
            pl.Controls.Add(lblUser);
            pl.SetFlowBreak(lblUser, true);
            pl.Controls.Add(txtPl);
            pl.SetFlowBreak(txtPl, true);
            pl.Controls.Add(lblPass);
            pl.SetFlowBreak(lblPass, true);
            pl.Controls.Add(txtPl2);
            pl.SetFlowBreak(txtPl2, true);
            this.Controls.Add(btmPl);
            this.Controls.Add(pl);
            this.Icon = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = DialogStyle.backgroundColor;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Width = txtPl.Width + 40;
            // Adds two message-font lines and the four-line input allowance to the message,
            // padding and footer. A message 40 high, message font 18, footer 55 and input font 16
            // give 40+36+40+55+77=248.
            this.Height = lblMessage.Height + (DialogStyle.messageFont.Height * 2) + 40 + btmPl.Height + ((DialogStyle.inputFont.Height * 4) + 10 + 3);
            this.txtUser.Select();
        }

        /// <summary>
        /// Registration on load and removal after closing keep _Instances limited to dialogs that
        /// are currently open.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _Instances.Add(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _Instances.Remove(this);
        }

        /// <summary>
        /// Enter presses OK and returns. Any other key sets the box panel to one input line plus
        /// its 10 padding and 3, e.g. 29 for a font 16 high. The frame is repainted only when
        /// _txtPaintInvalidated is set, and the flag is then cleared.
        /// </summary>
        private void txtInput_KeyDown(object sender, KeyEventArgs e)
        {
            var txt = (TextBox)sender;
            if (e.KeyCode == Keys.Return)
            {
                this.AcceptButton.PerformClick();
                return;
            }
            var MaxMeasure = new Size(txt.ClientSize.Width - 7, (int)Math.Floor(txt.Font.GetHeight()) * 4);
            TextRenderer.MeasureText(txt.Text, txt.Font, MaxMeasure, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            txt.Parent.Height = (txt.Font.Height + txt.Parent.Padding.Vertical) + 3;
            if (this._txtPaintInvalidated)
            {
                txt.Parent.Invalidate();
                this._txtPaintInvalidated = false;
            }
        }

        protected bool _txtPaintInvalidated = false;
        /// <summary>
        /// Fills a box panel with the input background and draws a 3-pixel frame in the input
        /// border colour.
        /// </summary>
        private void txtPl_Paint(object sender, PaintEventArgs e)
        {
            var pl = (Panel)sender;
            base.OnPaint(e);
            System.Drawing.Graphics g = e.Graphics;
            var rect = new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), new System.Drawing.Size(pl.Width - 1, pl.Height - 1));
            var p = new System.Drawing.Pen(DialogStyle.inputBorderColor);
            p.Width = 3;
            g.FillRectangle(new System.Drawing.SolidBrush(DialogStyle.inputBackgroundColor), rect);
            g.DrawRectangle(p, rect);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Win32 drop-shadow class style, OR-ed into the window class so the borderless form casts
        /// a shadow.
        /// </summary>
        private const int CS_DROPSHADOW = 131072;
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        /// <summary>
        /// Both outputs are preset to null and filled only when the result is OK. The texts are
        /// read before the using block disposes the form.
        /// </summary>
        public static DialogResult Show(string message, out string userName, out string password)
        {
            userName = null;
            password = null;
            using (var dlg = new UserPassDialog(message))
            {
                var result = dlg.ShowDialog();
                if (result == DialogResult.OK)
                {
                    userName = dlg.txtUser.Text;
                    password = dlg.txtPass.Text;
                }
                return result;
            }
        }

        /// <summary>
        /// Draws a one-pixel frame around the form edge in the style's border colour.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {

            base.OnPaint(e);
            System.Drawing.Graphics g = e.Graphics;
            var rect = new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), new System.Drawing.Size(this.Width - 1, this.Height - 1));
            var p = new System.Drawing.Pen(DialogStyle.borderColor);
            g.DrawRectangle(p, rect);
        }

        /// <summary>
        /// Walks backward so the remaining indices stay valid if closing removes a dialog from
        /// _Instances during the call.
        /// </summary>
        public static void CloseAll()
        {
            for (var i = _Instances.Count - 1; i > -1; i--) _Instances[i].Close();
        }
    }
}
