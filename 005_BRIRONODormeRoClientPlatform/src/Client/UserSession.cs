/*
 * Keeps one kiosk user session as static state, and switches it on and off by an inactivity timer,
 * a presence device or direct calls. Load normalises the session settings and registers the main
 * window as attract display 0, and it must run first, because Begin, End and Poll read
 * _attractDisplays[0] and the timeout fields. Poll is called repeatedly: it starts the first
 * session once all browsers are ready, ends timed-out sessions, and advances attract screens on
 * idle displays. Begin opens session tabs and notifies toolbars, addins and statistics. End closes
 * dialogs and tabs, clears session data, runs queued session-end tasks and puts the displays back
 * into attract rotation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Addins;
using BRIRONO.DormeRo.Client.Platform.Client.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    internal static class UserSession
    {
        /// <summary>
        /// True from a successful Begin until the next End; the Active getter returns it directly.
        /// </summary>
        private static bool _active = false;
        /// <summary>
        /// All four are process-uptime milliseconds or durations in ms. _sessionBeginTime is reset
        /// on every accepted Begin call, even while already active. _sessionEndedTime blocks Begin
        /// for 2000 ms after an End.
        /// </summary>
        private static long _sessionBeginTime, _timeoutMs, _warningDurationMs, _sessionEndedTime = 0;
        /// <summary>
        /// Set by Poll just before it posts the warning dialog and cleared when that dialog
        /// returns. While it is set, Begin closes the dialog by its identifier.
        /// </summary>
        private static bool _warningDialogShowing = false;
        /// <summary>
        /// Index 0 is always the main window's display, added by Load; other entries come from
        /// AddAttractDisplay. Poll skips index 0 while a session is active.
        /// </summary>
        private static AttractDisplay[] _attractDisplays;
        /// <summary>
        /// Private-browsing cache subdirectory names, shifted by RotateCache; the directory named
        /// by _lastCacheName is deleted at the next rotation.
        /// </summary>
        internal static string _currCacheName, _lastCacheName;
        /// <summary>
        /// Incremented before each new name is built, so the first rotation yields "KioSession\2".
        /// </summary>
        private static int _currCacheNbr = 1;
        /// <summary>
        /// Set once End has posted the exit message; Begin refuses to start any session afterwards.
        /// </summary>
        private static bool _postedExitMsg;

        /// <summary>
        /// Filled on the main thread only while a session is active, and drained in FIFO order by
        /// EmptySessionEndQueue during End.
        /// </summary>
        private static Queue<SessionEndAction> _sessionEndTasks = new Queue<SessionEndAction>();
        /// <summary>
        /// One shared throttle instance passed to Log.Err by ResetVolume, so repeated volume
        /// failures are all logged through it.
        /// </summary>
        private static Log.SlidingThrottle _resetVolumeLogThrottle = new Log.SlidingThrottle(1, Int32.MaxValue, LogType.Diag);

        /// <summary>
        /// Wraps either a parameterless delegate or one taking Data. The public constructors set
        /// only one of them, and Invoke prefers the object-taking one. RunDuringExit defaults to
        /// false, so EmptySessionEndQueue drops the task while the app is exiting unless it is set.
        /// </summary>
        public class SessionEndAction
        {
            private Action<object> Delegate1 { get; set; }
            private Action Delegate2 { get; set; }
            public Object Data { get; set; }
            public bool RunDuringExit { get; set; }


            /// <summary>
            /// Both public constructors chain here so that RunDuringExit starts false.
            /// </summary>
            private SessionEndAction()
            {
                RunDuringExit = false;
            }

            public SessionEndAction(Action action) : this()
            {
                Delegate2 = action;
                Data = null;
            }

            public SessionEndAction(Action<object> action, Object data = null) : this()
            {
                Delegate1 = action;
                Data = data;
            }

            /// <summary>
            /// Runs synchronously on the caller's thread; an action with neither delegate set does
            /// nothing.
            /// </summary>
            public void Invoke()
            {
                if (Delegate1 != null)
                {
                    Delegate1.Invoke(Data);
                }
                else if (Delegate2 != null)
                {
                    Delegate2.Invoke();
                }
            }

            /// <summary>
            /// Uses asynchronous delegate invocation with the delegate's own EndInvoke as the
            /// completion callback, so each call is completed without the caller waiting for it.
            /// </summary>
            public void InvokeAsync()
            {
                if (Delegate1 != null)
                {
                    Delegate1.BeginInvoke(Data, Delegate1.EndInvoke, null);
                }
                else if (Delegate2 != null)
                {
                    Delegate2.BeginInvoke(Delegate2.EndInvoke, null);
                }
            }
        }

        /// <summary>
        /// Setting true calls Begin and false calls End. Both have guards, so a set may leave the
        /// state unchanged, and setting true while active restarts the inactivity timer.
        /// </summary>
        public static bool Active
        {
            get { return _active; }
            set { if (value) Begin(); else End(); }
        }
        /// <summary>
        /// When set, End closes tabs with the exit flag, posts the app exit message and returns
        /// before queued tasks run or attract displays reset.
        /// </summary>
        internal static bool ExitAtEndSession { get; set; }

        /// <summary>
        /// Created and inserted by Begin, then ended and set to null by End.
        /// </summary>
        public static Platform.Shared.KioWareServer.ClientStatsSession StatsSession { get; private set; }

        /// <summary>
        /// Reset to 0 by Begin and by End; SessionPrintCounter is reset only by End.
        /// </summary>
        public static int SessionPageCounter { get; set; }
        public static int SessionPrintCounter { get; set; }

        /// <summary>
        /// Load normalises the settings: timer and warning are zeroed outside UseTimer mode, at least
        /// one attract display exists, and every display has at least one attract screen.
        /// </summary>
        public static void Load()
        {
            // Failure to create the temp directory is ignored; End later empties this same
            // directory.
            try
            {
                System.IO.Directory.CreateDirectory(Globals.DefaultSessionTempDataDirectory);
            }
            catch (Exception) { }

            var settings = Globals.Settings.userSession;

            // Ends with the flag true only when the text is non-blank. An unset flag is turned on
            // with the string-table default, and blank text then turns it back off.
            if (!settings.maxPrintCustomMessageText.Bool)
            {
                settings.maxPrintCustomMessageText.Bool = true;
                settings.maxPrintCustomMessageText.Value = StringTable.Get(StringTable.Strings.MaxSessionPrintCount);
            }

            if (settings.maxPrintCustomMessageText.Bool && String.IsNullOrWhiteSpace(settings.maxPrintCustomMessageText.Value))
            {
                settings.maxPrintCustomMessageText.Bool = false;
            }

            if (settings.inactivityMode != KioSettings.UserSession.InactivityModes.UseTimer)
            {
                settings.inactivityTimerSec = 0;
            }

            if (settings.inactivityMode != KioSettings.UserSession.InactivityModes.UseTimer || !settings.inactivityWarning.enabled)
            {
                settings.inactivityWarning.duration = TimeSpan.Zero;
            }

            if (settings.attractDisplays == null)
            {
                settings.attractDisplays = new KWObservableCollection<KioSettings.UserSession.AttractDisplay>();
            }

            if (settings.attractDisplays.Count == 0)
            {
                settings.attractDisplays.Add(
                    new KioSettings.UserSession.AttractDisplay() {attractMode = KioSettings.UserSession.AttractDisplay.AttractModes.Disabled});
            }

            for (int i = 0; i < settings.attractDisplays.Count; i++)
            {
                var setting = settings.attractDisplays[i];

                if (setting.attractScreens == null)
                {
                    setting.attractScreens = new KWObservableCollection<KioSettings.UserSession.AttractDisplay.AttractScreen>();
                }

                // Only AttractList mode keeps a configured screen list. The other modes get a single
                // generated screen.
                if (setting.attractMode != KioSettings.UserSession.AttractDisplay.AttractModes.AttractList)
                {
                    setting.attractScreens.Clear();
                }

                if (setting.attractScreens.Count == 0)
                {
                    // SimpleLooper shows the bundled looper page under DefaultDataDirectory, and
                    // other modes show the display's start page. Either way, leaving the screen
                    // returns to the start page.
                    var attractScreen = new KioSettings.UserSession.AttractDisplay.AttractScreen()
                          {
                              url = setting.attractMode == KioSettings.UserSession.AttractDisplay.AttractModes.SimpleLooper ? 
                                        Globals.DefaultDataDirectory + @"AttractLooper\index.html" : setting.startPage,
                              exitAction = KioSettings.UserSession.AttractDisplay.AttractScreen.ExitActions.ReturnToStartPage
                          };
                    setting.attractScreens.Add(attractScreen);

                    // An AttractList display with an empty list falls back to Disabled, using its start page.
                    if (setting.attractMode == KioSettings.UserSession.AttractDisplay.AttractModes.AttractList)
                    {
                        setting.attractMode = KioSettings.UserSession.AttractDisplay.AttractModes.Disabled;
                    }
                }
            }

            // Private browsing always adds Cookies to the data types that ClearSessionData wipes.
            if (settings.privateBrowsingMode)
            {
                settings.clearSessionDataTypes = new KioSettings.UserSession.KioSessionDataType(settings.clearSessionDataTypes | KioSettings.UserSession.KioSessionDataType.Cookies);
            }

            // The array is rebuilt so that the main window is added first and lands at index 0.
            _attractDisplays = new AttractDisplay[0];

            AddAttractDisplay(Globals.MainBrowserWnd, settings.MainDisplay);

            // Example: inactivityTimerSec 120 gives 120000 ms, and a 15.4 s warning gives 15400
            // ms. A zero warning duration turns the warning off in Poll.
            _timeoutMs = (Globals.Settings.userSession.inactivityTimerSec * 1000);
            _warningDurationMs = (Int64)Math.Round(Globals.Settings.userSession.inactivityWarning.duration.TotalMilliseconds, 0);
        }

        public static void OnExit()
        {
        }

        /// <summary>
        /// Appends a display for the window and changes the shared settings object in place: a null
        /// screen list becomes empty, and the start page and every screen URL go through
        /// EnsureValidProtocol.
        /// </summary>
        public static void AddAttractDisplay(KioBrowserWnd w, KioSettings.UserSession.AttractDisplay sett)
        {
            if (sett.attractScreens == null)
            {
                sett.attractScreens = new KWObservableCollection<KioSettings.UserSession.AttractDisplay.AttractScreen>();
            }

            AttractDisplay display = new AttractDisplay
                                         {
                                             browserWnd = w,
                                             attractDisplaySetting = sett
                                         };

            _attractDisplays = _attractDisplays.AddToArray(display);

            sett.startPage = sett.startPage.EnsureValidProtocol();

            foreach (KioSettings.UserSession.AttractDisplay.AttractScreen screen in sett.attractScreens)
            {
                screen.url = screen.url.EnsureValidProtocol();
            }
        }

        /// <summary>
        /// Removes only the first display whose window matches by reference; with no match the
        /// array is unchanged.
        /// </summary>
        public static void RemoveAttractDisplay(KioBrowserWnd w)
        {
            for (int i = 0; i < _attractDisplays.Length; i++)
            {
                if (_attractDisplays[i].browserWnd == w)
                {
                    _attractDisplays = _attractDisplays.RemoveFromArrayAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Acts only in private browsing and only after _currCacheName has been set. Example: with
        /// current "KioSession\3" and last "KioSession\2", it deletes the directory of 2, raises
        /// the counter to 4, sets last to 3 and current to "KioSession\4". A failed delete is
        /// logged and the rotation still happens.
        /// </summary>
        private static void RotateCache()
        {
            if (!Globals.Settings.userSession.privateBrowsingMode) return;
            if (_currCacheName == null) return; // Not quite ready yet?
            
            if (_lastCacheName != null)
            {
                try
                {
                    string oldCacheDir = Globals.BrowserEngine.GetCacheDir() + _lastCacheName;
                    if (Directory.Exists(oldCacheDir))
                    {
                        Utils.DeleteDirectory(oldCacheDir);
                    }
                }
                catch (Exception ex)
                {
                    Log.Err("Could not delete previous session cache directory.  " + ex.Message);
                }
            }
            _currCacheNbr++;
            _lastCacheName = _currCacheName;
            _currCacheName = "KioSession" + @"\" + _currCacheNbr;
        }

        /// <summary>
        /// Starts a session, or when one is already active, only restarts its inactivity timer.
        /// fromBoot loads each window's default page in place instead of opening new tabs.
        /// </summary>
        public static void Begin(bool fromBoot = false)
        {
            long t = Globals.GetProcUptimeMs();
            // Refused until the app is ready, while exiting, after an exit was posted, in
            // content-update mode, or within 2000 ms of End. Example: End at uptime 50000 blocks
            // Begin until 52000.
            if (!KioApp.Ready || KioApp.Exiting || _postedExitMsg || KioApp.IsInContentUpdateMode || (_sessionEndedTime != 0 && _sessionEndedTime + 2000 > t))
            {
                return;
            }

            // Set before the _active check, so repeated Begin calls during a session push the
            // timeout back.
            _sessionBeginTime = t;

            // Only the no-button warning carries this identifier, so only that variant is closed
            // here.
            if (_warningDialogShowing)
            {
                MsgBox.CloseAll("{KioSettings.UserSession.InactivityWarning}");
            }

            if (_active) return;

            var settings = Globals.Settings.userSession;

            KioSettings.UserSession.AttractDisplay.AttractScreen screen = null, mainDisplayAttractScreen = null;
            // A curInd of 0 or more means the main display is currently showing an attract screen.
            AttractDisplay mainAttractDisplay = _attractDisplays[0];

            if (mainAttractDisplay.curInd >= 0)
            {
                screen = mainDisplayAttractScreen = mainAttractDisplay.attractDisplaySetting.attractScreens[mainAttractDisplay.curInd];

                //  If attract screen says don't set active, just return.
                //  Attract will return session to active if needed.
                if (mainDisplayAttractScreen.exitAction == KioSettings.UserSession.AttractDisplay.AttractScreen.ExitActions.Ignore)
                {
                    return;
                }
            }

            _active = true;
            SessionPageCounter = 0;
            Shared.Globals.RuntimeStats.OnSessionBegin(_sessionBeginTime);

            // A fresh statistics session is created, and its id is handed to the addins and,
            // below, to the docked toolbars.
            StatsSession = new Platform.Shared.KioWareServer.ClientStatsSession();
            Shared.KioWareServer.ClientStatsHelper.InsertSession(StatsSession);
            AddinManager.OnSessionBegin(StatsSession.SessionId);
            
            if (screen != null)
            {
                //  ClearSessionData() is normally called on session end,
                //  but if in attract loop mode doing it on start ensures cookies and other session
                //  items are used by loop.
                Globals.BrowserEngine.ClearSessionData(settings.clearSessionDataTypes);
            }

            if (KioVidyo.MainWnd != null)
            {
                KioVidyo.SetOnline(true);
            }

            General.SetMonitorPower(false);

            // Ensures RotateCache runs at most once per Begin, however many windows open new tabs.
            bool rotateCache = false;
            foreach (KioBrowserWnd w in Globals.BrowserWndList)
            {
                if ((w.WndType & (KioBrowserWndType.Main | KioBrowserWndType.Secondary)) != 0)
                {
                    // The script is wrapped in try/catch, so toolbars without an OnSessionBegin
                    // handler ignore the call.
                    w.ActiveBrowser.CallDockedToolbars("try{OnSessionBegin('" + StatsSession.SessionId + "')}catch(e){}");

                    AttractDisplay attractDisplay = null;
                    // Always the main display's settings, so the Disabled-mode test below uses the
                    // main display's mode for every window.
                    KioSettings.UserSession.AttractDisplay sDisplay = mainAttractDisplay.attractDisplaySetting;
                     
                    // The main window is treated as an attract display only while it shows an
                    // attract screen, and screen then stays the main display's current screen.
                    if (w.IsMainWnd && mainAttractDisplay.curInd >= 0)
                    {
                        attractDisplay = mainAttractDisplay;
                    }
                    else if (w.IsSecondary && Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
                    {
                        // Secondary windows are matched to their display by window handle.
                        foreach (AttractDisplay o in _attractDisplays)
                        {
                            if (o.browserWnd.Handle == w.Handle)
                            {
                                attractDisplay = o;
                                break;
                            }
                        }

                        screen = ((attractDisplay != null) && (attractDisplay.curInd >= 0)) ?
                            attractDisplay.attractDisplaySetting.attractScreens[attractDisplay.curInd] : null;

                        // MaxValue stops this display's rotation in AttractDisplay.Poll for the
                        // rest of the session.
                        attractDisplay.pageEndTime = Int64.MaxValue;
                    }
                    else
                    {
                        screen = null;
                    }

                    if (fromBoot)
                    {
                        if (w.IsMainWnd || (w.IsSecondary && Globals.Settings.userInterface.allowSecondaryDisplayInteraction))
                        {
                            w.ActiveBrowser.MainFrame.LoadUrl(w.ActiveBrowser.GetDefaultPage());
                        }
                    }
                    else if (mainDisplayAttractScreen != null && sDisplay.attractMode != KioSettings.UserSession.AttractDisplay.AttractModes.Disabled)
                    {
                        // A secondary window without a current attract screen keeps its page. The
                        // main window always gets a fresh tab once the attract mode is not Disabled.
                        if (screen != null || w.IsMainWnd)
                        {
                            if (!rotateCache)
                            {
                                RotateCache();
                                rotateCache = true;
                            }

                            KioBrowser browser = w.ActiveBrowser;
                            // ReturnToStartPage, or no screen, starts the session on the display's default
                            // page. Any other exit action continues on the attract screen's own
                            // URL.
                            string url = (screen == null || screen.exitAction ==
                                          KioSettings.UserSession.AttractDisplay.AttractScreen.ExitActions.ReturnToStartPage) ?
                                            browser.GetDefaultPage() : screen.url;

                            // The new tab is selected and the old browser is closed, so the
                            // session does not continue in the attract page's browser.
                            w.AddBrowserTab(url);
                            w.TabControl[w.TabControl.TabCount - 1].Select();
                            browser._Close(true);
                        }
                    }

                    // Docked elements switch to their active-session state.
                    for (int i = 0; i < w.DockedElements.Length; i++)
                    {
                        KioDockedElement docked = w.DockedElements[i];
                        docked.DoShowState(_active);
                    }

                    w.DoLayout();
                }
            }

            ResetVolume();
            UserInterface.ShowAuto(false);
            Globals.MainBrowserWnd.CheckHideMouseCursor();

            // With more than one display and no secondary interaction, the cursor is moved to the
            // centre of the main window.
            if (_attractDisplays.Length > 1 && !Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
            {
                //  Hide mouse cursor
                Cursor.Position = new Point(Globals.MainBrowserWnd.Width / 2, Globals.MainBrowserWnd.Height / 2);
            }        
        }

        /// <summary>
        /// Ends the active session. Outside a session, or in content-update mode, it does nothing.
        /// </summary>
        public static void End()
        {
            if (!_active || KioApp.IsInContentUpdateMode) return;

            _active = false;
            // Recorded so that Begin ignores calls for the next 2000 ms.
            _sessionEndedTime = Globals.GetProcUptimeMs();
            var settings = Globals.Settings.userSession;

            MsgBox.CloseAll();
            InputDialog.CloseAll();
            UserPassDialog.CloseAll();
            
            UserInterface.CloseKeyboard();
            UserInterface.CloseFileOpenWindows();
            if (UserInterface.DownloadMgrWnd != null)
            {
                UserInterface.DownloadMgrWnd.Close();
            }

            if (KioVidyo.MainWnd != null)
            {
                KioVidyo.MainWnd.Close();
                KioVidyo.SetOnline(false);
            }
        
            foreach (KioBrowserWnd w in Globals.BrowserWndList)
            {
                // Main, popup and secondary windows take part; a secondary window's tabs are
                // closed only when secondary interaction is allowed.
                bool doClose = ((w.IsMainWnd) || (w.IsPopup) || (w.IsSecondary));
                if (doClose)
                {
                    w.ActiveBrowser.CallDockedToolbars("try{OnSessionEnd()}catch(e){}");

                    if (!w.IsSecondary || Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
                    {
                        // Page statistics are logged for every valid tab before the tabs are
                        // closed.
                        for (int i = 0; i < w.TabControl.TabPages.Count; i++)
                        {
                            KioBrowserTabPage tabPage = (KioBrowserTabPage)w.TabControl.TabPages[i];
                            if (tabPage.IsValid())
                            {
                                tabPage.BrowserControl.Browser.DoPageStatsLog();
                            }
                        }

                        // Tabs close with the exit flag when the app is exiting, exit-at-end is
                        // set, or the window is a popup.
                        bool exitAfterClose = KioApp.Exiting || ExitAtEndSession || w.IsPopup;
                        w.TabControl.CloseAllTabs(true, exitAfterClose);
                    }
                }
            }

            SessionPrintCounter = SessionPageCounter = 0;

            // Clears the per-session temp directory created by Load.
            Utils.DelDirContents(Globals.DefaultSessionTempDataDirectory);
            Shared.Globals.RuntimeStats.OnSessionEnd();
            AddinManager.OnSessionEnd(StatsSession.SessionId);
            
            if (StatsSession != null)
            {
                Shared.KioWareServer.ClientStatsHelper.EndSession(StatsSession);
                StatsSession = null;
            }

            if (Globals.MainBrowserWnd.MessageNotifyWnd != null)
            {
                Globals.MainBrowserWnd.MessageNotifyWnd.Close();
                Globals.MainBrowserWnd.MessageNotifyWnd = null;
            }

            Globals.BrowserEngine.ClearSessionData(settings.clearSessionDataTypes);
            KioDevice.ClearAllDeviceData();

            // The clipboard is overwritten with empty text, and any failure is ignored.
            if (((Globals.Settings.userSession.clearSessionDataTypes) & (KioSettings.UserSession.KioSessionDataType.Clipboard)) != 0)
            {
                try
                {
                    Clipboard.SetData(DataFormats.Text, "");
                }
                catch (Exception) {}
            }

            if ((Globals.Settings.userSession.clearSessionDataTypes & KioSettings.UserSession.KioSessionDataType.PrintQueue) != 0)
            {
                Utils.ClearDefaultPrintQueue();
            }

            ResetVolume();
            Globals.MainBrowserWnd.CheckHideMouseCursor();

            // On exit-at-end, queued tasks and attract resets are skipped and Begin is blocked
            // from here on.
            if (ExitAtEndSession)
            {
                KioApp.PostExitMsg();
                _postedExitMsg = true;
                return;
            }
            
            // Runs before the exit check below, so tasks marked RunDuringExit still run during
            // shutdown.
            EmptySessionEndQueue();

            if (KioApp.Exiting)
            {
                //  Don't want to reset things like form visibility
                //  while we could be closing down the app.
                //  When app closes, MSE is closed as well.
                return;
            }

            // Same once-per-pass guard for RotateCache as in Begin.
            bool rotateCache = false;
            foreach (KioBrowserWnd w in Globals.BrowserWndList)
            {
                if ((w.WndType & (KioBrowserWndType.Main | KioBrowserWndType.Secondary)) != 0)
                {
                    if ((w.MessageControl != null) && Globals.Settings.userInterface.hidePublicLogOnEndSess)
                    {
                        w.MessageControl.Hide();
                    }

                    AttractDisplay attractDisplay = null;
                    AttractDisplay mainAttractDisplay = _attractDisplays[0];
                    KioSettings.UserSession.AttractDisplay attractDisplaySetting = null;
                    KioSettings.UserSession.AttractDisplay mainAttractDisplaySetting = mainAttractDisplay.attractDisplaySetting;

                    if (w.IsMainWnd)
                    {
                        attractDisplay = mainAttractDisplay;
                    }
                    else if (w.IsSecondary && Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
                    {
                        foreach (AttractDisplay o in _attractDisplays)
                        {
                            if (o.browserWnd.Handle == w.Handle)
                            {
                                // Overwritten with MinValue below, since this display is not null.
                                o.pageEndTime = 0;
                                attractDisplay = o;
                                break;
                            }
                        }
                    }
                    else
                    {
                        attractDisplay = null;
                    }

                    if (attractDisplay != null)
                    {
                        attractDisplaySetting = attractDisplay.attractDisplaySetting;
                        // Unless keepAttractPlace is set with at least two screens, rotation
                        // restarts: -1 makes the next Poll increment to screen 0.
                        if (!attractDisplaySetting.keepAttractPlace || attractDisplaySetting.attractScreens.Count < 2)
                        {
                            attractDisplay.curInd = -1;
                        }
                        // MinValue makes the next AttractDisplay.Poll advance this display
                        // immediately.
                        attractDisplay.pageEndTime = Int64.MinValue;
                    }

                    // In Disabled mode no attract page replaces the session tab, so a fresh
                    // default-page tab with a new cache is opened instead.
                    if (mainAttractDisplaySetting != null &&
                        mainAttractDisplaySetting.attractMode == KioSettings.UserSession.AttractDisplay.AttractModes.Disabled &&
                        (attractDisplay != null || w.IsMainWnd))
                    {
                        if (!rotateCache)
                        {
                            RotateCache();
                            rotateCache = true;
                        }

                        KioBrowser b = w.ActiveBrowser;
                        b.AutoSetOpticZoom(true);

                        string url = b.GetDefaultPage();
                        w.AddBrowserTab(url);
                        w.TabControl[w.TabControl.TabCount - 1].Select();
                        b._Close(true);
                    }
                    else
                    {
                        w.ActiveBrowser.AutoSetOpticZoom(true);
                    }

                    for (int i = 0; i < w.DockedElements.Length; i++)
                    {
                        KioDockedElement docked = w.DockedElements[i];
                        docked.DoShowState(_active);
                    }

                    w.DoLayout();
                }
            }

            UserInterface.ShowFullscreen(0, 0, 0, 0);
            // Polls at once, so the idle displays start their attract screens without waiting for
            // the next tick.
            Poll();
            KWServer.OnSessionEnd();
        }

        /// <summary>
        /// Called repeatedly. Until all browsers report ready it does nothing else; on the first
        /// ready pass it marks the app Ready and begins a boot session, unless the presence device
        /// reports nobody.
        /// </summary>
        public static void Poll()
        {
            if (!KioApp.MainWnd._allBrowsersReady)
            {
                if (KioApp.MainWnd.AreAllBrowsersReady())
                {
                    KioApp.Ready = true;
                    if (IsActiveByDevice() == null || IsActiveByDevice().Value)
                    {
                        Begin(true);
                    }
                }
                else
                {
                    return;
                }
            }

            if (KioApp.IsInContentUpdateMode)
            {
                return;
            }

            long t = Globals.GetProcUptimeMs();

            // Timer mode only runs while a session is active, and only with a positive timeout.
            if (Globals.Settings.userSession.inactivityMode == KioSettings.UserSession.InactivityModes.UseTimer && _active)
            {
                if (_timeoutMs > 0)
                {
                    // Example: timeout 120000, warning 15000 and begin at 10000 show the warning
                    // once at uptime 115000, and End follows at 130000.
                    if (!_warningDialogShowing && _warningDurationMs > 0 && t >= _sessionBeginTime + (_timeoutMs - _warningDurationMs))
                    {
                        _warningDialogShowing = true;
                        // Posted to the main window so Poll is not blocked while the dialog is
                        // open.
                        KioApp.MainWnd.BeginInvoke(new Action(() =>
                            {
                                // With buttons, the dialog has no identifier, closes by itself
                                // after the warning duration and defaults to Abort. Without
                                // buttons, it is an OK dialog that Begin can close by identifier
                                // and that defaults to Cancel.
                                bool showButtons = Globals.Settings.userSession.inactivityWarning.showButtons;
                                MsgBox.Buttons buttons = showButtons ? MsgBox.Buttons.YesNo : MsgBox.Buttons.OK;
                                string identifier = showButtons ? null : "{KioSettings.UserSession.InactivityWarning}";
                                TimeSpan duration = showButtons ? Globals.Settings.userSession.inactivityWarning.duration : TimeSpan.Zero;
                                DialogResult defaultResult = showButtons ? DialogResult.Abort : DialogResult.Cancel;
                                
                                DialogResult res = MsgBox.Show(Globals.Settings.userSession.inactivityWarning.message, "", buttons, MsgBox.Icons.Warning, identifier, duration, defaultResult); 
                                _warningDialogShowing = false;
                                // Abort ends the session at once, and Retry calls Begin, which
                                // restarts the timer.
                                if (res == DialogResult.Abort)
                                {
                                    End();
                                }
                                else if (res == DialogResult.Retry)
                                {
                                    Begin();
                                }
                            }));
                    }

                    // Ends the session at the timeout whether or not the warning is still open.
                    if (t >= _sessionBeginTime + _timeoutMs)
                    {
                        End();
                    }
                }
            }
            else
            {
                // In other modes the presence device alone drives the session; a null answer
                // leaves the state as it is.
                if (IsActiveByDevice() != null)
                {
                    if (IsActiveByDevice().Value)
                    {
                        Begin();
                    }
                    else
                    {
                        End();
                    }
                }
            }

            // While a session is active, index 0 is skipped so the main window does not rotate;
            // secondary displays keep rotating.
            for (int i = (Active ? 1 : 0); i < _attractDisplays.Length; i++)
            {
                _attractDisplays[i].Poll(t);
            }
        }

        /// <summary>
        /// Returns null unless a security device exists and the inactivity mode is UseDevice, in
        /// which case the device's presence answer is returned.
        /// </summary>
        public static bool? IsActiveByDevice()
        {
            if (Globals.SecurityDevice != null && Globals.Settings.userSession.inactivityMode == KioSettings.UserSession.InactivityModes.UseDevice)
            {
                return Globals.SecurityDevice.IsUserPresent();
            }
            return null;
        }

        /// <summary>
        /// Secondary windows, or no custom list, leave _timeoutMs unchanged. Otherwise the first
        /// entry matching the current URL wins, for example timeoutSec 300 gives 300000 ms, and no
        /// match or an empty URL restores the default timer.
        /// </summary>
        public static void SetTimeoutByUrl(KioBrowserWnd w)
        {
            if ((Globals.Settings.userSession.customTimeouts == null) || (w.IsSecondary))
            {
                return;
            }

            if ((w.ActiveBrowser != null) && w.ActiveBrowser.IsValid())
            {
                string url = w.ActiveBrowser.MainFrame.GetUrl();
                if (url.Length > 0)
                {
                    foreach (KioSettings.UserSession.CustomTimeout cto in Globals.Settings.userSession.customTimeouts)
                    {
                        if (cto.IsMatch(url))
                        {
                            _timeoutMs = (cto.timeoutSec * 1000);
                            return;
                        }
                    }
                }
            }

            _timeoutMs = (Globals.Settings.userSession.inactivityTimerSec * 1000);
        }

        /// <summary>
        /// Acts only when SoundVolume is among the cleared data types. The percentage is scaled to
        /// 0–1, so 75 becomes 0.75, and failures are logged through the shared throttle.
        /// </summary>
        public static void ResetVolume()
        {
            try
            {
                if ((Globals.Settings.userSession.clearSessionDataTypes & KioSettings.UserSession.KioSessionDataType.SoundVolume) != 0)
                {
                    CoreAudio.SetMasterVolume(Globals.Settings.userSession.soundVolumeLevel / 100f);
                } 
            }
            catch (Exception ex)
            {
                Log.Err("Could not reset sound volume.  " + ex.Message, _resetVolumeLogThrottle);
            }
        }

        /// <summary>
        /// Runs the queue on the main thread. Tasks are dequeued in FIFO order, null entries are
        /// dropped, and a task without RunDuringExit is discarded unrun while the app is exiting.
        /// </summary>
        private static void EmptySessionEndQueue()
        {
            if (!Globals.IsMainThread)
            {
                KioApp.MainWnd.Invoke(new Action(() =>
                {
                    EmptySessionEndQueue();
                }));
            }

            while (_sessionEndTasks.Count > 0)
            {
                SessionEndAction t = _sessionEndTasks.Dequeue();
                if (t != null && (t.RunDuringExit || !KioApp.Exiting))
                {
                    t.Invoke();
                }
            }
        }

        /// <summary>
        /// A null action is ignored; otherwise it is wrapped and queued like any SessionEndAction.
        /// </summary>
        public static void QueueSessionEndTask(Action action)
        {
            if (action == null) return;
            QueueSessionEndTask(new SessionEndAction(action));
        }

        public static void QueueSessionEndTask(Action<object> action, object data = null)
        {
            if (action == null) return;
            QueueSessionEndTask(new SessionEndAction(action, data));
        }

        /// <summary>
        /// Calls from other threads are re-posted to the main thread and return at once. With
        /// inactivity disabled or no active session the action runs asynchronously now; otherwise
        /// it waits for End.
        /// </summary>
        public static void QueueSessionEndTask(SessionEndAction action)
        {
            if (action == null) return;

            if (!Globals.IsMainThread)
            {
                KioApp.MainWnd.BeginInvoke(new Action(() =>
                    {
                        QueueSessionEndTask(action);
                    }));
                return;
            }

            if (Globals.Settings.userSession.inactivityMode == KioSettings.UserSession.InactivityModes.Disabled || !Active)
            {
                action.InvokeAsync();
            }
            else
            {
                _sessionEndTasks.Enqueue(action);
            }
        }

        /// <summary>
        /// Rotation state for one window. curInd -1 means no attract screen is showing, and
        /// pageEndTime is the uptime at which Poll advances. Dispose only drops the window
        /// reference.
        /// </summary>
        private class AttractDisplay : IDisposable
        {
            public KioBrowserWnd browserWnd;
            public long pageEndTime;
            public int curInd = -1;
            public KioSettings.UserSession.AttractDisplay attractDisplaySetting;

            ~AttractDisplay()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                browserWnd = null;
            }

            /// <summary>
            /// Advances only when pageEndTime is reached and the window has a loaded main frame;
            /// otherwise it retries on a later call. Example: with one screen, it loads screen 0
            /// once, and the next pass wraps with fewer than two screens, so it sets MaxValue and
            /// leaves the page as is.
            /// </summary>
            public void Poll(long curTime)
            {
                if (curTime >= pageEndTime)
                {
                    if (browserWnd.ActiveBrowser == null)
                    {
                        return;
                    }

                    if (browserWnd.ActiveBrowser.MainFrame == null)
                    {
                        return;
                    }

                    curInd++;
                    if (curInd >= attractDisplaySetting.attractScreens.Count)
                    {
                        curInd = 0;
                        if (attractDisplaySetting.attractScreens.Count < 2)
                        {
                            pageEndTime = Int64.MaxValue;
                            return;
                        }
                    }

                    KioSettings.UserSession.AttractDisplay.AttractScreen screen =
                        attractDisplaySetting.attractScreens[curInd];

                    // A non-zero overrideSec wins over attractLoopSec. Example: loop 30 s with no
                    // override sets the next change 30000 ms from now.
                    pageEndTime = Globals.GetProcUptimeMs() + (1000 * ((screen.overrideSec != 0) ? screen.overrideSec : attractDisplaySetting.attractLoopSec));

                    browserWnd.ActiveBrowser.MainFrame.LoadUrl(screen.url);
                }
            }
        }
    }
}
