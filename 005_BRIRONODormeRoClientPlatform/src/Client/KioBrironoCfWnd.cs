/*
 * Hosts a call video window: a render surface fills the client area, a controls panel at the
 * bottom offers buttons and a volume slider built from settings, and a centred "calling" panel
 * shows progress with a cancel button. Layout runs DoLayout, then NotifySizeChanged, then
 * ShowControlsPanel. The surface is shrunk to sit above a visible controls panel, and when the
 * engine is Vidyo its new size is posted to that engine. Panel actions go to KioVidyo or
 * KioBrironoCF depending on the configured engine type. The image shown on the mic and preview
 * buttons doubles as their current on/off state. Closing the window leaves the call and only hides
 * the window, unless the application is exiting.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Newtonsoft.Json;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using static VGUClientLogic.Vidyo32;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    /// <summary>
    /// Window for the call engine; it is shared through KioBrironoCF.MainWnd, which is cleared when
    /// the form really closes.
    /// </summary>
    class KioBrironoCfWnd : KioGenericWindow
    {
        #region Private data
        
        /// <summary>
        /// Settings taken from Globals.Settings; the constructor assigns controlsPanelControls and
        /// showControlsPanel on it to match what the panel actually shows.
        /// </summary>
        KioSettings.Communication.BrironoCF _setts;

        /// <summary>
        /// Panel images are loaded lazily by LoadAssetImage; mic and preview buttons are compared
        /// by reference against these fields to tell which state they show.
        /// </summary>
        Image _imHangUp;
        Image _imMicOn, _imMicOff;
        Image _imPreviewOn, _imPreviewOff;

        #endregion

        #region Construction

        public KioBrironoCfWnd(bool showInAltTab = true, bool allowClose = true, bool noActivate = false) : base (showInAltTab, allowClose, noActivate)
        {
            InitializeComponent();

            // The render surface is a field created before the constructor runs; it is added here
            // after the designer controls, and its size is set only by NotifySizeChanged.
            Controls.Add(_renderSurface);
            _renderSurface.CreateControl();

            _setts = Globals.Settings.communication.brironoCF;

            this.Text = _setts.windowTitle;
            this.BackColor = _renderSurface.BackColor = _setts.windowColor;
            
            // A null control list turns the panel off, so the loop below never walks a null
            // collection.
            if (_setts.controlsPanelControls == null)
                _setts.showControlsPanel = false;

            if (_setts.showControlsPanel)
            {
                var cts = new KWObservableCollection<KioSettings.Communication.BrironoCF.ControlType>();

                // Buttons are 64 high and placed at centre-32, the slider is 45 high and placed at
                // centre-22, so both sit vertically centred; with the designer height of 76 the
                // centre is 38 and a button spans 6..70.
                int controlBtnY = controlsPnl.Height / 2;

                foreach (var ct in _setts.controlsPanelControls)
                {
                    // A control whose images fail to load is dropped entirely, so it is neither
                    // shown nor kept in the settings list below.
                    if (!LoadAssetImage(ct))
                        continue;
                    
                    // Speaker becomes a slider, every other type a button; mic and preview images
                    // are set later by SetMuteMicGuiState and SetPreviewGuiState, and hangUp gets
                    // its fixed image here.
                    if (ct != KioSettings.Communication.BrironoCF.ControlType.speaker)
                    {
                        var btn = new Button();
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 0;
                        btn.Bounds = new Rectangle(0, controlBtnY - 32, 64, 64);
                        btn.BackgroundImageLayout = ImageLayout.Center;
                        // Tag carries the control type; the click handler and the Set*GuiState
                        // methods cast it back, so every control in this panel needs a ControlType
                        // tag.
                        btn.Tag = ct;
                        btn.Click += OnPanelBtn_Click;
                        controlsPnl.Controls.Add(btn);

                        if (ct == KioSettings.Communication.BrironoCF.ControlType.hangUp)
                            btn.BackgroundImage = _imHangUp;
                    }
                    else
                    {
                        var sd = new TrackBar();
                        sd.Bounds = new Rectangle(0, controlBtnY - 22, 104, 45);
                        // The slider range is 0..100, so SetSpeakerGuiState must pass a value
                        // inside it; TrackBar throws ArgumentOutOfRangeException otherwise.
                        sd.Tag = ct; sd.Maximum = 100;
                        sd.ValueChanged += OnSpeakerSlider_ValueChanged;
                        controlsPnl.Controls.Add(sd);
                    }

                    cts.Add(ct);
                }

                // Sync the settings object with what we show in the GUI
                _setts.controlsPanelControls = cts;

                // Just show the window
                if (cts.Count == 0)
                    _setts.showControlsPanel = false;

                // Startup GUI state
                SetMuteMicGuiState(false);
                // Initial state is mic unmuted and preview on; both calls return at once if the
                // panel was just disabled for having no controls.
                SetPreviewGuiState(true);
            }

            if (!DesignMode)
            {
                // Calling panel
                {
                    // The calling panel borrows the colours and font of the message dialog style.
                    var s = Globals.Settings.userInterface.messageDialogStyle;

                    callingPnl.BackColor = s.backgroundColor;

                    cancelBtn.FlatAppearance.BorderColor = s.buttonBorderColor;
                    cancelBtn.ForeColor = s.buttonTextColor;
                    cancelBtn.Font = s.buttonFont;
                    cancelBtn.Click += cancelBtn_Click;
                    cancelBtn.Text = StringTable.Get(StringTable.Strings.Cancel);
                    cancelBtn.AutoSize = true;
                }
            }

            // Size
            {
                // Initial size is derived from the primary screen's working area; DoLayout later
                // recomputes it for the configured display.
                Size wa = Screen.PrimaryScreen.WorkingArea.Size;
                ClientSize = new Size(_setts.windowClientSize.GetPixelWidth(wa.Width), _setts.windowClientSize.GetPixelHeight(wa.Height));

                
            }
        }

        #endregion

        #region Public API

        public void Poll()
        {}

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // This lets us be dumb about activating the Brirono window
            Globals.MainBrowserWnd.Activate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // Every size change repositions the controls panel and resizes the render surface.
            NotifySizeChanged();
        }

        /// <summary>
        /// Marked unsafe because the Vidyo resize event is passed as a pointer to a stack local.
        /// </summary>
        internal unsafe void NotifySizeChanged()
        {
            var cs = ClientSize;

            // Controls panel
            ShowControlsPanel();
            if (controlsPnl != null && controlsPnl.Visible)
            {
                // This reduces to the panel's top Y, so the surface ends where the panel starts;
                // for example a 278 high client with the panel at Y 202 gives a 202 high surface.
                cs.Height = cs.Height - (cs.Height - controlsPnl.Location.Y);
            }

            // Surface
            _renderSurface.Size = cs;
            if (KioBrironoCF.EngineType == KioSettings.Communication.BrironoCF.EngineType.Vidyo)
            {
                VidyoClientInEventResize wr = new VidyoClientInEventResize();
                // The pointer is valid only during this method, and wr is fully filled in before
                // PostEvent reads it.
                VidyoClientInEventResize* wrp = &wr;

                wr.width = (uint) cs.Width;
                wr.height = (uint) cs.Height;

                Vidyo.PostEvent(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_RESIZE, wrp, Marshal.SizeOf(wr));
            }
            
            // A Calling... messages
            if (callingPnl != null && callingPnl.Visible)
            {
                // Passing null keeps the current message and only re-centres the panel for the new
                // size.
                ShowCallingPanel(null);
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            // Layout is done before base.OnVisibleChanged raises the VisibleChanged event.
            DoLayout();

            base.OnVisibleChanged(e);

            if (!Visible)
            {
                // Hiding the window hides both overlay panels; the controls panel returns only
                // through ShowControlsPanel while a call is active.
                HideCallingPanel();

                if (controlsPnl != null)
                    controlsPnl.Hide();
            }
        }

        internal void ShowCallingPanel(string msg)
        {
            // Position at center of the window
            callingPnl.Width = Math.Min(Math.Max(ClientSize.Width/2, 600), ClientSize.Width - 2);
            // Centred horizontally; Y stays at its designer value.
            callingPnl.Location = new Point(ClientSize.Width / 2 - (callingPnl.Width / 2), callingPnl.Location.Y);

            // Cancel sits centred under the progress control with an 8 pixel gap, and the panel
            // height below is fitted to it with a 16 pixel margin.
            cancelBtn.Location = new Point((callingPnl.Width/2) - (cancelBtn.Width/2), progCtrl.Bottom + 8);

            if (msg != null)
                progCtrl.Message = msg;

            // Fit Y to the button
            callingPnl.Height = cancelBtn.Bottom+16;

            callingPnl.Show();
        }

        internal void HideCallingPanel()
        { callingPnl.Hide(); }

        /// <summary>
        /// Sizes and positions the window for the configured show style on the configured display;
        /// when hidden it only re-runs the UserInterface layout.
        /// </summary>
        public void DoLayout()
        {
            if (!Visible)
            {
                UserInterface.DoLayout(true);
                return;
            }

            var scr = Globals.GetScreenFromNumber(Globals.Settings.communication.brironoCF.windowSystemDisplayNbr);

            Rectangle rc = scr.Bounds;

            // This relies on the enum order: styles ordered before full are the manually sized
            // ones.
            if (Globals.Settings.communication.brironoCF.windowShowStyle < KioSettings.Communication.BrironoCF.WindowShowStyle.full)
            {
                // It is assumed we would be manually sizing and positioning, otherwise why pick these modes

                // Respect the window border style
                this.FormBorderStyle = FormBorderStyle.Sizable;

                // Initial size is based on working area for the monitor, before we know about docked UIs
                ClientSize = Globals.Settings.communication.brironoCF.windowClientSize.GetPixelSize(rc.Width, rc.Height);

                // Floating is borderless and takes the whole display's bounds, replacing the
                // client size set just above.
                if (Globals.Settings.communication.brironoCF.windowShowStyle == KioSettings.Communication.BrironoCF.WindowShowStyle.floating)
                {
                    FormBorderStyle = FormBorderStyle.None;
                    this.Bounds = rc;
                }
                else
                {
                    // Other manual styles are centred on the display using the outer window size.
                    Location = new Point(
                        rc.X + ((rc.Width / 2) - (Width / 2)),
                        rc.Y + ((rc.Height / 2) - (Height / 2))
                        );
                }
            }
            else
            {
                // Update rc from the monitor to work area so we dock
                FormBorderStyle = FormBorderStyle.None;
                // Only on the primary display is UserInterface.GetWorkingArea used; any other
                // display uses its full bounds.
                Rectangle wa = scr.Primary ? UserInterface.GetWorkingArea() : rc;

                var loc = Globals.Settings.communication.brironoCF.windowShowStyle;
                var start = new Point(wa.X, wa.Y);

                switch (loc)
                {
                    //
                    // Bottom
                    //

                    case KioSettings.Communication.BrironoCF.WindowShowStyle.bottomFull:
                    case KioSettings.Communication.BrironoCF.WindowShowStyle.bottom:

                        // Width at full work area
                        ClientSize = new Size(
                            wa.Width,
                            Globals.Settings.communication.brironoCF.windowClientSize.GetPixelHeight(wa.Height)
                            );

                        // Bottom
                        if (loc == KioSettings.Communication.BrironoCF.WindowShowStyle.bottomFull)
                        {
                            // bottomFull moves the window to the bottom of the area, while bottom
                            // stays at its top; with wa.Y 0, height 1080 and client height 300,
                            // start.Y becomes 780.
                            start.Y += (wa.Height - ClientSize.Height);

                            // Bounds here are still the window's previous position, since Location
                            // is assigned only after the switch.
                            if (UserInterface.IsKeyboardShowing())
                            {
                                var vkr = UserInterface._vkWnd.GetBounds();
                                if (vkr.IntersectsWith(Bounds))
                                    start.Y -= UserInterface._vkWnd.GetBounds().Height;
                            }
                        }
                        break;

                    //
                    // Left & Right
                    //

                    case KioSettings.Communication.BrironoCF.WindowShowStyle.leftFull:
                    case KioSettings.Communication.BrironoCF.WindowShowStyle.rightFull:

                        // Width at height for working area
                        ClientSize = new Size(
                            Globals.Settings.communication.brironoCF.windowClientSize.GetPixelWidth(wa.Width),
                            wa.Height
                            );

                        // Height is the outer window height, reduced by the on-screen keyboard's
                        // height when the two overlap.
                        if (UserInterface.IsKeyboardShowing())
                        {
                            var vkr = UserInterface._vkWnd.GetBounds();
                            if (vkr.IntersectsWith(Bounds))
                                Height = Height - UserInterface._vkWnd.GetBounds().Height;
                        }

                        // Right
                        if (loc == KioSettings.Communication.BrironoCF.WindowShowStyle.rightFull)
                            start.X += (wa.Width - ClientSize.Width);
                        break;
                }

                Location = start;
            }

            // The surface and panels are refreshed for the new size before the rest of the UI lays
            // itself out.
            NotifySizeChanged();

            UserInterface.DoLayout(true);
        }

        /// <summary>
        /// Shows the controls panel only when settings exist, the panel is enabled and a call is
        /// active; in every other case it is hidden.
        /// </summary>
        internal void ShowControlsPanel()
        {
            // Presently this can be called before the window handle is even created

            if (_setts == null || !_setts.showControlsPanel || !KioBrironoCF.IsCallActive())
            {
                if (controlsPnl != null)
                    controlsPnl.Hide();

                return;
            }

            // The panel spans the client bottom with a 4 pixel inset on each side and keeps its
            // own height.
            var r = new Rectangle(4, ClientSize.Height - controlsPnl.Height, ClientSize.Width - 8, controlsPnl.Height);
            // Returning when nothing changed avoids re-centring and ends the NotifySizeChanged
            // recursion.
            if (controlsPnl.Bounds == r && controlsPnl.Visible)
                return;

            // Put ourself at the bottom
            controlsPnl.Bounds = r;

            // Center in the panel
            {
                int btnX;
                const int btnSpc = 4;
                // Starting at minus the spacing means n controls total their widths plus (n-1)
                // gaps; three 64 wide buttons and a 104 slider give -4 + 3*68 + 108 = 308.
                int btnsWidth = -btnSpc;

                foreach (Control c in controlsPnl.Controls)
                {
                    btnsWidth += c.Width + btnSpc;
                }

                // For a 552 wide panel and 308 of controls, the first control starts at 276 - 154
                // = 122.
                btnX = (controlsPnl.Width/2) - (btnsWidth/2);
                foreach (Control c in controlsPnl.Controls)
                {
                    c.Location = new Point(btnX, c.Location.Y);
                    btnX += c.Width + btnSpc;
                }

            }
            
            controlsPnl.Show();

            // Now that the panel is visible, the surface must be shrunk above it.
            NotifySizeChanged();
        }

        internal void HideControlsPanel()
        { controlsPnl.Hide(); }

        /// <summary>
        /// Swaps the mic button image; that image is what OnPanelBtn_Click reads as the current
        /// mute state.
        /// </summary>
        internal void SetMuteMicGuiState(bool muted)
        {
            if (!_setts.showControlsPanel)
                return;

            foreach (Control c in controlsPnl.Controls)
            {
                if ((KioSettings.Communication.BrironoCF.ControlType) c.Tag != KioSettings.Communication.BrironoCF.ControlType.mic)
                    continue;

                c.BackgroundImage = muted ? _imMicOff : _imMicOn;
            }
        }

        /// <summary>
        /// Swaps the preview button image, which OnPanelBtn_Click reads as the current preview
        /// state.
        /// </summary>
        internal void SetPreviewGuiState(bool on)
        {
            if (!_setts.showControlsPanel)
                return;

            foreach (Control c in controlsPnl.Controls)
            {
                if ((KioSettings.Communication.BrironoCF.ControlType)c.Tag != KioSettings.Communication.BrironoCF.ControlType.preview)
                    continue;

                c.BackgroundImage = on ? _imPreviewOn : _imPreviewOff;
            }
        }

        /// <summary>
        /// Setting Value raises ValueChanged when it differs, which sends the volume back to the
        /// engine through OnSpeakerSlider_ValueChanged.
        /// </summary>
        internal void SetSpeakerGuiState(int perc)
        {
            if (!_setts.showControlsPanel)
                return;

            foreach (Control c in controlsPnl.Controls)
            {
                if ((KioSettings.Communication.BrironoCF.ControlType)c.Tag != KioSettings.Communication.BrironoCF.ControlType.speaker)
                    continue;

                var tb = (TrackBar) c;
                tb.Value = perc;
            }
        }

        #endregion

        #region Private utility

        /// <summary>
        /// The button's image decides the request: showing mic-on asks to mute. The image itself
        /// changes only when SetMuteMicGuiState or SetPreviewGuiState is called.
        /// </summary>
        void OnPanelBtn_Click(object sender, EventArgs e)
        {
            var btn = (Button) sender;

            switch ((KioSettings.Communication.BrironoCF.ControlType)btn.Tag)
            {
                case KioSettings.Communication.BrironoCF.ControlType.mic:
                    if (KioBrironoCF.EngineType == KioSettings.Communication.BrironoCF.EngineType.Vidyo)
                        KioVidyo.MuteMic(btn.BackgroundImage == _imMicOn);
                    else
                        KioBrironoCF.MuteMic(btn.BackgroundImage == _imMicOn);
                    break;

                case KioSettings.Communication.BrironoCF.ControlType.preview:
                    // For Vidyo, a button showing preview-on requests no preview, otherwise
                    // picture-in-picture; the other engine gets true when the button currently
                    // shows preview-off.
                    if (KioBrironoCF.EngineType == KioSettings.Communication.BrironoCF.EngineType.Vidyo)
                        KioVidyo.SetPreviewMode(btn.BackgroundImage == _imPreviewOn ? KioVidyo.PreviewMode.None : KioVidyo.PreviewMode.PictureInPicture);
                    else
                        KioBrironoCF.SetPreview(btn.BackgroundImage == _imPreviewOff);
                    break;

                case KioSettings.Communication.BrironoCF.ControlType.hangUp:
                    // Close goes through OnFormClosing, which leaves the call and hides the window
                    // unless the app is exiting.
                    Close();
                    break;
            }
        }

        void OnSpeakerSlider_ValueChanged(object sender, EventArgs e)
        {
            // The slider's 0..100 value is passed unchanged to whichever engine is active.
            var sd = (TrackBar) sender;

            if (KioBrironoCF.EngineType == KioSettings.Communication.BrironoCF.EngineType.Vidyo)
                KioVidyo.SetSpeakerVolume(sd.Value);
            else
                KioBrironoCF.SetSpeakerVolume(sd.Value);
        }
        
        void cancelBtn_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Loads the images for a control type once each and returns false after logging any load
        /// failure; speaker needs no image and returns true. For mic, a loaded mic_off image stays
        /// cached even if mic_on then fails.
        /// </summary>
        bool LoadAssetImage(KioSettings.Communication.BrironoCF.ControlType t)
        {
            try
            {
                // Asset paths are relative to an "images" folder and resolved by
                // Globals.GetAssetFilePath.
                string ImDir = "images" + Path.DirectorySeparatorChar;

                switch (t)
                {
                    case KioSettings.Communication.BrironoCF.ControlType.hangUp:
                        if (_imHangUp == null)
                            _imHangUp = Image.FromFile(Globals.GetAssetFilePath(ImDir + "hang_up.png"));
                        break;

                    case KioSettings.Communication.BrironoCF.ControlType.mic:
                        if (_imMicOff == null)
                            _imMicOff = Image.FromFile(Globals.GetAssetFilePath(ImDir + "mic_off.png"));
                        if (_imMicOn == null)
                            _imMicOn = Image.FromFile(Globals.GetAssetFilePath(ImDir + "mic_on.png"));
                        break;

                    case KioSettings.Communication.BrironoCF.ControlType.preview:
                        if (_imPreviewOff == null)
                            _imPreviewOff = Image.FromFile(Globals.GetAssetFilePath(ImDir + "self_view_off.png"));
                        if (_imPreviewOn == null)
                            _imPreviewOn = Image.FromFile(Globals.GetAssetFilePath(ImDir + "self_view_on.png"));
                        break;
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Err("Could not load Vidyo controls panel image: " + t + ".  " + e.Message);
            }

            return false;
        } 

        #endregion

        #region System

        /// <summary>
        /// Leaves the call for the active engine and hides the window; unless the app is exiting,
        /// the close is cancelled so the same window can be shown again.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (KioBrironoCF.EngineType == KioSettings.Communication.BrironoCF.EngineType.Agora)
                KioBrironoCF.Leave();
            else if (KioBrironoCF.EngineType == KioSettings.Communication.BrironoCF.EngineType.Vidyo)
                KioVidyo.Leave();

            Hide();

            // Only on exit does base.OnFormClosing run, so FormClosing handlers are raised only in
            // that path.
            if (KioApp.Exiting)
            {
                KioBrironoCF.OnExit();
                
                base.OnFormClosing(e);
                return;
            }

            e.Cancel = true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            // Clears the shared reference so nothing uses the window once it has really closed.
            KioBrironoCF.MainWnd = null;
        }

        void controlsPnl_Resize(object sender, EventArgs e)
        {
            // Any resize of the panel re-centres its controls through ShowControlsPanel.
            ShowControlsPanel();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: both panels start hidden, and the controls panel's 76 pixel height is
        /// the height ShowControlsPanel keeps.
        /// </summary>
        void InitializeComponent()
        {
            this.callingPnl = new System.Windows.Forms.Panel();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.progCtrl = new BRIRONO.DormeRo.Client.Platform.Client.KioProgressControl();
            this.controlsPnl = new System.Windows.Forms.Panel();
            this.callingPnl.SuspendLayout();
            this.SuspendLayout();
            // 
            // callingPnl
            // 
            this.callingPnl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.callingPnl.Controls.Add(this.cancelBtn);
            this.callingPnl.Controls.Add(this.progCtrl);
            this.callingPnl.Location = new System.Drawing.Point(65, 12);
            this.callingPnl.Name = "callingPnl";
            this.callingPnl.Size = new System.Drawing.Size(100, 140);
            this.callingPnl.TabIndex = 0;
            this.callingPnl.Visible = false;
            // 
            // cancelBtn
            // 
            this.cancelBtn.Location = new System.Drawing.Point(70, 105);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(97, 40);
            this.cancelBtn.TabIndex = 1;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.UseVisualStyleBackColor = false;
            // 
            // progCtrl
            // 
            this.progCtrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progCtrl.BorderColor = System.Drawing.Color.Empty;
            this.progCtrl.BorderWidth = 0;
            this.progCtrl.Location = new System.Drawing.Point(3, 3);
            this.progCtrl.Message = "";
            this.progCtrl.Name = "progCtrl";
            this.progCtrl.Size = new System.Drawing.Size(94, 80);
            this.progCtrl.TabIndex = 0;
            // 
            // controlsPnl
            // 
            this.controlsPnl.BackColor = System.Drawing.Color.Gray;
            this.controlsPnl.Location = new System.Drawing.Point(12, 197);
            this.controlsPnl.Name = "controlsPnl";
            this.controlsPnl.Size = new System.Drawing.Size(560, 76);
            this.controlsPnl.TabIndex = 1;
            this.controlsPnl.Visible = false;
            this.controlsPnl.Resize += new System.EventHandler(this.controlsPnl_Resize);
            // 
            // KioVidyoWnd
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(15F, 29F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(584, 278);
            this.Controls.Add(this.controlsPnl);
            this.Controls.Add(this.callingPnl);
            this.Name = "KioVidyoWnd";
            this.callingPnl.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;

        private Panel callingPnl;
        private Button cancelBtn;
        private BRIRONO.DormeRo.Client.Platform.Client.KioProgressControl progCtrl;
        private Panel controlsPnl;

        /// <summary>
        /// Created at field initialisation, so it exists when the constructor adds it to Controls.
        /// </summary>
        internal Control _renderSurface = new Control();

        #endregion
    }
}
