using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Service;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    internal static class UserInterface
    {
        internal static KioBrowserWnd _vkBrowserWnd = null;               // A reusable browser to show the virtual keyboard
        internal static KioBrowserWnd _lastVkOwnerWnd = null;             // Last browser wnd to show the virtual keyboard
        internal static KioBrowserWnd _mediaCaptureBrowserWnd = null;     // A reusable browser to show the media capture UI
        internal static KioBrowserWnd _driveBrowserBrowserWnd = null;     // A reusable browser to show the media copy UI
        internal static KioBrowser _fileOpenDialogBrowser;    // The browser object that caused the dialog to show
        internal static IntPtr _fileOpenDialogCallback = IntPtr.Zero; // Internal callback pointer for the dialog
        internal static string _vkLang = null;              // Default virtual keyboard language
        internal static string _driveBrowserDownloadName = null;    // Download name the drive browser was opened for, if any

        // Reference time/process-uptime when virtual keyboardshould close
        static long _vkCloseTimeRef;    // process uptime ms 

        // Properties
        public static KioTaskbar Taskbar { get; internal set; }    // Taskbar for the app
        public static IntPtr TaskbarHwnd { get; private set; }    // winFormsTaskbar handle
        public static bool WasKeyboardAutoShown { get; private set; }      // Whether the virtual keyboard has been auto shown
        public static KioDesktopCover DesktopCover { get; private set; }
        public static KioDownloadMgrWnd DownloadMgrWnd { get; set; }                   // Shows download item thumbnails and progress

        // Create taskbar - KioTaskbar
        public static void CreateTaskbar()
        {
            // Taskbar - window handle
            Taskbar = new KioTaskbar();
            TaskbarHwnd = Taskbar.Handle;
        }

        // Client (platform)-level UI load initialization, window creation/display
        public static void Load()
        {
            if (Globals.Settings.userInterface.hideSystemTaskbar)
                HandleSystemTaskbars(true);

            // Desktop lockdown
            if (!Globals.Settings.security.noDesktopLockdown)
            {
                DesktopCover = new KioDesktopCover();
            }

            // Show taskbar
            Taskbar?.Show();

            // Move virtual keyboard out of the way, set working area
            FindKeyboard();
            UpdateWorkingArea();

            // Main browser window Size/position
            ShowAuto();

            // Create secondary displays, if any
            CreateSecondaryDisplays();

            // See if the virtual keyboard is needed
            if (Globals.Settings.userInterface.enableVirtualKeyboard == KioSettings.UserInterface.VirtualKeyboardType.HTML ||
                Globals.Settings.security.exitHandlerKeyboardType == KioSettings.UserInterface.VirtualKeyboardType.HTML)
            {
                _vkBrowserWnd = new KioBrowserWnd("DormeRo Virtual Keyboard", "about:blank", KioBrowserWndType.Keyboard);
                // It is placed off-screen at 1x1 so that starting it up in Poll never flashes on
                // the display; StartKeyboard sets its real bounds.
                _vkBrowserWnd.Bounds = new Rectangle(-100, -100, 1, 1);     // Out of the screen
            }

            // Add language text strings to the HTML virtual keyboard language collection
            for (int x = 0; x < Globals.Settings.userInterface.HtmlVirtKBSettings.Languages.Count; x++)
            {
                var setting = new KioSettings.UserInterface.HtmlVKSettings.LangSettingWithDisplay();
                setting.Language = Globals.Settings.userInterface.HtmlVirtKBSettings.Languages[x].Language;

                if (!String.IsNullOrEmpty(setting.Language))
                {
                    try
                    {
                        setting.Display = System.Globalization.CultureInfo.GetCultureInfo(setting.Language).DisplayName;
                    }
                    catch (Exception)
                    {
                        setting.Display = setting.Language;
                    }
                }
                Globals.Settings.userInterface.HtmlVirtKBSettings.Languages[x] = setting;
            }

            // Virtual keyboard language init (Client UI loaded)
            _vkLang = Globals.Settings.userInterface.HtmlVirtKBSettings.Languages[0].Language;
            if (_vkLang == null)
            {
                _vkLang = "";
            }

            // Floating overrides overContent 
            if (Globals.Settings.userInterface.virtualKeyboardIsFloating)
            {
                // A floating keyboard cannot reserve space, so content must always run under it;
                // DoLayout relies on this.
                Globals.Settings.userInterface.showVirtualKeyboardOverContent = true;
            }

            // Comm options load
            switch (Globals.Settings.communication.brironoCF.engineType)
            {
                // Only the configured communication engine is initialised; other values initialise
                // none.
                case KioSettings.Communication.BrironoCF.EngineType.Agora:
                    KioBrironoCF.Init();
                    break;

                case KioSettings.Communication.BrironoCF.EngineType.Vidyo:
                    KioVidyo.Init();
                    break;
            }
        }

        // Client (platform)-level UI on-exit closure
        public static void OnExit()
        {
            //
            // Shutdown from webpage - unhandle the system taskbar
            //
            HandleSystemTaskbars(false);

            // Close the virtual keyboard and browser wnd
            CloseKeyboard();

            if (_vkBrowserWnd != null)
            {
                _vkBrowserWnd.Close();
                _vkBrowserWnd = null;
            }

            if (_mediaCaptureBrowserWnd != null)
            {
                _mediaCaptureBrowserWnd.Close();
                _mediaCaptureBrowserWnd = null;
            }

            if (_driveBrowserBrowserWnd != null)
            {
                _driveBrowserBrowserWnd.Close();
                _driveBrowserBrowserWnd = null;
            }

            // Reset last focused node
            KioBrowser._lastFocusedNodeId = 0;
            KioBrowser._lastFocusedNodeFrame = null;
        }

        public static void OnExited()
        {
            KioBrowser._lastFocusedNodeFrame = null;
        }

        // Client (platform)-level UI continuing - called periodically
        public static void Poll()
        {
            //
            // Virtual keyboard close time: reference time is current process uptime time
            //
            if (_vkCloseTimeRef != 0 && Shared.Globals.GetProcUptimeMs() >= _vkCloseTimeRef)
            {
                CloseKeyboard();
            }

            else if (_vkBrowserWnd != null)
            {
                // The keyboard window is created in Load but is only registered and started on the
                // first poll. The show-then-hide forces its handle and browser to be created,
                // while it stays hidden off-screen.
                if (!_vkBrowserWnd.Created)
                {
                    // Newly created virtual keyboard window - add it and start it off hidden
                    Globals.BrowserWndList.Add(_vkBrowserWnd);

                    _vkBrowserWnd.Show();       // Show to start up
                    _vkBrowserWnd.Hide();
                }
            }

            // Desktop cover
            if (DesktopCover != null)
                DesktopCover.Poll();

            //
            // DownloadMgrWnd
            //
            if (DownloadMgrWnd != null)
                DownloadMgrWnd.Poll();
        }

        //
        // ShowAuto - show the browser window - fullscreen if taskbar disabled and not overriden by noDesktopLockdown - hide taskbar if any
        // otherwise, maximize it on the screen minus the taskbar
        // parms indicate amount to add/subtract to allow leeway for borders
        // xToAdd and wToSub should equal the left and right borders
        // yToAdd and hToSub should equal the top and bottom borders
        // Assumes Taskbar created already
        //
        public static void ShowAuto(bool causedByVK = false, int xToAdd = 0, int yToAdd = 0, int wToSub = 0, int hToSub = 0)
        {
            if (Globals.Settings.userInterface.showTaskbar)
            {
                ShowMaximized(causedByVK, xToAdd, yToAdd, wToSub, hToSub);
            }
            else
            {
                ShowFullscreen(xToAdd, yToAdd, wToSub, hToSub);
            }
        }

        //
        // ShowFullscreen - covering taskbar if any - draw no borders
        //
        public static void ShowFullscreen(int xToAdd = 0, int yToAdd = 0, int wToSub = 0, int hToSub = 0)
        {
            // But show maximized if noDesktopLockdown or forced
            if (Globals.Settings.security.noDesktopLockdown || Globals.Settings.userInterface.forceShowMainWindowChrome)
            {
                ShowMaximized(false, xToAdd, yToAdd, wToSub, hToSub);
                return;
            }

            Taskbar?.Hide();
            var wnd = Globals.MainBrowserWnd;

            //
            // Entire screen
            //
            var screenBounds = Screen.GetBounds(wnd);
            // Offsets shrink the full-screen rectangle so docked panels or the keyboard keep their
            // strip. Example: on 1920x1080 with hToSub 400, the window becomes 1920x680.
            screenBounds = new Rectangle(screenBounds.X + xToAdd, screenBounds.Y + yToAdd, screenBounds.Width - wToSub, screenBounds.Height - hToSub);

            // Fix maximized state first
            if (wnd.WindowState != FormWindowState.Normal)
                wnd.WindowState = FormWindowState.Normal;

            // No border style
            if (wnd.FormBorderStyle != FormBorderStyle.None)
                wnd.FormBorderStyle = FormBorderStyle.None;

            // Size and position - full screen
            if (wnd.Bounds != screenBounds)
                wnd.Bounds = screenBounds;
        }

        //
        // ShowMaximized - withOUT covering taskbar if any- draw sizeable borders (until CloseWindow called)
        //
        public static void ShowMaximized(bool causedByVK = false, int xToAdd = 0, int yToAdd = 0, int wToSub = 0, int hToSub = 0)
        {
            var wnd = Globals.MainBrowserWnd;

            Taskbar?.Show();

            //
            // Work area minus taskbar, if any, or entire screen
            //
            var workArea = GetWorkingArea();
            // The work area already excludes the app taskbar on its screen; the offsets then cut
            // out docked components.
            workArea = new Rectangle(workArea.X + xToAdd, workArea.Y + yToAdd, workArea.Width - wToSub, workArea.Height - hToSub);

            // Fix maximized state first
            if (wnd.WindowState != FormWindowState.Normal)
                wnd.WindowState = FormWindowState.Normal;

            // Border style
            if (Globals.Settings.security.noDesktopLockdown || Globals.Settings.userInterface.forceShowMainWindowChrome)
            {
                if (wnd.FormBorderStyle != FormBorderStyle.Sizable)
                    wnd.FormBorderStyle = FormBorderStyle.Sizable;
            }
            else
            {
                if (wnd.FormBorderStyle != FormBorderStyle.None)
                    wnd.FormBorderStyle = FormBorderStyle.None;
            }

            // Size and position - space taskbar and desktop use
            if (wnd.Bounds != workArea)
                wnd.Bounds = workArea;
        }

        //
        // Hide or show the OS taskbar windows while the exe is running with the DormeRo taskbar
        //
        static bool _HandleSystemTaskbarsCallback(IntPtr h, IntPtr lp)
        {
            var win = new KioNativeWnd();
            // Only the first 24 characters of the class name are read, which is enough for the
            // tray class names compared below.
            string sClassName = OS_Win.GetClassName(h, 24);

            // Captioned
            if (sClassName == "Shell_TrayWnd" || sClassName == "Shell_SecondaryTrayWnd")
            {
                win.Handle = h;
            }
            else if (sClassName == "Start" || sClassName== "Button")
            {
                if (OS_Win.GetWindowText(h, 6)== "Start")
                    win.Handle = h;
            }

            // Hide/show
            if (win.IsSet())
            {
                if(lp == (IntPtr)1)     // hide
                    win.Hide();
                else
                    win.ShowNoActivate();
            }

            // Returning true continues enumeration, so every tray on every display is handled.
            return true;
        }

        //
        // Hide or show the OS taskbars
        //
        static void HandleSystemTaskbars(bool hide)
        {
            // The hide flag travels in the enumeration parameter: 1 means hide and 0 means show.
            OS_Win.EnumWindows(_HandleSystemTaskbarsCallback, (IntPtr)(hide ? 1 : 0));
        }

        //
        // StartKeyboard - start or show the virtual keyboard, moving it as necessary
        //
        public static void StartKeyboard(KioBrowserWnd wnd = null, KioSettings.UserInterface.VirtualKeyboardType vkType = KioSettings.UserInterface.VirtualKeyboardType.Default, string url = "", string elTagName = "", string elId = "", string elName = "", string elType = "", bool forceNav = false)
        {
            // When secondary-display interaction is off, the keyboard always belongs to the main
            // window, whatever window asked.
            if (wnd == null || !Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
            {
                wnd = Globals.MainBrowserWnd;
            }

            // Default - use keyboard type from settings
            if (vkType == KioSettings.UserInterface.VirtualKeyboardType.Default)
            {
                vkType = Globals.Settings.userInterface.enableVirtualKeyboard;
                if (vkType == KioSettings.UserInterface.VirtualKeyboardType.None)
                    return;    // Virtual keyboard call disabled
            }

            // If no focused element, null the last focused node information
            if (elTagName.Length == 0)
            {
                KioBrowser._lastFocusedNodeId = 0;
                KioBrowser._lastFocusedNodeFrame = null;
            }

            //
            // Determine whether virtual keyboard is showing already and check for swapping of keyboard type
            //
            bool wasShowing = IsKeyboardShowing();
            // "Auto shown" sticks once set. It otherwise becomes true only when the keyboard was
            // hidden and an element was focused, so an explicit open without an element can be
            // closed only by a non-conditional CloseKeyboard.
            bool autoShown = WasKeyboardAutoShown || (!wasShowing && elTagName.Length > 0);

            // Causes swap out of active virtual keyboard
            _vkCloseTimeRef = 0;   // Cancel any hiding in progress

            KioSettings.UserInterface.VirtualKeyboardType currVkType = GetKeyboardShowingType();
            if (currVkType != KioSettings.UserInterface.VirtualKeyboardType.None)
            {
                // A different keyboard type being shown is closed first, so only one keyboard is
                // ever shown at a time.
                if (currVkType != vkType)
                    CloseKeyboard();
            }

            try
            {
                //
                // Track the keyboard browser window
                //
                _vkWnd.Handle = _vkBrowserWnd.Handle;

                // If not showing yet => setup position and size
                if (!wasShowing || !Globals.Settings.userInterface.virtualKeyboardIsFloating)
                {
                    var screen = Screen.FromControl(wnd);
                    Rectangle wndBounds = UserInterface.GetWorkingArea(wnd);

                    // Size according to percent-size keyboard configuration
                    double vkWidth = Globals.Settings.userInterface.virtualKeyboardWidth;
                    double vkHeight = Globals.Settings.userInterface.virtualKeyboardHeight;

                    if (Globals.Settings.userInterface.vkWidthUnitMeasureType == Utils.SizeUnit.UnitType.Percentage)
                    {
                        // Percentage sizes are taken from the work area. Example: a 1920x1040 work
                        // area with 100% width and 40% height gives 1920x416, placed with its
                        // bottom at the work-area bottom.
                        vkWidth = (wndBounds.Width * vkWidth) / 100;
                    }
                    if (Globals.Settings.userInterface.vkHeightUnitMeasureType == Utils.SizeUnit.UnitType.Percentage)
                    {
                        vkHeight = (wndBounds.Height * vkHeight) / 100;
                    }

                    // Centered horizontally on display screen, at the bottom vertically
                    int boundsX = wndBounds.X + (int)((wndBounds.Width / 2) - (vkWidth / 2));
                    int boundsY = wndBounds.Y + ((int)(wndBounds.Height - vkHeight));

                    // Always positioned at bottom of desktop/top of taskbar
                    if (!Globals.Settings.userInterface.virtualKeyboardIsFloating)
                    {
                        _vkBrowserWnd.Bounds = new Rectangle(wndBounds.X, boundsY, wndBounds.Width, (int)vkHeight);
                    }
                    else
                    {
                        // Floating window, on top of the desktop/taskbar
                        int vkHalfWidth = (int)vkWidth / 2;
                        int vkHalfHeight = (int)vkHeight / 2;

                        // Keep center on center, and add offset
                        boundsX += vkHalfWidth + (int)Globals.Settings.userInterface.vkFloatingOffset.GetPixelWidth(wndBounds.Width);
                        boundsY += vkHalfHeight + (int)Globals.Settings.userInterface.vkFloatingOffset.GetPixelHeight(wndBounds.Height);

                        _vkBrowserWnd.Bounds = new Rectangle(boundsX - vkHalfWidth, boundsY - vkHalfHeight, (int)vkWidth, (int)vkHeight);
                    }

                    // Re-layout client - causes wnd position recalc, now that VK is shown
                    if (KioBrironoCF.MainWnd?.Visible == true)
                        KioBrironoCF.MainWnd.DoLayout();
                    else
                        DoLayout();     // Client kbd presented - call re-layout
                }

                //
                // Configure parms for virtual KB url
                //
                string hash;
                url = BuildKeyboardUrl(url, elTagName, elId, elName, elType, out hash);

                // When the element changed, load new url, else just inject hash change to prevent KB reload
                if (forceNav || _vkBrowserWnd.ActiveBrowser.MainFrame.IsUrlBlank())
                    _vkBrowserWnd.ActiveBrowser.MainFrame.LoadUrl(url);
                else
                    _vkBrowserWnd.ActiveBrowser.MainFrame.InjectJavaScript("window.location.hash='" + EscapeJsString(hash) + "'");

                // Show when needed
                if (!_vkBrowserWnd.Visible)
                {
                    _vkBrowserWnd.Show();
                }

                WasKeyboardAutoShown = autoShown;
                _lastVkOwnerWnd = wnd;

                // Reset scrolling area and focus down in client area, if within the scrollable area, since keyboard moved up it will slide
                // Resetting the focus to the last focused element forces the scroll to happen now that the virtual keyboard has Open class
                if (!wasShowing && KioBrowser._lastFocusedNodeId != 0)
                    KioBrowser._lastFocusedNodeFrame.InjectJavaScript("setTimeout(function(){document.querySelector('[kionodeid=\"" + KioBrowser._lastFocusedNodeId + "\"]').focus()},300)");
            }
            catch (Exception xc)
            {
                Log.Err("Could not start virtual keyboard.  " + xc.Message);
            }
        }

        // Local to StartKeyboard - encode text for use inside a single- or double-quoted JavaScript string literal
        static string EscapeJsString(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c < 0x20 || c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        // Local to StartKeyboard - set up parms for virtual KB call, including url replacements
        static string BuildKeyboardUrl(string url, string elTagName, string elId, string elName, string elType, out string hash)
        {
            // HTML
            if (String.IsNullOrWhiteSpace(url))
            {
                url = Globals.Settings.userInterface.HtmlVirtKBSettings.Url;
            }

            // Default Keyboard URL
            if (url == Shared.Globals.DefaultKeyboardItemString)
            {
                url = new Uri(Shared.Globals.DefaultKeyboardDirectory + Shared.Globals.DefaultKeyboardFilename).AbsoluteUri;
            }
            // Material Keyboard URL
            else if (url == Shared.Globals.MaterialKeyboardItemString)
            {
                url = new Uri(Shared.Globals.DefaultKeyboardDirectory + Shared.Globals.MaterialKeyboardFilename).AbsoluteUri;
            }
            else
            {
                //
                // Process URL variables
                //
                url = Shared.Globals.UrlReplacement.DoUrlSubsitution(url);
            }

            // VK Language parm handling 
            if (_vkLang.Length != 0)
            {
                // The language is appended with ? or & depending on whether the URL already has a
                // query. The value is appended as given, without encoding.
                url += (url.IndexOf('?') == -1 ) ? '?' : '&';
                url += "language=" + _vkLang;
            }

            // Pass focused element's info as hash value to keyboard
            hash = "#/" + elType + '/' + elTagName + '/' + elId + '/' + elName;
            url += hash;
            return url;
        }

        //
        // IsKeyboardShowing - whether the DormeRo virtual keyboard is active
        //
        public static bool IsKeyboardShowing()
        {
            FindKeyboard();
            return _vkWnd.IsSet();
        }

        // Local - DormeRo virtual keyboard instance
        internal static KioNativeWnd _vkWnd = new KioNativeWnd();    // Virtual keyboard wndsys object

        // Local - find virtual keyboard and resets if needed - returns it or invalid value
        static KioNativeWnd FindKeyboard()
        {
            // The cached handle is valid only while the keyboard browser exists, is not disposed
            // and still owns the same handle. Otherwise the handle is cleared, so a recreated
            // window is never mistaken for the shown keyboard.
            if (_vkBrowserWnd != null && !_vkBrowserWnd.IsDisposed && _vkBrowserWnd.Handle == _vkWnd.Handle)
            {
                return _vkWnd;
            }

            _vkWnd.Handle = (IntPtr)0;
            return _vkWnd;
        }

        //
        // GetKeyboardShowingType - type of the virtual keyboard showing, if any
        //
        public static KioSettings.UserInterface.VirtualKeyboardType GetKeyboardShowingType()
        {
            if (!IsKeyboardShowing())
                return KioSettings.UserInterface.VirtualKeyboardType.None;

            if (_vkBrowserWnd?.Visible == true)
                return KioSettings.UserInterface.VirtualKeyboardType.HTML;

            return KioSettings.UserInterface.VirtualKeyboardType.None;    // Should never happen
        }

        //
        // CloseKeyboard - close the virtual keyboard - option to close only if autoshown - optional delayed time on the timer
        //
        public static void CloseKeyboard(bool onlyIfAutoShown = false, int delayCloseMs = 0)
        {
            // Close KioBrowserWnd
            if (IsKeyboardShowing())
            {
                // With onlyIfAutoShown, a keyboard the user opened explicitly stays open when
                // focus leaves a field.
                if (!onlyIfAutoShown || WasKeyboardAutoShown)
                {
                    // While the app is exiting, no delay is used, because Poll may not run again.
                    if (delayCloseMs > 0 && !KioApp.Exiting)
                    {
                        // Set the external timer which will execute the close
                        // But do nothing if one is already set
                        if (_vkCloseTimeRef == 0)
                            _vkCloseTimeRef = Shared.Globals.GetProcUptimeMs() + delayCloseMs;
                    }
                    else
                    {
                        // Close the keyboard window, or hide and blank the KioBrowserWnd if not
                        if (_vkBrowserWnd == null)
                        {
                            // When there is no keyboard browser, the handle is closed as an
                            // external window, with a 1000 ms value passed along.
                            SessionAppComm.CloseWindow(_vkWnd.Handle, 1000);
                        }
                        else
                        {
                            //
                            // Rather than Close, which might cause app to exit when the single browser wnd is closed, hide and reinit
                            //
                            if (!KioApp.Exiting)
                            {
                                // The window is hidden and blanked instead of closed, so it can be
                                // reused. A blank page also makes the next StartKeyboard do a full
                                // load instead of a hash change.
                                _vkBrowserWnd.Hide();
                                _vkBrowserWnd.ActiveBrowser.MainFrame.LoadBlank();
                            }
                        }

                        OnKeyboardClosed();
                    }
                }
            }
        }

        //
        // OnKeyboardClosed - stuff to do at an actual close
        //
        internal static void OnKeyboardClosed()
        {
            // Cleanup and re-layout happen only if the keyboard handle was set, so repeated close
            // calls do nothing.
            if (_vkWnd.IsSet())
            {
                _vkWnd.Unset();
                WasKeyboardAutoShown = false;
                _vkCloseTimeRef = 0;

                // Don't bother to re-layout if already exiting (keyboard only closed to exit app)
                if (KioApp.Exiting)
                    return;

                // Re-layout the visible client area - causes wnd position recalc, now that VK is hidden
                if (KioBrironoCF.MainWnd?.Visible == true)
                    KioBrironoCF.MainWnd.DoLayout();
                else
                    DoLayout();     // Client kbd hidden - call re-layout
            }
        }

        //
        // DoLayout - lay out the browser wnds which are visible considering parameters which affect them including virtual keyboard, ADSICF
        //
        internal static void DoLayout(bool causedByDockedComponent = true)
        {
            Rectangle vkBounds = new Rectangle();
            Rectangle brironoCFBounds = new Rectangle();

            // Get ancillary window bounds: VK and BRIRONO CF
            if (IsKeyboardShowing())
            {
                vkBounds = _vkWnd.GetBounds();
            }

            // Only dock-style show modes (OverlayContentDock and later enum values) reserve space.
            // Lower styles leave the panel bounds empty, so nothing ever intersects them.
            if (KioBrironoCF.MainWnd?.Visible == true && Globals.Settings.communication.brironoCF.windowShowStyle >= KioSettings.Communication.BrironoCF.WindowShowStyle.OverlayContentDock)
            {
                brironoCFBounds = KioBrironoCF.MainWnd.Bounds;
            }

            // Process each KioBrowsereWnd
            for (int i = 0; i < Globals.BrowserWndList.Count; i++)
            {
                var kbWnd = Globals.BrowserWndList[i];
                var screen = Screen.FromControl(kbWnd);
                // Keyboard windows are skipped, since they are what is being laid out around.
                // Minimized windows are skipped, so they are not restored by the bounds change.
                if (kbWnd.IsKeyboard || screen == null || kbWnd.WindowState == FormWindowState.Minimized)
                    continue;

                Rectangle workArea = UserInterface.GetWorkingArea(kbWnd);

                // Main wnd is handled in ShowAuto which covers those issues
                if (kbWnd.IsMainWnd)
                {
                    // This first call sets the main window's base bounds, before the offsets for
                    // this pass are worked out.
                    ShowAuto(causedByDockedComponent);
                }
                //
                // Secondary windows should update bounds but not size
                //
                else if (kbWnd.IsSecondary)
                {
                    // Secondary windows fill the full work area of their own display.
                    kbWnd.Bounds = workArea;
                }

                //
                // Subtract adsicf and keyboard from workarea, if they are showing
                //
                int xToAdd = 0;
                int yToAdd = 0;
                int wToSub = 0;
                int hToSub = 0;
                // Offsets are only applied when the docked panel actually overlaps this window, so
                // a window on another display keeps its full work area. Example: a 200px-high
                // panel docked with OverlayContentDockCenter shifts the top down by 200 and
                // shrinks the height by 200.
                if (brironoCFBounds.IntersectsWith(kbWnd.Bounds))
                {
                    switch (Globals.Settings.communication.brironoCF.windowShowStyle)
                    {
                        case KioSettings.Communication.BrironoCF.WindowShowStyle.OverlayContentDock:
                            hToSub += brironoCFBounds.Height;
                            break;

                        case KioSettings.Communication.BrironoCF.WindowShowStyle.OverlayContentDockCenter:
                            yToAdd += brironoCFBounds.Height;
                            hToSub += brironoCFBounds.Height;
                            break;

                        case KioSettings.Communication.BrironoCF.WindowShowStyle.OverlayContentLeft:
                            wToSub += brironoCFBounds.Width;
                            break;

                        case KioSettings.Communication.BrironoCF.WindowShowStyle.OverlayContentLeftCenter:
                            xToAdd += brironoCFBounds.Width;
                            wToSub += brironoCFBounds.Width;
                            break;
                    }
                }

                // The keyboard height is subtracted only when it overlaps this window and is not
                // allowed to cover content; a floating keyboard always covers content because Load
                // forces showVirtualKeyboardOverContent on.
                if (vkBounds.IntersectsWith(kbWnd.Bounds))
                {
                    if (!Globals.Settings.userInterface.showVirtualKeyboardOverContent)
                        hToSub += vkBounds.Height;
                }

                workArea = new Rectangle(workArea.X + xToAdd, workArea.Y + yToAdd, workArea.Width - wToSub, workArea.Height - hToSub);

                if (kbWnd.IsMainWnd)
                {
                    ShowAuto(causedByDockedComponent, xToAdd, yToAdd, wToSub, hToSub);
                }
                //
                // Secondary windows should update bounds but not size
                //
                else if (kbWnd.IsSecondary)
                {
                    kbWnd.Bounds = workArea;
                }
                //
                // Other windows should be forced to fit inside work area so that input boxes do not end at the very edge of a display
                //
                else
                {
                    Rectangle bounds = kbWnd.Bounds;

                    // Move far border in as needed
                    int boundsDelta = workArea.X - bounds.X;
                    if (boundsDelta > 0)       // Left
                        bounds.X += boundsDelta;

                    boundsDelta = workArea.Y - bounds.Y;
                    if (boundsDelta > 0)       // Top
                        bounds.Y += boundsDelta;

                    // If the window spills past the right edge, it is first moved left by as much
                    // as the room to its left allows, and only the remainder is taken off the
                    // width. Example: work area 0..1000, window X=100 width 1000 gives a delta of
                    // 100 and a move room of 100, so it becomes X=0 with width still 1000; at X=50
                    // width 1100 the remainder of 100 is cut from the width.
                    boundsDelta = bounds.Right - workArea.Right;
                    if (boundsDelta > 0)       // Right
                    {
                        int amtXWouldMove = bounds.X - workArea.X;
                        int remainingWilLMove = boundsDelta - amtXWouldMove;

                        if (remainingWilLMove > 0)
                        {
                            bounds.X = workArea.X;
                            bounds.Width -= remainingWilLMove;
                        }
                        else
                        {
                            bounds.X -= amtXWouldMove;
                        }
                    }

                    // This uses the same move-first-then-shrink rule as the right edge, applied
                    // vertically, so dialogs stay fully inside the area above the keyboard or
                    // panel.
                    boundsDelta = bounds.Bottom - workArea.Bottom;
                    if (boundsDelta > 0)       // Bottom
                    {
                        int amtYWouldMove = bounds.Y - workArea.Y;
                        int remainingWilLMove = boundsDelta - amtYWouldMove;

                        if (remainingWilLMove > 0)
                        {
                            bounds.Y = workArea.Y;
                            bounds.Height -= remainingWilLMove;
                        }
                        else
                        {
                            bounds.Y -= amtYWouldMove;
                        }
                    }

                    // Set altered bounds
                    if (kbWnd.Bounds != bounds)
                    {
                        if (kbWnd.WindowState != FormWindowState.Normal)
                            kbWnd.WindowState = FormWindowState.Normal;

                        kbWnd.Bounds = bounds;
                    }
                }
            }
        }

        //
        // Close native file open style window browserwnds if open (drive and media)
        //
        public static void CloseFileOpenWindows()
        {
            // Media capture window browserwnd
            CloseMediaCaptureWindow();

            // Drivebrowser window browserwnd
            CloseDriveBrowserWindow();
        }

        //
        // ShowMediaCaptureWindow - show media capture window browserwnd over sending KioBrowserWnd
        // Closes drive browser if open
        //
        public static void ShowMediaCaptureWindow(KioBrowser br, IntPtr callback)
        {
            // Only one file dialog window is open at a time. Closing the other one here also drops
            // its pending download-name link.
            CloseFileOpenWindows();

            _mediaCaptureBrowserWnd = new KioBrowserWnd("DormeRo Media Capture", new Uri(Shared.Globals.GetAssetFilePath("MediaCapture.html")).AbsoluteUri,
                KioBrowserWndType.MediaCapture);
            Globals.BrowserWndList.Add(_mediaCaptureBrowserWnd);

            _fileOpenDialogBrowser = br;
            _fileOpenDialogCallback = callback;

            // Position the browser window centered over target window, sized per settings, but never bigger than the screen size
            Rectangle workArea = UserInterface.GetWorkingArea(br.ParentWnd);
            Screen.FromControl(br.ParentWnd);

            // The configured size is capped at the work area, so the dialog never exceeds its
            // display.
            int w = Math.Min(Globals.Settings.userInterface.mediaCaptureSettings.windowSize.GetPixelWidth(workArea.Width), workArea.Width);
            int h = Math.Min(Globals.Settings.userInterface.mediaCaptureSettings.windowSize.GetPixelHeight(workArea.Height), workArea.Height);

            // The center is relative to the work area's X and Y, so the dialog stays on the
            // requesting window's display.
            int boundsX = workArea.X + (workArea.Width / 2) - (w / 2);
            int boundsY = workArea.Y + (workArea.Height / 2) - (h / 2);

            _mediaCaptureBrowserWnd.Bounds = new Rectangle(boundsX, boundsY, w, h);
            _mediaCaptureBrowserWnd.Show(br.ParentWnd);
        }

        //
        // CloseMediaCaptureWindow - normal close MediaCapture window, no pending dialog sendback and no refresh 
        //
        public static void CloseMediaCaptureWindow()
        {
            if (_mediaCaptureBrowserWnd != null)
            {
                _mediaCaptureBrowserWnd.Close();
                _mediaCaptureBrowserWnd = null;
            }
        }

        //
        // ShowDriveBrowserWindow - show drive Browser window browserwnd over sending KioBrowserWnd
        // Closes media capture if open
        //
        public static void ShowDriveBrowserWindow(KioBrowser br, IntPtr callback, bool pickDirMode = false, string downloadName = null)
        {
            CloseFileOpenWindows();

            // This is stored internally to be able to set copy folder info in download Mgr UI
            // (list item name must equal download name)
            _driveBrowserDownloadName = downloadName;

            _driveBrowserBrowserWnd = new KioBrowserWnd("DormeRo Drive Browser",
                new Uri(Shared.Globals.GetAssetFilePath("DriveBrowser.html")).AbsoluteUri + "?pickDirMode=" + (pickDirMode ? 1 : 0), KioBrowserWndType.DriveBrowser);
            Globals.BrowserWndList.Add(_driveBrowserBrowserWnd);

            _fileOpenDialogBrowser = br;
            _fileOpenDialogCallback = callback;

            // Position the browser window centered over target window, sized per settings, but never bigger than the screen size
            Rectangle workArea = UserInterface.GetWorkingArea(br.ParentWnd);
            Screen.FromControl(br.ParentWnd);

            int w = Math.Min(Globals.Settings.userInterface.driveBrowserSettings.windowSize.GetPixelWidth(workArea.Width), workArea.Width);
            int h = Math.Min(Globals.Settings.userInterface.driveBrowserSettings.windowSize.GetPixelHeight(workArea.Height), workArea.Height);

            int boundsX = workArea.X + (workArea.Width / 2) - (w / 2);
            int boundsY = workArea.Y + (workArea.Height / 2) - (h / 2);

            _driveBrowserBrowserWnd.Bounds = new Rectangle(boundsX, boundsY, w, h);
            _driveBrowserBrowserWnd.Show(br.ParentWnd);
        }

        //
        // CloseDriveBrowserWindow - normal close DriveBrowser window, no pending dialog sendback and no refresh 
        //
        public static void CloseDriveBrowserWindow()
        {
            if (_driveBrowserBrowserWnd != null)
            {
                _driveBrowserBrowserWnd.Close();
                _driveBrowserBrowserWnd = null;

                // Closing without a result clears the copy folder of the linked download item. The
                // name is kept if the item is not found.
                if (_driveBrowserDownloadName != null)
                {
                    // Update download manager list for driv
                    var downloadInfo = DownloadMgrWnd.FindDownloadInfo(_driveBrowserDownloadName);
                    if (downloadInfo != null)
                    {
                        downloadInfo.copyDir = null;
                        DownloadMgrWnd.UpdateDownload(_driveBrowserDownloadName, -1, 0, 0, (IntPtr)0);    // Force text update
                        _driveBrowserDownloadName = null;
                    }
                }
            }
        }

        //
        // DoFileOpenDialogResult - call before closing KioBrowserWnd if any file was selected, supplies a macro; If cancelled, filechosen null
        // Callback is to FilesSelected function in the HTML document
        //
        public static void DoFileOpenDialogResult(string filePath)
        {
            if (_fileOpenDialogBrowser != null)
            {
                // MainFrame removed when sending browser (main wnd) closed - reloading second browser, even mediacapture, often destroyed it
                if(_fileOpenDialogBrowser.IsValid())
                    KioBrowser.CAPI.FileOpenDialogResult_KioBrowser(_fileOpenDialogBrowser._p, filePath, _fileOpenDialogCallback);

                _fileOpenDialogBrowser = null;
                _fileOpenDialogCallback = IntPtr.Zero;

                if (_driveBrowserDownloadName != null)
                {
                    // Update download manager list for driv
                    var downloadInfo = DownloadMgrWnd.FindDownloadInfo(_driveBrowserDownloadName);
                    if (downloadInfo != null)
                    {
                        // A null filePath, meaning cancelled, also clears the copy folder.
                        downloadInfo.copyDir = filePath;
                        DownloadMgrWnd.UpdateDownload(_driveBrowserDownloadName, -1, 0, 0, (IntPtr)0);    // Force text update
                        _driveBrowserDownloadName = null;
                    }
                }
            }

        }

        //
        // GetWorkingArea - working area of the browser window's screen - if none chosen for parm, main browser is used
        //
        public static Rectangle GetWorkingArea(KioBrowserWnd wnd = null)
        {
            if (wnd == null)
                wnd = Globals.MainBrowserWnd;

            Rectangle workArea;
            var screen = Screen.FromControl(wnd);

            //
            // Desktop lockdown - get the screen's working area, plus consider whether taskbar is present - taskbar reduces working area
            //
            if (Globals.Settings.security.noDesktopLockdown)
            {
                workArea = screen.WorkingArea;
            }
            else
            {
                // In lockdown, the whole screen is used minus the app taskbar height when the
                // taskbar is on the same screen. The system taskbar is ignored because it may be
                // hidden.
                workArea = screen.Bounds;
                if (Taskbar != null)
                {
                    // Reduce working area by taskbar, if any on the target screen
                    if (Screen.FromControl(Taskbar).Bounds == screen.Bounds)
                        workArea.Height -= Taskbar.Height;
                }
            }

            return workArea;
        }

        //
        // Use SystemParameterIfnof for setting OS working area for other maximized windows to fit within if windows taskbar is hidden
        //
        public static unsafe bool UpdateWorkingArea()
        {
            //
            // Only needed with our taskbar when the system taskbar is hidden
            //
            if (Taskbar == null || !Globals.Settings.userInterface.hideSystemTaskbar)
                return false;

            //
            // Get working area - noDesktopLockdown case will just return the whole display
            //
            Size size = UserInterface.GetWorkingArea().Size;
            // A zero or negative height means there is no usable area, so the OS work area is left
            // unchanged.
            if (size.Height <= 0)
                return false;

            // Poke it in!
            const uint SPI_SETWORKAREA = 0x002F;
            // The OS work area is set to start at 0,0 with the main window's work-area size, so
            // other maximized windows stop above the app taskbar.
            OS_Win.RECT rc = default(OS_Win.RECT);
            rc.l = 0;
            rc.t = 0;
            rc.r = size.Width;
            rc.b = size.Height;

            bool r = OS_Win.SystemParametersInfo((OS_Win.SystemParametersInfoConstants)SPI_SETWORKAREA, 0, (IntPtr)(&rc), 0);

            if (!r)
                Log.Err("SystemParametersInfo to set working area failed, err " + Marshal.GetLastWin32Error());

            return r;
        }

        //
        // CreateSecondaryDisplays - add second+ displays by creating KioBrowserWnd objects
        //
        public static void CreateSecondaryDisplays()
        {
            // Find non-primary screen with no browser attached, based on adding attractDisplays
            // systemDisplayNumber=0 equals main browser
            int attractDisplay = 1;       // Next available attract display
            // Display numbers start at 2 and increase only for screens that get a window.
            int systemDisplayNumber = 2;  // Start with primary=1, and secondary=2
            foreach (var s in Screen.AllScreens)
            {
                // Index 0 of attractDisplays belongs to the main browser, so secondary displays
                // use entries from 1 on, and any displays beyond the configured list are left
                // without a window.
                if (attractDisplay >= Globals.Settings.userSession.attractDisplays.Count)
                    break;

                if (!s.Primary)
                {
                    var ad = Globals.Settings.userSession.attractDisplays[attractDisplay];

                    // Create new winforms browser window object for attract loops or passively-interactive second displays
                    // If no attract Loop set, use the start page - non-interactive
                    var wnd = new KioBrowserWnd("DormeRoPlatformSecondary" + attractDisplay, 
                        ad.attractScreens.Count > 0 && !Globals.Settings.userInterface.allowSecondaryDisplayInteraction ? ad.attractScreens[0].url : ad.startPage,
                        KioBrowserWndType.Secondary,
                        null, ad);

                    // Non-interactive (attract) uses the attract optic zoom, if set
                    if (!Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
                    {
                        // An unset attract zoom falls back to 100.
                        ad.opticZoom = ad.attractOpticZoom.Bool ? (double)ad.attractOpticZoom : 100d;
                    }

                    // Add to KioBrowserWnd list
                    Globals.BrowserWndList.Add(wnd);
                    UserSession.AddAttractDisplay(wnd, ad);

                    // Make sure all start in normal state
                    if (wnd.WindowState != FormWindowState.Normal)
                        wnd.WindowState = FormWindowState.Normal;

                    // No border style
                    if (wnd.FormBorderStyle != FormBorderStyle.None)
                        wnd.FormBorderStyle = FormBorderStyle.None;

                    wnd.ShowInTaskbar = false;
                    // Full display bounds are used rather than a work area, so attract content
                    // covers the whole screen.
                    wnd.Bounds = s.Bounds;              // Full screen, no border or header, to cover entire display area
                    wnd.SystemDisplayNumber = systemDisplayNumber++;  // 2+ per above comment
                    wnd.Show();

                    attractDisplay++;
                }
            } // foreach

        } // End function
    }
}
