using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using BRIRONO.DormeRo.Client.Platform.Addins;
using BRIRONO.DormeRo.Client.Platform.Client;
using BRIRONO.DormeRo.Client.Platform.Client.Devices;
using BRIRONO.DormeRo.Client.Platform.Service;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	internal class KioBrowserWnd : Form
	{
		private KioNativeWnd	_thisWnd = new KioNativeWnd();
		private String			_initialName, _initialUrl;
		private System.ComponentModel.IContainer	components = null;

		//
		//
		internal KioBrowserWndType			WndType			{get; private set;}
		internal KioBrowserTabControl		TabControl		{get; private set;}
		internal KioBrowserWnd				OpenerBrowserWnd{get; private set;}
		internal bool						IsPopup			{get{ return OpenerBrowserWnd!=null;}}
		internal bool						IsMainWnd		{get {return Program._mainWnd==this;}}
		internal bool						IsSecondary		{get {return SecondaryDisplaySettings!=null;}}
		internal int						SystemDisplayNumber	{get; set;}
		internal bool						IsKeyboard		{get {return WndType==KioBrowserWndType.Keyboard;}}
		internal bool						IsMediaCaptureWindow	{get {return WndType==KioBrowserWndType.MediaCapture;}}
		internal bool						IsDriveBrowserWindow	{get {return WndType==KioBrowserWndType.DriveBrowser;}}
		internal Shared.KioSettings.UserSession.AttractDisplay	SecondaryDisplaySettings{get; set;}
		//
		internal KioBrowser					ActiveBrowser
		{
			get
			{
				if( TabControl.SelectedTab==null ) {
					return null;
				}
				return (TabControl.SelectedTab as KioBrowserTabPage).BrowserControl.Browser;
			}
		}
		internal KioBrowser					ActiveDockedBrowser		{get; set;}
		internal KioDockedElement[]			DockedElements			{get; set;}
		//
		internal KioNagScreen				NagScreen				{get; private set;}
		//
		internal KioMessageControl			MessageControl			{get; private set;}
		internal KioMessageNotifyWnd		MessageNotifyWnd		{get; set;}
		internal bool						NoToolbars				{get; set;}

		//
		public bool	IsClosing					{get; private set;}

		//
		//
		internal readonly PollableList		OneSecondPolls				= new PollableList();
	    private static System.Windows.Forms.Timer _oneSecondTimer = new System.Windows.Forms.Timer();
        private static System.Windows.Forms.Timer _enginePollTimer = new System.Windows.Forms.Timer();

		internal static System.Drawing.Image _icon;

		//
		internal bool						_allBrowsersReady	= false;

		//
		public KioBrowserWnd(String name, String url, KioBrowserWndType wndType, KioBrowserWnd openerWndForPopup=null, Shared.KioSettings.UserSession.AttractDisplay secondaryDisplaySettings=null)
		{
			if( !_allBrowsersReady ) {
				_initialUrl = "";
			}
			_initialName			= name;
			_initialUrl				= url;
			//
			WndType					= wndType;
			OpenerBrowserWnd		= openerWndForPopup;
			SecondaryDisplaySettings= secondaryDisplaySettings;
			SystemDisplayNumber		= 1;
			//
			// If this is the first main KB window, assign it to the static, and set is as the active one
			if( Program._mainWnd == null ) {
				Program._mainWnd = this;
				Globals.ActiveBrowserWnd = Globals.MainBrowserWnd;
			}
			//
			InitializeComponent();
			//
			// Settings types for any typed windows
			if( IsKeyboard ) {
				TopMost				= true;
				FormBorderStyle		= Globals.Settings.userInterface.virtualKeyboardIsFloating ? FormBorderStyle.FixedToolWindow : FormBorderStyle.None;
				ShowInTaskbar		= false;
				ControlBox			= MinimizeBox = MaximizeBox	= false;
				// Alpha is forced to 255 so the keyboard background is opaque.
				BackColor			= Color.FromArgb(255, Globals.Settings.userInterface.HtmlVirtKBSettings.BackgroundColor);
			}
			else if (IsSecondary) {
				// A secondary display takes no input unless interaction is allowed.
				Enabled				= Globals.Settings.userInterface.allowSecondaryDisplayInteraction;
			}
			else if (IsMediaCaptureWindow || IsDriveBrowserWindow) {
				MinimizeBox			= false;
			}
			//
			TabControl = new KioBrowserTabControl();
			Controls.Add(TabControl);
			//
			// Load the icon.
			try {
				_icon				??= Image.FromFile(Shared.Globals.GetInstallDir()+"Assets\\DormeRo.ico");
			}
			catch( Exception ex ) {
				Log.Err("Could not load icon.  "+ex.Message);
			}

			//
			// Taskbar, if needed
			if( IsMainWnd && Globals.Settings.userInterface.showTaskbar ) {
				UserInterface.CreateTaskbar();
			}
		}

		//
		~KioBrowserWnd()
		{
		}

		protected override CreateParams CreateParams
		{
			 get {
				CreateParams cp		= base.CreateParams;
				if( IsSecondary ) {
					cp.ExStyle		|= 0x00000080;		// WS_EX_TOOLWINDOW
				}
				if( ShowWithoutActivation ) {
					cp.ExStyle		|= 0x08000000;		// WS_EX_NOACTIVATE
				}
				if( IsKeyboard ) {
					cp.ClassStyle	|= 0x00000200;		// CS_NOCLOSE
				}

				// Clear WS_CLIPSIBLINGS and WS_CLIPCHILDREN
				cp.Style &= ~0x06000000;
				//
				return cp;
			}
		} 

		//
		//
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			//
			// Create the native window object
			_thisWnd.Handle = Handle;
		}

		//
		//
		protected override bool ShowWithoutActivation
		{
			// Keyboard windows and non-interactive secondary displays are shown and clicked
			// without taking focus.
			get { return IsKeyboard || (IsSecondary && !Globals.Settings.userInterface.allowSecondaryDisplayInteraction); }
		}

		//
		//
		public new void Show()
		{
			// Before the handle exists, base.Show is used. It also honours the
			// ShowWithoutActivation override.
			if( ShowWithoutActivation && Created ) {
				_thisWnd.ShowNoActivate();
				return;
			}
			//
			base.Show();
		}

		//
		//
		public void AddBrowserTab(String url)
		{
			AddBrowserTab(null, url, false, false);
		}
		//
		public IntPtr AddBrowserTab(String name, String url, bool asBackgroundTab=false, bool fromPopupCallback=false)
		{
			// The engine reads this static flag while the tab below creates its browser, so it
			// must be set first. A nested call would overwrite it, hence the throw.
			if( KioBrowserEngine._creatingBrowserFromOnPopup ) {
				throw new Exception("_creatingBrowserFromOnPopup is already set");
			}
			KioBrowserEngine._creatingBrowserFromOnPopup = fromPopupCallback;
			//
			var tab						= new KioBrowserTabPage("LOADING", name, url);
			TabControl.TabPages.Add(tab);
			if( !asBackgroundTab ) {
				TabControl.SelectedTab	= tab;
			}
			if( fromPopupCallback ) {
				KioBrowserEngine._creatingBrowserFromOnPopup = false;
			}
			//
			tab._CreateHandle();
			return tab.BrowserControl.Handle;
		}

		//
		//
		public IntPtr ShowPopup(String name, String url, int x, int y, int w, int h, KioBrowser.KioPopupFlags flags)
		{
			var popup				= new KioBrowserWnd(name, url, KioBrowserWndType.Popup, this);
			if( (flags & KioBrowser.KioPopupFlags.ShowToolbar)==0 ) {
				popup.NoToolbars	= true;
			}
			Globals.BrowserWndList.Add(popup);
			//
			var scrnArea		= Screen.FromControl(this).WorkingArea;
			// A negative x or y keeps this window's position, and a zero w or h keeps its size.
			// Only the right and bottom edges are clipped, against the working area's edges. Example:
			// x 1500 with width 800 on a 1920 px area at 0 gives right 2300, so the width drops by 380
			// to 420.
			var newBounds		= new Rectangle(x<0?Bounds.X:x, y<0?Bounds.Y:y, w==0?Bounds.Width:w, h==0?Bounds.Height:h);
			var diff			= newBounds.Right-scrnArea.Right;
			if( diff>0 ) {
				newBounds.Width -= diff;
			}
			diff				= newBounds.Bottom-scrnArea.Bottom;
			if( diff>0 ) {
				newBounds.Height-= diff;
			}
			popup.Bounds		= newBounds;
			//
			if( Globals.Settings.userInterface.showTaskbar ) {
				popup.Show();
			}
			else {
				popup.Show(Globals.MainBrowserWnd);
			}
			// The popup is not the main window, so Show runs its OnLoad, which adds tab 0
			// synchronously. Show must therefore come before this read.
			return new IntPtr(popup.TabControl[0].BrowserControl.Handle.ToInt64());
		}

		//
		//
		protected override void OnLoad(EventArgs e)
		{
			if( DesignMode ) {
				base.OnLoad(e);
				return;
			}
			//
			OS_Win.SetProp(Handle, "KioBrowserWnd", (IntPtr) ((int)WndType|1));
			//
			// Set initial docked controls
			CreateDockedElements();
			//
			// Size things
			DoLayout();
			//
			// If this is the main window HWND, do some main stuff
			if( IsMainWnd ) {
				//
				// Call Load() on various static classes
				UserSession.Load();
				UserInterface.Load();
				DialogBlocking.Load();
				//
				// Add poll handlers
				OneSecondPolls.Add(PostPollDialogBlocking, PollableList.Priority.High);
				OneSecondPolls.Add(Globals.ServiceCommHelper.DoHBIfNeeded, PollableList.Priority.High);
				//
				_oneSecondTimer.Interval			= 1000;
				_oneSecondTimer.Tick				+= OnOneSecondTimer;
				_oneSecondTimer.Enabled				= true;
				//
				if( (Globals.Settings.browser.enginePollMs>0) && (Globals.Settings.browser.enginePollMs<1000)) {
					_enginePollTimer.Interval		= Globals.Settings.browser.enginePollMs;
					_enginePollTimer.Tick			+= OnEnginePollTimer;
					_enginePollTimer.Enabled		= true;
				}

				//
				// Start all the browsers.
                WaitCallback asyncWork = (state) => {
                    KWLSHelper.Init();
                    AutoStartManager.Init();
                    KWServer.Init(null);

                    if (!KioApp.Exiting) {
                        Invoke(new Action(AsyncLoadComplete));
                    }
                };
                ThreadPool.QueueUserWorkItem(asyncWork, null);
			}
			else {
				AddBrowserTab(_initialName, _initialUrl);
				_initialName = _initialUrl = null;
			}
			//
			base.OnLoad(e);
			//
			CheckHideMouseCursor();
		}

        private void AsyncLoadComplete()
        {
            // Exiting is checked again because it may have changed while the worker was still
            // running.
            if (KioApp.Exiting) {
                return;
            }

            AddBrowserTab(_initialName, _initialUrl);
            _initialName = _initialUrl = null;

            // The normal-priority polls start only after the first tab exists. The high-priority
            // ones were added in OnLoad.
            OneSecondPolls.Add(KioApp.Poll, PollableList.Priority.Normal);
            OneSecondPolls.Add(Poll, PollableList.Priority.Normal);
            OneSecondPolls.Add(UserSession.Poll, PollableList.Priority.Normal);
            OneSecondPolls.Add(UserInterface.Poll, PollableList.Priority.Normal);
            OneSecondPolls.Add(General.Poll, PollableList.Priority.Normal);
            OneSecondPolls.Add(SessionAppComm.Poll, PollableList.Priority.Normal);
            OneSecondPolls.Add(KioVidyo.Poll, PollableList.Priority.Normal);
            KioDevice.Init();
            AddinManager.Load();
        }

		//
		//
		public bool AreAllBrowsersReady()
		{
			// Once true this returns early, so the default-page load below happens only once.
			if( _allBrowsersReady ) {
				return true;
			}
			//
			foreach( var wnd in Globals.BrowserWndList ) {
				if( IsMainWnd && wnd!=this && !wnd.AreAllBrowsersReady() ) {
					return false;
				}
			}
			_allBrowsersReady = true;
			//
			// Check if any docked browsers are loading
			if( DockedElements.Length>0 ) {
				//
				foreach( var elem in DockedElements ) {
					if( elem.IsBrowser ) {
						// Docked toolbars must also have had their first document ready. Other
						// docked browsers only need a main frame.
						if( ((KioDockedBrowser)elem).BrowserControl.Browser.MainFrame==null ||
							(elem.IsToolbar && !((KioDockedBrowser)elem).BrowserControl.Browser.WasFirstDocumentReady )
						){
							_allBrowsersReady = false;
							return false;
						}
					}
				}
			}

			//
			// Load the default page in non-interactive secondary display windows
			if( IsMainWnd ) {
				foreach( var wnd in Globals.BrowserWndList ) {
					if( wnd.IsSecondary && !Globals.Settings.userInterface.allowSecondaryDisplayInteraction ) {
						wnd.ActiveBrowser.MainFrame.LoadUrl(wnd.ActiveBrowser.GetDefaultPage());
					}
				}
			}
			//
			return _allBrowsersReady;
		}

		//
		//
		private void OnOneSecondTimer(object sender, EventArgs e)
		{
			if( KioApp.Exiting ) {
				Close();
				return;
			}
			//
			OneSecondPolls.Poll();
		}

		//
		//
		private void OnEnginePollTimer(object sender, EventArgs e)
		{
		}

		//
		//
		private uint	_lastInputTimeVal			= uint.MaxValue;
		private void Poll()
		{
			//
			// Check if inactivity is enabled and we need to investigate inactivity.  If disabled, the session is always active
			if( Globals.Settings.userSession.inactivityMode != Shared.KioSettings.UserSession.InactivityModes.Disabled ) {
				//
				// If this KB is in a call, always reset the inactivity timer
				if( KioBrironoCF.IsCallActive() ) {
					Utils.NudgeMouse(0, 1);
				}

				//
				// Check last input time
				var newTime = OS_Win.GetLastInputTimeVal();
				//
				if( _lastInputTimeVal!=newTime ) {
					_lastInputTimeVal = newTime;
					UserSession.Begin(false);
				}
			}

			//
			// Check message notify
			if( MessageNotifyWnd!=null ) {
				MessageNotifyWnd.Poll();
			}

			//
			// Check mouse cursor
			CheckHideMouseCursor();
		}

		//
		//
		private void PostPollDialogBlocking()
		{
			OS_Win.PostMessage(DialogBlocking._threadMsgHwnd, 8811u, IntPtr.Zero, IntPtr.Zero);
		}

		//
		//
		public void CheckHideMouseCursor()
		{
			if( IsSecondary ) return;

			//
			if( !UserSession.Active || Globals.Settings.userInterface.hideMouseCursor) {
				// The cursor is forced visible while the exit dialog is showing, even when hiding
				// is configured.
				if( Globals.ExitDialogShowing==null) {
					OS_Win.CursorVisible = false;
					return;
				}
			}
			OS_Win.CursorVisible = true;
		}

		//
		//
		private bool CanCreateDockedElement(DockedUIElement set)
		{
			//
			// Check if it can be created in this window
			// Main form needs location bit one
			if( IsMainWnd && (set.showLocation & DockedUIElement.ShowLocation.Main)==0 ) {
				return false;
			}
			// Popup form needs location bit two
			if( IsPopup && (set.showLocation & DockedUIElement.ShowLocation.Popups)==0 ) {
				return false;
			}

			//
			// If toolbar, check settings how they want to use toolbars
			if( NoToolbars && set.IsToolbar ) {
				return false;
			}

			//
			// Check if its for this display.
			if( set.displayNumber!=SystemDisplayNumber && set.displayNumber!=-1 ) {
				return false;
			}

			//
			// Keyboard windows and media capture windows do not get docked elements
			if( IsKeyboard || IsMediaCaptureWindow || IsDriveBrowserWindow) {
				return false;
			}
			//
			return true;
		}

		//
		//
		private void CreateDockedElements()
		{
			//
			// Create the message control member (on main yes, on popup no)
			if( IsMainWnd ) {
				MessageControl = new KioMessageControl();
				MessageControl.Visible = false;
				//
				Controls.Add(MessageControl);
			}

			//
			var uiSettings = Globals.Settings.userInterface;
			//
			// Create an empty list if none is set
			if( uiSettings.dockedUIElements==null ) {
				// An empty array rather than null, so layout and closing can iterate it.
				uiSettings.dockedUIElements = new KWObservableCollection<DockedUIElement>();
				DockedElements = new KioDockedElement[0];
				return;
			}

			//
			//
			// First remove any enteries in the list that are not set
			int		ix;
			int		cnt;
			//
			cnt						= 0;
			// Null entries are purged backwards so RemoveAt does not skip any. This first pass
			// only counts, to size the array. The second pass must use the same test so the count
			// matches.
			for( ix=uiSettings.dockedUIElements.Count-1; ix>=0; --ix ) {
				var set				= uiSettings.dockedUIElements[ix];
				if( set==null ) {
					uiSettings.dockedUIElements.RemoveAt(ix);
					continue;
				}
				//
				if( CanCreateDockedElement(set) ) {
					cnt = cnt + 1;
				}
			}

			//
			// Resize decked elements array
			DockedElements			= new KioDockedElement[cnt];

			//
			// Now go through remaining and set them
			cnt						= 0;
			for( ix=0; ix<uiSettings.dockedUIElements.Count; ++ix ) {
				var set				= uiSettings.dockedUIElements[ix];
				//
				if( CanCreateDockedElement(set) ) {
					var elem		= DockedElements[cnt] = KioDockedElement.CreateFromSetting(set);
					elem.Overlap	= set.overlap;
					//
					elem.Enabled	= set.elementType!=DockedUIElement.ElementTypes.DockedPdfViewer && ((DockedUIBrowser)set).allowInteraction;
					Controls.Add(elem);
					//
					// Hide now if its not supposed to show yet.
					if( !elem.CanShow() ) {
						elem.Hide();
					}
					//
					++cnt;
				}
			}
		}

		//
		protected override void OnGotFocus(EventArgs e)
		{
			// Focus goes to the browser only once its main frame exists. Before that the form
			// keeps it.
			if( ActiveBrowser!=null && ActiveBrowser.MainFrame!=null ) {
				ActiveBrowser.Focus();
			}
			else {
				base.OnGotFocus(e);
			}
		}

		//
		protected override void OnActivated(EventArgs e)
		{
			// No-activate windows hand activation back to the active browser window. They never
			// become Globals.ActiveBrowserWnd themselves.
			if( ShowWithoutActivation ) {
				//
				// Do not set focus here, focus the main browser instead.
				if( Globals.ActiveBrowserWnd!=null ) {
					Globals.ActiveBrowserWnd.Activate();
				}
				return;
			}
			//
			base.OnActivated(e);
			//
			// Set active browser window to this one
			Globals.ActiveBrowserWnd	= this;
			//
			// Check if we need to go active
			UserSession.SetTimeoutByUrl(this);
		}

		//
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			DoLayout();
		}

		//
		//
		internal void DoLayout()
		{
			//
			// If we have a taskbar, let it do its thing
			if( IsMainWnd && UserInterface.Taskbar!=null ) {
				UserInterface.Taskbar.DoLayout();
			}

			//
			// If we have no docked elements, stop here
			if( DockedElements==null ) {
				// DockedElements stays null until OnLoad creates it, but resizes during
				// InitializeComponent already call here.
				return;
			}
			//
			// Get client area
			var client			= ClientRectangle;

			//
			// If keyboard window, do its own thing
			if( IsKeyboard) {
				//
				if( !Globals.Settings.userInterface.virtualKeyboardIsFloating ) {
					// If we are showing this keyboard window as a border-less window, just center it with its width
					double vkw	= Globals.Settings.userInterface.virtualKeyboardWidth;
					// Percent width example: 50 on a 1200 px client gives 600, centred at x 300.
					// Any value is capped at the client width.
					if( Globals.Settings.userInterface.vkWidthUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ) {
						vkw		= client.Width * vkw / 100.0;
					}
					if( vkw>client.Width )
						vkw		= client.Width;
					//
					TabControl.Bounds = new Rectangle((int)(client.Width/2-(vkw)/2.0), 0, (int)vkw, client.Height);
				}
				else {
					TabControl.Size = ClientSize;
				}
				//
				return;
			}
			//
			// If showing a message, move that
			if( MessageControl!=null && MessageControl.Visible ) {
				// The message strip takes the bottom 80 px before any docking is computed.
				MessageControl.Bounds = new Rectangle(0, client.Height-80, client.Width, 80);
				client.Height	-= MessageControl.Height;
			}

			//
			// Iterate docked elements, and compute the sizes for each based on all the values
			SuspendLayout();
			double clientLeft	= client.X;
			double clientTop	= client.Y;
			double clientWidth	= client.Width;
			double clientHeight = client.Height;
			//
			double left			= 0;		// to left of docked element
			double top			= 0;		// current top of docked element
			double width		= 0;		// width of current docked element
			double height		= 0;		//
			//
			double topRemainderWidth = 0.0, topHeightUsed = 0.0;
			//
			double bottomRemainderWidth = 0.0, bottomHeightUsed = 0.0;
			//
			double leftWidthUsed = 0.0, leftRemainderHeight = 0.0;
			//
			double offsetX = 0.0, offsetY = 0.0;
			//
			double leftOverlap = 0.0, rightOverlap = 0.0, topOverlap = 0.0, bottomOverlap = 0.0;
			KioDockedElement leftElem = null, rightElem = null, topElem = null, bottomElem = null;
			//
			for( int ix=0; ix<DockedElements.Length; ++ix ) {
				var elem		= DockedElements[ix];
				var set			= elem.Settings;
				//
				if( !elem.Visible ) {
					continue;
				}
				//
				// Tell if we need to hide the scroll bars
				if( elem.IsBrowser && ((KioDockedBrowser)elem).BrowserControl.Browser!=null ) {
					((KioDockedBrowser)elem).BrowserControl.Browser.HideMainScrollbars = ((DockedUIBrowser)set).hideMainScrollbars;
				}
				//
				double l		= set.x.Bool ? set.x.Value : -1.0;
				double t		= set.y.Bool ? set.y.Value : -1.0;
				double w		= set.w.Bool ? set.w.Value : -1.0;
				double h		= set.h.Bool ? set.h.Value : -1.0;
				//
				switch( set.dock ) {
				case DockedUIElement.DockedStates.Top:
					// A Top or Bottom dock always needs a height, so a missing one is switched on
					// and read from the setting's own value.
					if( !set.h.Bool ) {
						set.h.Bool	= true;
						h			= (double)set.h;
					}
					topOverlap		= set.overlap;
					if( set.x.Bool ) {
						if( l+w<=l+topRemainderWidth && ix > 0 && topElem!=null ) {
							//
							// Fit this window by shifting it up this size
							clientTop	-= topElem.Height;
						}
						//
						left		= clientLeft+l;
						offsetX		= l;
						offsetY		+= h;
					}
					else {
						if( topRemainderWidth>0 && w<=topRemainderWidth && ix>0 && topElem!=null ) {
							//
							// Fit this window by shifting it up this size
							left	= topElem.Right;
							clientTop	-= topElem.Height;
						}
						else {
							left	= clientLeft;
						}

						//
						// If we have remainer height, subtract from position of left
						if( offsetY>=h ) {
							left	-= offsetX;
							offsetX	= 0.0;
							offsetY -= h;
						}
					}
					//
					if( h!=-1 && set.hUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ) {
						h			= Math.Floor(Utils.GetPercentOf(client.Height, h));
					}
					//
					if( set.w.Bool ) {
						//
						// This accounts for the percent / pixels values
						width		= Math.Floor(set.wUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ? Utils.GetPercentOf(client.Width, w) : w);
						//
						// This computes the width remaining to the right edge of the screen
						topRemainderWidth = Math.Floor(clientWidth - (left + width));
						// A one-pixel remainder is folded into this element, so 999 of 1000
						// becomes the full 1000, instead of leaving a sliver for the next element.
						if( topRemainderWidth==1 ) {
							++width;
							topRemainderWidth = 0;
						} else if( topRemainderWidth<0 ) {
							topRemainderWidth = 0;
						}
						//
						topHeightUsed += h;
					}
					else if( topRemainderWidth>0 && topHeightUsed>=h ) {
						//
						// Add remainder width to width, and clear remainder
						width		= topRemainderWidth;
						topRemainderWidth = 0;
						//
						// Clear out accumulated height
						topHeightUsed -= h;
					}
					else {
						width		= clientWidth-left;
					}
					//
					height			= h;
					top				= clientTop;
					clientTop		+= height;
					//
					topElem			= elem;
					break;
				//
				case DockedUIElement.DockedStates.Bottom:
					if( !set.h.Bool ) {
						set.h.Bool	= true;
						h			= (double)set.h;
					}
					bottomOverlap	= set.overlap;
					if( set.x.Bool ) {
						if( l+w<=l+bottomRemainderWidth && ix > 0 && bottomElem!=null ) {
							//
							// Fit this window by shifting it down this size
							clientHeight	+= bottomElem.Height;
						}
						//
						left		= clientLeft+l;
						leftWidthUsed	= l;
						leftRemainderHeight	+= h;
					}
					else {
						if( bottomRemainderWidth>0 && w<=bottomRemainderWidth && ix>0 && bottomElem!=null ) {
							//
							// Fit this window by shifting it down this size
							left	= bottomElem.Right;
							clientHeight	+= bottomElem.Height;
						}
						else {
							left	= clientLeft;
						}
						//
						// If we have remainer height, subtract from position of left
						if( leftRemainderHeight>=h ) {
							left	-= leftWidthUsed;
							leftWidthUsed	= 0.0;
							leftRemainderHeight -= h;
						}
					}
					//
					if( h!=-1 && set.hUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ) {
						h			= Math.Floor(Utils.GetPercentOf(client.Height, h));
					}
					//
					if( set.w.Bool ) {
						//
						// This accounts for the percent / pixels values
						width		= Math.Floor(set.wUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ? Utils.GetPercentOf(client.Width, w) : w);
						//
						// This computes the width remaining to the right edge of the screen
						bottomRemainderWidth	= Math.Floor(clientWidth - (left + width));
						if( bottomRemainderWidth==1 ) {
							++width;
							bottomRemainderWidth = 0;
						} else if( bottomRemainderWidth<0 ) {
							bottomRemainderWidth = 0;
						}
						//
						bottomHeightUsed	+= h;
					}
					else if( bottomRemainderWidth>0 && bottomHeightUsed>=h ) {
						//
						// Add remainder width to width, and clear remainder
						width		= bottomRemainderWidth;
						topRemainderWidth = 0;
						//
						// Clear out accumulated height
						bottomHeightUsed -= h;
					}
					else {
						width		= clientWidth-left;
					}
					//
					height			= h;
					top				= clientHeight - height;
					clientHeight	-= height;
					//
					bottomElem		= elem;
					break;
				//
				case DockedUIElement.DockedStates.Right:
					// A Right or Left dock always needs a width, so a missing one is switched on
					// and read from the setting's own value.
					if( !set.w.Bool ) {
						set.w.Bool	= true;
						w			= (double)set.w;
					}
					rightOverlap	= set.overlap;
					if( set.y.Bool ) {
						if( t+h<=t+bottomHeightUsed && ix > 0 && rightElem!=null ) {
							//
							// Fit this window by widening it this size
							clientWidth += rightElem.Width;
						}
						//
						top			= clientTop+t;
						topHeightUsed	= t;
						topRemainderWidth	+= w;
					}
					else {
						if( bottomHeightUsed>0 && h<=bottomHeightUsed && ix>0 && rightElem!=null ) {
							//
							// Fit this window by widening it this size
							top		= rightElem.Bottom;
							clientWidth += rightElem.Width;
						}
						else {
							top		= clientTop;
						}
						//
						// If we have remainer width, subtract from position of top
						if( topRemainderWidth>=w ) {
							top		-= topHeightUsed;
							topHeightUsed	= 0.0;
							topRemainderWidth -= w;
						}
					}
					//
					if( w!=-1 && set.wUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ) {
						w			= Math.Floor(Utils.GetPercentOf(client.Width, w));
					}
					//
					if( set.h.Bool ) {
						//
						// This accounts for the percent / pixels values
						height		= Math.Floor(set.hUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ? Utils.GetPercentOf(client.Height, h) : h);
						//
						// This computes the height remaining to the bottom edge of the screen
						bottomHeightUsed = Math.Floor(clientHeight - (top + height));
						if( bottomHeightUsed==1 ) {
							++height;
							bottomHeightUsed = 0;
						} else if( bottomHeightUsed<0 ) {
							bottomHeightUsed = 0;
						}
						//
						bottomRemainderWidth += w;
					}
					else if( bottomHeightUsed>0 && bottomRemainderWidth>=w ) {
						//
						// Add remainder height to height, and clear remainder
						height		= bottomHeightUsed;
						bottomHeightUsed = 0;
						//
						// Clear out accumulated width
						bottomRemainderWidth -= w;
					}
					else {
						height		= clientHeight-top;
					}
					//
					width			= w;
					left			= clientWidth - width;
					clientWidth		-= width;
					//
					rightElem		= elem;
					break;
				//
				case DockedUIElement.DockedStates.Left:
					if( !set.w.Bool ) {
						set.w.Bool	= true;
						w			= (double)set.w;
					}
					leftOverlap	= set.overlap;
					if( set.y.Bool ) {
						if( t+h<=t+leftRemainderHeight && ix > 0 && leftElem!=null ) {
							//
							// Fit this window by widening it this size
							clientLeft -= leftElem.Width;
						}
						//
						top			= clientTop+t;
						offsetY		= t;
						offsetX		+= w;
					}
					else {
						if( leftRemainderHeight>0 && h<=leftRemainderHeight && ix>0 && leftElem!=null ) {
							//
							// Fit this window by widening it this size
							top		= leftElem.Bottom;
							clientLeft -= leftElem.Width;
						}
						else {
							top		= clientTop;
						}
						//
						// If we have remainer width, subtract from position of top
						if( offsetX>=w ) {
							top		-= offsetY;
							offsetY	= 0.0;
							offsetX -= w;
						}
					}
					//
					if( w!=-1 && set.wUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ) {
						w			= Math.Floor(Utils.GetPercentOf(client.Width, w));
					}
					//
					if( set.h.Bool ) {
						//
						// This accounts for the percent / pixels values
						height		= Math.Floor(set.hUnitMeasureType==Utils.SizeUnit.UnitType.Percentage ? Utils.GetPercentOf(client.Height, h) : h);
						//
						// This computes the height remaining to the bottom edge of the screen
						leftRemainderHeight = Math.Floor(clientHeight - (top + height));
						if( leftRemainderHeight==1 ) {
							++height;
							leftRemainderHeight = 0;
						} else if( leftRemainderHeight<0 ) {
							leftRemainderHeight = 0;
						}
						//
						leftWidthUsed += w;
					}
					else if( leftRemainderHeight>0 && leftWidthUsed>=w ) {
						//
						// Add remainder height to height, and clear remainder
						height		= leftRemainderHeight;
						leftRemainderHeight = 0;
						//
						// Clear out accumulated width
						leftWidthUsed -= w;
					}
					else {
						height		= clientHeight-top;
					}
					//
					width			= w;
					left			= clientLeft;
					clientLeft		+= width;
					//
					leftElem		= elem;
					break;
				}

				//
				//
				elem.Bounds			= new Rectangle((int)left, (int)top, (int)width, (int)height);
			}

			//
			// The tab control fills the remaining client area
			TabControl.SendToBack();
			// The tab control fills what is left after docking. Here clientWidth and clientHeight
			// act as the right and bottom edges, not sizes, and each overlap pushes the tab area
			// back under its docked neighbour. Example: 1000 px wide, a 200 px left dock with 10
			// px overlap and a 150 px right dock give clientLeft 200 and clientWidth 850, so x is
			// 190 and width is 850-200+10 = 660.
			client				= new Rectangle((int)(clientLeft-leftOverlap), (int)(clientTop-topOverlap), (int)(clientWidth-clientLeft+leftOverlap+rightOverlap), (int)(clientHeight-clientTop+topOverlap+bottomOverlap));
			TabControl.Bounds	= client;
			//
			ResumeLayout();
		}

		//
		//
		internal void CloseDockedElements(bool force)
		{
			//
			// If we have docked elements, close each of them
			for( int ix=DockedElements.Length-1; ix>=0; --ix ) {
				var elem		= DockedElements[ix];
				if( elem.IsBrowser && ((KioDockedBrowser)elem).IsValid() )
				{
					((KioDockedBrowser)elem).BrowserControl.Browser._Close(force);
				}
				else {
					// Remove from array and dispose of it
					DockedElements	= Utils.RemoveFromArrayAt(DockedElements, ix);
					if( elem.IsBrowser ) {
						((KioDockedBrowser)elem).Dispose();
					}
					//
					// Garbage cleanup
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}
			}
		}

		//
		//
		internal void ShowNagScreen()
		{
			// Do not nag popups
			if (!IsPopup) {
				if (NagScreen == null) {
					NagScreen = new KioNagScreen();
					// Centres the nag screen on this window. Example: a 1000 px wide window at x 0
					// and a 400 px nag give startX 300.
					int	startX						= Location.X + Width/2-NagScreen.Width/2;
					int	startY						= Location.Y + Height/2-NagScreen.Height/2;
					NagScreen.Location				= new Point(startX, startY);

					NagScreen.Show();
				}
			}
		}

		//
		//
		internal void CloseNagScreen()
		{
			if (NagScreen != null) {
				NagScreen.allowClose = true;
				NagScreen.Close();
				NagScreen = null;
			}
		}

		//
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			//
			if( IsMainWnd && e.CloseReason==CloseReason.UserClosing && KioApp.ExitActionHandler(null)!=KioApp.ExitActionHandlerResult.Invalid ) {
				e.Cancel		= true;
				return;
			}
			//
			bool allowClosingActivities	= IsMainWnd || IsSecondary || IsKeyboard || KioApp.Exiting || e.CloseReason!=CloseReason.UserClosing;
			if( allowClosingActivities && IsMainWnd && !KioApp.Exiting ) {
				KioApp.Exit(false);
			}
			//
			//
			TabControl.CloseAllTabs(allowClosingActivities, true);
			// The window only closes once every tab and every docked element is gone. Otherwise
			// the close is cancelled below, and the one-second timer calls Close again while
			// KioApp.Exiting is set.
			if( TabControl.TabPages.Count==0 ) {
				IsClosing = true;
				CloseDockedElements(true);
				//
				//
				if( DockedElements.Length==0 ) {
					// The main window must be the last browser window left before it may close.
					if( !IsMainWnd || Globals.BrowserWndList.Count<=1 ) {
						base.OnFormClosing(e);
						//
						if( UserInterface._mediaCaptureBrowserWnd==this ) {
							UserInterface._mediaCaptureBrowserWnd	= null;
						}
						else if( UserInterface._driveBrowserBrowserWnd==this ) {
							UserInterface._driveBrowserBrowserWnd	= null;
						}
						//
						if( UserInterface._lastVkOwnerWnd==this ) {
							UserInterface._lastVkOwnerWnd			= null;
						}
						//
						return;
					}
				}
			}
			//
			// Not ready to close, cancel the close
			e.Cancel = true;
		}

		//
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			//
			for( int ix=0; ix<Globals.BrowserWndList.Count; ++ix ) {
				if( Globals.BrowserWndList[ix]==this ) {
					Globals.BrowserWndList.RemoveAt(ix);
					UserSession.RemoveAttractDisplay(this);
					break;
				}
			}
			//
			if( IsMainWnd || Globals.BrowserWndList.Count==0 ) {
				//
				if( _oneSecondTimer!=null ) {
					_oneSecondTimer.Stop();
					_oneSecondTimer = null;
				}
				//
				Application.Exit();
			}
			//
			base.OnFormClosed (e);
		}

		//
		// Handle custom window messages
		protected override void WndProc(ref Message m)
		{
			switch( (uint)m.Msg ) {
				//
				// Exit request
				case 8813:
					KioApp.ExitActionHandler(null);
				break;

				//
				// WM_DEVICECHANGE
				case 0x0219:
					// Every top-level window receives this broadcast, so only the main window
					// forwards it.
					if( IsMainWnd )
						KioDevice.OnDeviceChangeMsg(m.WParam, m.LParam);
				break;

				//
				// Message to kill the main form
				case 8814:
					KioApp.Exit(false);
				break;

				//
				// Message to disable Agent Protect during call
				case 8815:
					//
					if( Globals.SecurityDevice is LarcoMatUSBKeyboardSecurityDevice ) {
						LarcoMatUSBKeyboardSecurityDevice device = Globals.SecurityDevice as LarcoMatUSBKeyboardSecurityDevice;
						if( device!=null ) {
							// A nonzero WParam means the user is present.
							device.SetUserPresent(Convert.ToBoolean(m.WParam.ToInt32()));
						}
					}
				break;
			}
			//
			// Call base
			base.WndProc(ref m);
		}

		//
	    protected override void Dispose(bool disposing)
	    {
	        if (disposing && (components != null))
	        {
	            components.Dispose();
	        }
	        base.Dispose(disposing);
	    }

		//
		private void InitializeComponent()
		{
			SuspendLayout();
			AutoScaleDimensions		= new SizeF(6f, 13f);
			AutoScaleMode			= AutoScaleMode.Font;
			ClientSize				= new Size(866, 583);
			Name					= nameof(KioBrowserWnd);
			//
			ShowIcon				= false;
			//
			StartPosition			= FormStartPosition.Manual;
			ResumeLayout(false);
		}
	}
}
