using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// This form serves as a simple replacement for the .NET MessageBox
    /// class for scenarios where the MessageBox behavior is not desired.
    /// </summary>
    internal class MsgBox : Form
    {
        /// <summary>
        /// Class style flag which turns on the drop shadow.
        /// </summary>
        const int CS_DROPSHADOW = 0x20000;

        /// <summary>
        /// Contains a collection of individual button result values that are used
        /// to show specific buttons with a MsgBox.
        /// </summary>
        public enum Buttons
        {
            None = 0,
            AbortRetryIgnore = 1,
            OK = 2,
            OKCancel = 3,
            RetryCancel = 4,
            YesNo = 5,
            YesNoCancel = 6,
            // Application specific values
            ContinueLogOff = 100,
        }

        /// <summary>
        /// Contains a collection of icon values that are used
        /// to show custom images in the icon portion of a MsgBox.
        /// </summary>
        public enum Icons
        {
            None,
            Application,
            Exclamation,
            Error,
            Warning,
            Info,
            Question,
            Shield,
            Search,
        }

        /// <summary>
        /// Contains all active instances of MsgBox objects.
        /// </summary>
        static readonly List<MsgBox> _Instances = new List<MsgBox>(2);

        /// <summary>
        /// Contains a read-only list of active instances of MsgBox objects.
        /// </summary>
        public static ReadOnlyCollection<MsgBox> Instances
        {
            get { return _Instances.AsReadOnly(); }
        }

        /// <summary>
        /// Falls back to a default style when settings are not loaded, so the dialog can show
        /// before configuration exists.
        /// </summary>
        private static KioSettings.UserInterface.MessageDialogStyle DialogStyle
        {
            get
            {
                if (Globals.Settings != null && Globals.Settings.userInterface != null && Globals.Settings.userInterface.messageDialogStyle != null)
                {
                    return Globals.Settings.userInterface.messageDialogStyle;
                }
                return new KioSettings.UserInterface.MessageDialogStyle();
            }
        }

        Panel _plHeader = new Panel();
        Panel _plFooter = new Panel();
        Panel _plIcon = new Panel();
        PictureBox _picIcon = new PictureBox();
        FlowLayoutPanel _flpButtons = new FlowLayoutPanel();
        List<Button> _buttonCollection = new List<Button>();
        Label _lblTitle;
        Label _lblMessage;
        DialogResult _buttonResult;
        Point lastMousePos;
        Timer _tmr;

        /// <summary>
        /// Instantiates a new instance of the class with the specified message, title text,
        /// button layout and icon. An optional tag will be associated with the instance if
        /// supplied.
        /// </summary>
        MsgBox(string msgText, string titleText, Buttons buttons, Icons icon, string tag, TimeSpan timeout, DialogResult defaultResult)
        {
            Tag = tag;
            this.Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = DialogStyle.backgroundColor;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Padding = new Padding(3);
            this.TopMost = true;
            _lblTitle = new Label();
            _lblTitle.ForeColor = DialogStyle.titleTextColor;
            _lblTitle.Font = DialogStyle.titleFont;
            _lblTitle.Dock = DockStyle.Top;
            _lblTitle.Padding = new Padding(0, 0, 0, 15);
            _lblTitle.Text = titleText ?? "";
            if (_lblTitle.Text.Length > 0)
            {
                // The extra 15 px matches the label's 15 px bottom padding. An empty title still
                // leaves a 10 px gap above the message.
                _lblTitle.Height = (int)Math.Ceiling(DialogStyle.titleFont.GetHeight()) + 15;
            }
            else
            {
                _lblTitle.Height = 10;
            }

            _lblMessage = new Label();
            _lblMessage.ForeColor = DialogStyle.messageTextColor;
            _lblMessage.Font = DialogStyle.messageFont;
            _lblMessage.Dock = DockStyle.Fill;
            _lblMessage.Text = msgText ?? "";

            _flpButtons.FlowDirection = FlowDirection.RightToLeft;
            _flpButtons.Dock = DockStyle.Fill;

            _plHeader.Dock = DockStyle.Fill;
            _plHeader.Padding = new Padding(8);
            _plHeader.Controls.Add(_lblMessage);
            _plHeader.Controls.Add(_lblTitle);

            _plFooter.Dock = DockStyle.Bottom;
            _plFooter.Padding = new Padding(8);
            _plFooter.BackColor = DialogStyle.footerBackgroundColor;

            if (buttons == Buttons.None)
            {
                _plFooter.Height = 0;
            }
            else
            {
                // The footer holds one row of buttons (the font height plus 15, at least 30) plus
                // 20 px for the 8 px padding on each side and some spare. For 20 px font height
                // this gives 35 + 20 = 55.
                _plFooter.Height = Math.Max(30, (int)Math.Ceiling(DialogStyle.buttonFont.GetHeight()) + 15) + 20;
            }
            _plFooter.Controls.Add(_flpButtons);

            _picIcon.Width = 32;
            _picIcon.Height = 32;
            // Keeps the icon's top level with the message, just below the title.
            _picIcon.Location = new Point(30, _lblTitle.Height + 4);

            _plIcon.Dock = DockStyle.Left;
            _plIcon.Padding = new Padding(20);
            _plIcon.Width = 70;
            _plIcon.Controls.Add(_picIcon);

            // Mouse events go to the control under the pointer, not the form. So every surface
            // gets the drag handlers, letting the borderless dialog be dragged from anywhere.
            List<Control> controls = new List<Control>();
            controls.Add(this);
            controls.Add(_lblTitle);
            controls.Add(_lblMessage);
            controls.Add(_flpButtons);
            controls.Add(_plHeader);
            controls.Add(_plFooter);
            controls.Add(_plIcon);
            controls.Add(_picIcon);
            foreach (Control c in controls)
            {
                c.MouseDown += new MouseEventHandler(MsgBox_MouseDown);
                c.MouseMove += new MouseEventHandler(MsgBox_MouseMove);
            }

            this.Controls.Add(_plHeader);
            this.Controls.Add(_plIcon);
            this.Controls.Add(_plFooter);

            InitButtons(buttons);
            InitIcon(icon);

            // MessageSize returns the text area with the pad offsets already subtracted. Adding
            // them back gives a whole form that is at least 350x150 and at most 90% of the primary
            // screen. On a 1920x1080 screen that maximum is 1728x972.
            Size msgSize = MessageSize();
            msgSize.Width += MsgWidthPadOffset;
            msgSize.Height += MsgHeightPadOffset;
            this.Size = msgSize;
            _buttonResult = defaultResult;

            // A zero or negative timeout creates no timer, so the dialog waits for a button.
            if (timeout > TimeSpan.Zero)
            {
                _tmr = new Timer();
                // Interval is an int, so the rounded millisecond count is capped at
                // Int32.MaxValue. For example, a 30 s timeout gives 30000.
                _tmr.Interval = (int)Math.Min((long)Math.Round(timeout.TotalMilliseconds, 0), (long)Int32.MaxValue);
                _tmr.Tick += new EventHandler(_tmr_Tick);
            }
        }

        protected void _tmr_Tick(object sender, EventArgs e)
        {
            if (_tmr != null)
            {
                _tmr.Stop();
            }
            this.DialogResult = _buttonResult;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.C))
            {
                // Ctrl+C copies only the message text. Returning true stops the key from reaching
                // other controls.
                Clipboard.SetText(_lblMessage.Text, TextDataFormat.UnicodeText);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Dialogs are registered only once loaded, so CloseAll sees shown dialogs only. The
            // timer starts here, so the timeout counts from display rather than from construction.
            _Instances.Add(this);
            if (_tmr != null)
            {
                _tmr.Start();
            }
        }

        /// <summary>
        /// The timer is stopped and disposed before closing completes, so a late Tick cannot set
        /// the result again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_tmr != null)
            {
                _tmr.Stop();
                _tmr.Dispose();
                _tmr = null;
            }
            base.OnClosed(e);
            _Instances.Remove(this);
        }

        void MsgBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                lastMousePos = new Point(e.X, e.Y);
            }
        }

        void MsgBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // e.X is relative to the control that was pressed. The difference from the press
                // point is therefore the drag distance, and the form moves by that amount.
                Left += e.X - lastMousePos.X;
                Top += e.Y - lastMousePos.Y;
            }
        }

        /// <summary>
        /// Display a message with no title text and an OK button.
        /// </summary>
        /// <param name="message">Message to display.</param>
        /// <returns>A DialogResult enum value.</returns>
        public static DialogResult Show(string message)
        {
            return Show(message, string.Empty);
        }

        /// <summary>
        /// Display a message with title text and an OK button.
        /// </summary>
        /// <param name="message">Message to display.</param>
        /// <param name="title">Title text.</param>
        /// <returns>A DialogResult enum value.</returns>
        public static DialogResult Show(string message, string title)
        {
            return Show(message, title, Buttons.OK);
        }

        /// <summary>
        /// Display a message with the specified buttons and title text.
        /// </summary>
        /// <param name="message">Message to display.</param>
        /// <param name="title">Title text.</param>
        /// <param name="buttons">Buttons value that defines which buttons appear at the bottom.</param>
        /// <returns>A DialogResult enum value.</returns>
        public static DialogResult Show(string message, string title, Buttons buttons)
        {
            return Show(message, title, buttons, Icons.None);
        }

        /// <summary>
        /// Display a message with the specified buttons, title text, and icon,
        /// but no tag.
        /// </summary>
        /// <param name="message">Message to display.</param>
        /// <param name="title">Title text.</param>
        /// <param name="buttons">Buttons value that defines which buttons appear at the bottom.</param>
        /// <param name="icon">Icon value that defines which Icon appear in the image.</param>
        /// <returns>A DialogResult enum value.</returns>
        public static DialogResult Show(string message, string title, Buttons buttons, Icons icon)
        {
            return Show(message, title, buttons, icon, null);
        }

        /// <summary>
        /// Display a message with the specified buttons, title text, icon, and tag.
        /// </summary>
        /// <param name="message">Message to display.</param>
        /// <param name="title">Title text.</param>
        /// <param name="buttons">Buttons value that defines which buttons appear at the bottom.</param>
        /// <param name="icon">Icon value that defines which Icon appear in the image.</param>
        /// <param name="tag">Tag string to associate accessible via the Tag property.</param>
        /// <returns>A DialogResult enum value.</returns>
        public static DialogResult Show(string message, string title, Buttons buttons, Icons icon, string tag)
        {
            return Show(message, title, buttons, icon, tag, TimeSpan.Zero, DialogResult.Cancel);
        }

        /// <summary>
        /// Display a message with the specified buttons, title text, icon, and tag,
        /// closing automatically with the default result once the timeout elapses.
        /// </summary>
        /// <param name="message">Message to display.</param>
        /// <param name="title">Title text.</param>
        /// <param name="buttons">Buttons value that defines which buttons appear at the bottom.</param>
        /// <param name="icon">Icon value that defines which Icon appear in the image.</param>
        /// <param name="tag">Tag string to associate accessible via the Tag property.</param>
        /// <param name="timeout">Time after which the message closes; zero for none.</param>
        /// <param name="defaultResult">Result returned when no button was clicked.</param>
        /// <returns>A DialogResult enum value.</returns>
        public static DialogResult Show(string message, string title, Buttons buttons, Icons icon, string tag, TimeSpan timeout, DialogResult defaultResult)
        {
            using (MsgBox msg = new MsgBox(message, title, buttons, icon, tag, timeout, defaultResult))
            {
                // The form is disposed once ShowDialog returns. The result is a value, so it
                // outlives the form.
                return msg.ShowDialog();
            }
        }

        /// <summary>
        /// Force the closing of all instances of MsgBox without effecting
        /// any other forms. If a tag is specified, only the MsgBox instances
        /// with a matching value will be closed.
        /// </summary>
        public static void CloseAll(string tag = null)
        {
            // Walk backwards because Close runs OnClosed, which removes the dialog from _Instances
            // while the loop is still running.
            for (int i = _Instances.Count - 1; i > -1; i--)
            {
                MsgBox msgBox = _Instances[i];
                // A null tag closes every dialog. Otherwise only dialogs whose Tag is a string
                // equal to tag are closed. A Tag that is not a string reads as null, so it never
                // matches a non-null tag.
                if (tag == null || !(msgBox.Tag as string != tag))
                {
                    if (msgBox._tmr != null)
                    {
                        msgBox._tmr.Stop();
                    }
                    // The dialog closes with its stored result. That is the default result unless
                    // a button was clicked first.
                    msgBox.DialogResult = msgBox._buttonResult;
                    msgBox.Close();
                }
            }
        }

        void InitButtons(Buttons buttons)
        {
            switch (buttons)
            {
                case Buttons.AbortRetryIgnore:
                    InitAbortRetryIgnoreButtons();
                    break;
                case Buttons.OK:
                    InitOKButton();
                    break;
                case Buttons.OKCancel:
                    InitOKCancelButtons();
                    break;
                case Buttons.RetryCancel:
                    InitRetryCancelButtons();
                    break;
                case Buttons.YesNo:
                    InitYesNoButtons();
                    break;
                case Buttons.YesNoCancel:
                    InitYesNoCancelButtons();
                    break;
                case Buttons.ContinueLogOff:
                    InitContinueLogOffButtons();
                    break;
            }

            int buttonWidth = 0;
            // The cap is a third of 80% of the primary screen width. On a 1920 px screen that is
            // 1536 / 3 = 512.
            Size buttonSize = new Size((int)Math.Round(Screen.PrimaryScreen.Bounds.Width * 0.8, 0) / 3, Math.Max(30, (int)Math.Ceiling(DialogStyle.buttonFont.GetHeight()) + 15));
            foreach (Button btn in _buttonCollection)
            {
                btn.ForeColor = DialogStyle.buttonTextColor;
                btn.Font = DialogStyle.buttonFont;
                btn.Padding = new Padding(3);
                btn.FlatStyle = FlatStyle.Flat;
                btn.Height = buttonSize.Height;
                btn.FlatAppearance.BorderColor = DialogStyle.buttonBorderColor;
                // The widest of the current width and the measured text sets one common width for
                // all buttons.
                buttonWidth = Math.Max(buttonWidth, Math.Max(btn.Width, TextRenderer.MeasureText(btn.CreateGraphics(), btn.Text, btn.Font, buttonSize, TextFormatFlags.SingleLine | TextFormatFlags.TextBoxControl | TextFormatFlags.LeftAndRightPadding).Width + btn.Padding.Horizontal));
                _flpButtons.Controls.Add(btn);
            }

            // The width is clamped so that three buttons together stay within 80% of the screen
            // width.
            buttonWidth = Math.Min(buttonWidth, (int)Math.Round(Screen.PrimaryScreen.Bounds.Width * 0.8, 0) / 3);
            foreach (Button btn2 in _buttonCollection)
            {
                btn2.Width = buttonWidth;
            }

            // Gives the accept button initial focus, so Enter and the focused button agree.
            if (AcceptButton != null && AcceptButton is Button && _flpButtons.Controls.Contains(AcceptButton as Button))
            {
                (AcceptButton as Button).Select();
            }
        }

        void InitIcon(Icons icon)
        {
            switch (icon)
            {
                case Icons.Application:
                    _picIcon.Image = SystemIcons.Application.ToBitmap();
                    break;
                case Icons.Exclamation:
                    _picIcon.Image = SystemIcons.Exclamation.ToBitmap();
                    break;
                case Icons.Error:
                    _picIcon.Image = SystemIcons.Error.ToBitmap();
                    break;
                case Icons.Info:
                    _picIcon.Image = SystemIcons.Information.ToBitmap();
                    break;
                case Icons.Question:
                    _picIcon.Image = SystemIcons.Question.ToBitmap();
                    break;
                case Icons.Shield:
                    _picIcon.Image = SystemIcons.Shield.ToBitmap();
                    break;
                case Icons.Warning:
                    _picIcon.Image = SystemIcons.Warning.ToBitmap();
                    break;
                default:
                    // None and Search show no image, and the icon column stays empty.
                    _picIcon.Hide();
                    break;
            }
        }

        /// <summary>
        /// Show Abort, Retry, and Ignore buttons.
        /// </summary>
        void InitAbortRetryIgnoreButtons()
        {
            Button btnAbort = new Button();
            btnAbort.Text = StringTable.Get(StringTable.Strings.Abort);
            btnAbort.Click += ButtonClick;
            btnAbort.DialogResult = DialogResult.Abort;
            Button btnRetry = new Button();
            btnRetry.Text = StringTable.Get(StringTable.Strings.Retry);
            btnRetry.Click += ButtonClick;
            btnRetry.DialogResult = DialogResult.Retry;
            Button btnIgnore = new Button();
            btnIgnore.Text = StringTable.Get(StringTable.Strings.Ignore);
            btnIgnore.Click += ButtonClick;
            btnIgnore.DialogResult = DialogResult.Ignore;
            // The panel flows right to left, so the first button added sits rightmost. Buttons are
            // added in reverse of their reading order.
            _buttonCollection.Add(btnIgnore);
            _buttonCollection.Add(btnRetry);
            _buttonCollection.Add(btnAbort);
            this.AcceptButton = btnRetry;
            this.CancelButton = btnAbort;
        }

        /// <summary>
        /// Show an OK button.
        /// </summary>
        void InitOKButton()
        {
            Button btnOK = new Button();
            btnOK.Text = StringTable.Get(StringTable.Strings.OK);
            btnOK.Click += ButtonClick;
            btnOK.DialogResult = DialogResult.OK;
            _buttonCollection.Add(btnOK);
            // The single button is both accept and cancel, so Enter and Esc both return OK.
            this.AcceptButton = this.CancelButton = btnOK;
        }

        /// <summary>
        /// Show OK and Cancel buttons.
        /// </summary>
        void InitOKCancelButtons()
        {
            Button btnOK = new Button();
            btnOK.Text = StringTable.Get(StringTable.Strings.OK);
            btnOK.Click += ButtonClick;
            btnOK.DialogResult = DialogResult.OK;
            Button btnCancel = new Button();
            btnCancel.Text = StringTable.Get(StringTable.Strings.Cancel);
            btnCancel.Click += ButtonClick;
            btnCancel.DialogResult = DialogResult.Cancel;
            _buttonCollection.Add(btnCancel);
            _buttonCollection.Add(btnOK);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Show Retry and Cancel buttons.
        /// </summary>
        void InitRetryCancelButtons()
        {
            Button btnRetry = new Button();
            btnRetry.Text = StringTable.Get(StringTable.Strings.Retry);
            btnRetry.Click += ButtonClick;
            btnRetry.DialogResult = DialogResult.Retry;
            Button btnCancel = new Button();
            btnCancel.Text = StringTable.Get(StringTable.Strings.Cancel);
            btnCancel.Click += ButtonClick;
            btnCancel.DialogResult = DialogResult.Cancel;
            _buttonCollection.Add(btnCancel);
            _buttonCollection.Add(btnRetry);
            this.AcceptButton = btnRetry;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Show Yes and No buttons.
        /// </summary>
        void InitYesNoButtons()
        {
            Button btnYes = new Button();
            btnYes.Text = StringTable.Get(StringTable.Strings.Yes);
            btnYes.Click += ButtonClick;
            btnYes.DialogResult = DialogResult.Yes;
            Button btnNo = new Button();
            btnNo.Text = StringTable.Get(StringTable.Strings.No);
            btnNo.Click += ButtonClick;
            btnNo.DialogResult = DialogResult.No;
            _buttonCollection.Add(btnNo);
            _buttonCollection.Add(btnYes);
            this.AcceptButton = btnYes;
            this.CancelButton = btnNo;
        }

        /// <summary>
        /// Show Yes, No, and Cancel buttons.
        /// </summary>
        void InitYesNoCancelButtons()
        {
            Button btnYes = new Button();
            btnYes.Text = StringTable.Get(StringTable.Strings.Yes);
            btnYes.Click += ButtonClick;
            btnYes.DialogResult = DialogResult.Yes;
            Button btnNo = new Button();
            btnNo.Text = StringTable.Get(StringTable.Strings.No);
            btnNo.Click += ButtonClick;
            btnNo.DialogResult = DialogResult.No;
            Button btnCancel = new Button();
            btnCancel.Text = StringTable.Get(StringTable.Strings.Cancel);
            btnCancel.Click += ButtonClick;
            btnCancel.DialogResult = DialogResult.Cancel;
            _buttonCollection.Add(btnCancel);
            _buttonCollection.Add(btnNo);
            _buttonCollection.Add(btnYes);
            this.AcceptButton = btnYes;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Continue and Log off report Retry and Abort, so callers test those DialogResult values.
        /// </summary>
        void InitContinueLogOffButtons()
        {
            // Continue is the Enter default, and Esc gives Log off.
            Button btnRetry = new Button();
            btnRetry.Text = StringTable.Get(StringTable.Strings.Continue);
            btnRetry.Click += ButtonClick;
            btnRetry.DialogResult = DialogResult.Retry;
            Button btnAbort = new Button();
            btnAbort.Text = StringTable.Get(StringTable.Strings.LogOff);
            btnAbort.Click += ButtonClick;
            btnAbort.DialogResult = DialogResult.Abort;
            _buttonCollection.Add(btnAbort);
            _buttonCollection.Add(btnRetry);
            this.AcceptButton = btnRetry;
            this.CancelButton = btnAbort;
        }

        /// <summary>
        /// Shared event handler for when any button is clicked.
        /// </summary>
        private void ButtonClick(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null)
            {
                return;
            }
            if (_tmr != null)
            {
                _tmr.Stop();
            }
            // The result is stored as well, so a later CloseAll or timer tick cannot report a
            // different answer.
            this.DialogResult = _buttonResult = btn.DialogResult;
            this.Close();
        }

        int MsgWidthPadOffset
        {
            get { return _plIcon.Width + this.Padding.Horizontal + _lblMessage.Padding.Horizontal + _plHeader.Padding.Horizontal; }
        }

        int MsgHeightPadOffset
        {
            get { return _lblTitle.Height + _plFooter.Height + this.Padding.Vertical + _lblMessage.Padding.Vertical + _plHeader.Padding.Vertical; }
        }

        Size MessageSize()
        {
            // An empty message is measured as a single space, so the text area still has one line
            // of height.
            String msg = String.IsNullOrEmpty(_lblMessage.Text) ? " " : _lblMessage.Text;
            int wPad = MsgWidthPadOffset;
            int hPad = MsgHeightPadOffset;

            // These starting values are the minimum text area, so short messages never shrink the
            // form below 350x150.
            Size size = new Size(350 - wPad, 150 - hPad);
            Size maxSize = new Size((int)Math.Round(Screen.PrimaryScreen.Bounds.Width * 0.9, 0) - wPad, (int)Math.Round(Screen.PrimaryScreen.Bounds.Height * 0.9, 0) - hPad);
            Size msgSize = TextRenderer.MeasureText(_lblMessage.CreateGraphics(), msg, DialogStyle.messageFont, maxSize, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);

            if (msgSize.Width > size.Width)
            {
                if (msgSize.Width < maxSize.Width)
                {
                    size.Width = msgSize.Width;
                }
                else
                {
                    size.Width = maxSize.Width;
                }
            }

            if (msgSize.Height > size.Height)
            {
                if (msgSize.Height < maxSize.Height)
                {
                    size.Height = msgSize.Height;
                }
                else
                {
                    size.Height = maxSize.Height;
                }
            }

            return size;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Borderless forms have no frame, so a class-style shadow separates the dialog
                // from the kiosk screen behind it.
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // DrawRectangle covers width + 1 pixels, so subtracting 1 keeps the right and bottom
            // edges visible.
            Rectangle borderRect = new Rectangle(new Point(0, 0), new Size(this.Width - 1, this.Height - 1));
            Pen borderPen = new Pen(DialogStyle.borderColor);

            g.DrawRectangle(borderPen, borderRect);
        }
    }
}
