/*
 * Shows a borderless, topmost modal prompt with a message, one text box and OK/Cancel buttons, and
 * returns the typed text. Colours and fonts come from DialogStyle, which reads the global settings
 * on every access and falls back to a fresh default style. The private constructor builds and
 * sizes each control from the primary screen size and font metrics. The static Show method
 * creates, runs and disposes the dialog. A loaded dialog stays in the shared _Instances list until
 * it closes, so CloseAll can reach it, and the input box grows from one line to four as its text
 * wraps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class InputDialog : Form
    {
        protected Label lblMessage;
        protected TextBox txtInput;

        public static ReadOnlyCollection<InputDialog> Instances { get => _Instances.AsReadOnly(); }
        private static readonly List<InputDialog> _Instances = new List<InputDialog>(2);
        /// <summary>
        /// Evaluated on each read. A missing settings object, user-interface section or style
        /// yields a new default style each time.
        /// </summary>
        private static KioSettings.UserInterface.MessageDialogStyle DialogStyle
        {
            get
            {
                if (Globals.Settings != null &&
                    Globals.Settings.userInterface != null &&
                    Globals.Settings.userInterface.messageDialogStyle != null) return Globals.Settings.userInterface.messageDialogStyle;
                return new KioSettings.UserInterface.MessageDialogStyle();
            }
        }

        /// <summary>
        /// Lays out a filling flow panel that holds the message label and a framed input panel,
        /// with a footer below. A non-null defaultInputValue pre-fills the box and selects its
        /// text.
        /// </summary>
        private InputDialog(string msgText, string defaultInputValue = null)
        {
            this.TopMost = true;

            var pl = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = DialogStyle.backgroundColor,
                Padding = new Padding(20),
            };
            // An empty or null message becomes one space, so measuring it still gives a label one
            // line high.
            this.lblMessage = new Label
            {
                Font = DialogStyle.messageFont,
                ForeColor = DialogStyle.messageTextColor,
                Text = string.IsNullOrEmpty(msgText) ? " " : msgText,
            };
            // Largest area for the message. It is 90% of the primary screen less 40 for panel
            // padding; the height also loses the four-line input allowance, the button height and
            // 20. On 1920x1080 with an input font 16 high and a button font 20 high: width
            // 1728-40=1688, height 972-40-77-35-20=800.
            var MaxDlgSize = new Size(((int)Math.Round(Screen.PrimaryScreen.Bounds.Width * 0.9, 0) - 40), ((int)Math.Round(Screen.PrimaryScreen.Bounds.Height * 0.9, 0) - 40) - (DialogStyle.inputFont.Height * 4 + 10 + 3) - (Math.Max(30, (int)Math.Ceiling(DialogStyle.buttonFont.GetHeight()) + 15)) - 20);
            // The wrapped message is measured within that bound, then clamped so a long message
            // cannot push the dialog off screen.
            var rem = TextRenderer.MeasureText(lblMessage.Text, DialogStyle.messageFont, MaxDlgSize, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            if (rem.Width > MaxDlgSize.Width) { rem.Width = MaxDlgSize.Width; }
            if (rem.Height > MaxDlgSize.Height) { rem.Height = MaxDlgSize.Height; }
            lblMessage.Size = rem;
            // The input panel is at least 360 wide and widens to match a wider message.
            // txtPl_Paint draws its frame.
            var txtPl = new Panel
            {
                BorderStyle = BorderStyle.None,
                Width = Math.Max(lblMessage.Width, 360),
                Padding = new Padding(5),
                BackColor = DialogStyle.inputBackgroundColor,
                Margin = new Padding(0, 15, 0, 0),
            };
            txtPl.Paint += txtPl_Paint;
            this.txtInput = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = DialogStyle.inputFont,
                BackColor = DialogStyle.inputBackgroundColor,
                Multiline = true,
                WordWrap = true,
                Text = defaultInputValue ?? "",
            };
            this.txtInput.KeyDown += txtInput_KeyDown;
            if (!string.IsNullOrEmpty(this.txtInput.Text)) this.txtInput.SelectAll();
            txtPl.Controls.Add(this.txtInput);
            // Runs the non-Enter branch once so the panel height fits any pre-filled text before
            // the form is shown.
            txtInput_KeyDown(this.txtInput, new KeyEventArgs(Keys.None));
            // The footer is the button height plus 20. With right-to-left flow, the first-added
            // Cancel sits at the right edge and OK to its left.
            var btmPl = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
                Height = Math.Max(30, (int)Math.Ceiling(DialogStyle.buttonFont.GetHeight()) + 15) + 20,
                BackColor = DialogStyle.footerBackgroundColor,
            };
            var bW = 0;
            // Button cap is a third of 80% of the screen width (1536/3=512 on a 1920-wide screen).
            // Its height is at least 30.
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
            // bW keeps the larger of each button's default width and its single-line text width
            // plus its 6 pixels of horizontal padding.
            bW = Math.Max(bW, Math.Max(btnCncl.Width, TextRenderer.MeasureText(btnCncl.CreateGraphics(), btnCncl.Text, btnCncl.Font, bMaxSize, TextFormatFlags.SingleLine | TextFormatFlags.TextBoxControl | TextFormatFlags.LeftAndRightPadding).Width + btnCncl.Padding.Horizontal));
            btnCncl.Click += btnCancel_Click;
            // Clicking ends ShowDialog with Cancel, and CancelButton maps Escape to this button.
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
            pl.Controls.Add(this.lblMessage);
            pl.SetFlowBreak(this.lblMessage, true);
            pl.Controls.Add(txtPl);
            pl.SetFlowBreak(txtPl, true);
            this.Controls.Add(btmPl);
            this.Controls.Add(pl);
            this.Icon = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = DialogStyle.backgroundColor;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Width = txtPl.Width + 40;
            // Height always reserves the four-line input size (4 lines + 10 padding + 3), so the
            // form need not grow with the box. A message 40 high, a footer of 55 and input font 16
            // give 40+40+55+77=212.
            this.Height = lblMessage.Height + 40 + btmPl.Height + ((DialogStyle.inputFont.Height * 4) + 10 + 3);
            this.txtInput.Select();
        }

        /// <summary>
        /// Registration happens on load and removal after closing, so CloseAll only reaches dialogs
        /// that have loaded and not yet closed.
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
        /// Enter presses OK. Any other key re-measures the text at the box width less 7 and up to
        /// four lines high. If the text wraps past one line or overflows the width, the panel grows
        /// to four lines plus 13; otherwise it drops to one line plus 13. For input font 16 that is
        /// 77 or 29.
        /// </summary>
        private void txtInput_KeyDown(object sender, KeyEventArgs e)
        {
            var txt = (TextBox)sender;
            if (e.KeyCode == Keys.Return)
            {
                this.AcceptButton.PerformClick();
            }
            else
            {
                var clientSize = txt.ClientSize;
                var MaxMeasure = new Size(clientSize.Width - 7, (int)Math.Floor(txt.Font.GetHeight()) * 4);
                var rem = TextRenderer.MeasureText(txt.Text, txt.Font, MaxMeasure, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                if (rem.Height > (int)txt.Font.GetHeight() || rem.Width > txt.ClientSize.Width)
                {
                    txt.Parent.Height = (txt.Font.Height * 4) + txt.Parent.Padding.Vertical + 3;
                    if (!this._txtPaintInvalidated)
                    {
                        txt.Parent.Invalidate();
                        this._txtPaintInvalidated = true;
                    }
                }
                else
                {
                    txt.Parent.Height = (txt.Font.Height + txt.Parent.Padding.Vertical) + 3;
                    if (this._txtPaintInvalidated)
                    {
                        txt.Parent.Invalidate();
                        this._txtPaintInvalidated = false;
                    }
                }
            }
        }

        /// <summary>
        /// True while the input panel is in its four-line state. It lets txtInput_KeyDown repaint
        /// the frame only when the size state flips.
        /// </summary>
        protected bool _txtPaintInvalidated = false;
        /// <summary>
        /// Fills the input panel with the input background and draws a 3-pixel frame in the input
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

        public static DialogResult Show(string message, out string value) { return Show(message, null, out value); }
        /// <summary>
        /// Blocks until the dialog closes. value holds the input text only when the result is OK
        /// and null otherwise, and it is read before the using block disposes the form.
        /// </summary>
        public static DialogResult Show(string message, string defaultInputValue, out string value)
        {
            using (var dlg = new InputDialog(message, defaultInputValue))
            {
                var result = dlg.ShowDialog();
                if (result == DialogResult.OK) { value = dlg.txtInput.Text; }
                else value = null;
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
