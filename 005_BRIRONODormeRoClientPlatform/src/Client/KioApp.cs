/*
 * Hosts the native browser engine for this process and answers its callbacks. CreateBrowserEngine
 * wraps GetMainNativeWnd, OnIdle, GetSubProcType, GetBrowserEngineSettings and four log methods as
 * Cdecl function pointers and hands them to KioBrowserEngine. OnIdle waits on the shared-memory
 * read semaphore. When it is signalled, PollSharedMem reads one command array, sends it to the
 * matching browser and frame, and writes one reply back. The class also runs the exit teardown,
 * content update mode, licence nag timing, the thread execution state, and the script text sent to
 * each new renderer. Static state such as Exiting, CurrentUpdateMode, _rendererPids and the nag
 * deadlines is shared by these paths, and sub-process type 0 marks the main process throughout.
 */
using System;
using BRIRONO.Shared.UtilityLib;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Addins;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.Shared.UtilityLib.ExtensionMethods;
using Microsoft.Win32;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    #region [KioApp]
    /// <summary>
    /// Static, so every window and callback sees the same exit, update-mode and nag state.
    /// </summary>
    internal static class KioApp
    {
        #region [C Layer Interop]
        /// <summary>
        /// Delegate signatures for the native callbacks. Each instance is turned into a raw
        /// function pointer in CreateBrowserEngine, so the calling convention and parameter order
        /// must match what the engine calls.
        /// </summary>
        private static class ExDel
        {
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet= CharSet.Auto)] public delegate IntPtr GetMainNativeWnd();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] public delegate void OnIdle();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] public delegate Int32 GetSubProcType();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] public delegate Int32 GetBrowserEngineSettings(out IntPtr pUserAgentProduct, out UInt32 pSdtClear, out Int32 pDebuggingPort, out IntPtr pCmdLineArgs, out Int32 pKeyboardBackgroundColor);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] public delegate void Log(string src, string msg);
        }
        /// <summary>
        /// Keeps every callback delegate referenced. Marshal.GetFunctionPointerForDelegate does not
        /// keep a delegate alive, and a collected delegate would leave native code with a dangling
        /// pointer. Each CreateBrowserEngine call replaces the array.
        /// </summary>
        private static System.Delegate[] _callbackDelegates = null;

        /// <summary>
        /// Both OnIdle and PollSharedMem dereference this without a null check, so it must be set
        /// before the engine first calls OnIdle.
        /// </summary>
        internal static KioSharedMem _procCommSharedMem;

        #endregion

        #region [Props]
        internal static bool Ready
        {
            get;    
            set;
        }

        /// <summary>
        /// Set once by Exit and never cleared here. It makes later Exit calls return at once, makes
        /// PollSharedMem skip dispatch, and sends ExitActionHandler down its already-exiting
        /// branch.
        /// </summary>
        internal static bool Exiting
        {
            get;
            private set;
        }
        /// <summary>
        /// Subscribed in CreateBrowserEngine only in the main process. The primary screen size is
        /// logged first, then each known surface is laid out in turn: desktop cover, main window,
        /// taskbar, secondary displays, and the KioBrironoCF main window.
        /// </summary>
        private static void OnSystemDisplayChanged(object sender, EventArgs e)
        {
            Screen primaryScreen = Screen.PrimaryScreen;
            Rectangle mainScreenBounds = primaryScreen.Bounds;
            Size mainDisplaySize = mainScreenBounds.Size;

            Log.Info(string.Format("System display change; performing layout.  Main display size: {0}x{1}", mainDisplaySize.Width, mainDisplaySize.Height));

            if (UserInterface.DesktopCover != null)
            {
                UserInterface.DesktopCover.DoLayout();
            }

            // Only a borderless main window is resized through ShowAuto; a bordered one keeps its
            // current bounds.
            if(MainWnd.FormBorderStyle == FormBorderStyle.None)
            {
                UserInterface.ShowAuto();
            }


            if (UserInterface.Taskbar != null)
            {
                UserInterface.Taskbar.DoLayout();
            }

            // Secondary display windows are closed and created again rather than laid out again.
            CloseSecondaryDisplays();
            UserInterface.CreateSecondaryDisplays();

            if (KioBrironoCF.MainWnd != null)
            {
                KioBrironoCF.MainWnd.DoLayout();
            }
        }

        /// <summary>
        /// NotSet means normal operation; IsInContentUpdateMode treats either other value as being
        /// in update mode.
        /// </summary>
        internal enum ContentUpdateModes
        {
            NotSet,
            ContentUpdate,
            RemotePackage,
        }
        internal static bool IsInContentUpdateMode
        {
            get
            {
                return (CurrentUpdateMode != ContentUpdateModes.NotSet);
            }
        }
        /// <summary>
        /// Changed here only by EnterContentUpdateMode, which never sets it back to NotSet.
        /// </summary>
        internal static ContentUpdateModes CurrentUpdateMode
        {
            get;
            set;
        }

        internal static KioBrowserWnd MainWnd
        {
            get
            {
                return Program._mainWnd;
            }
        }

        /// <summary>
        /// Handed to native code through GetMainNativeWnd and used as the target of PostExitMsg; it
        /// stays IntPtr.Zero until something assigns it.
        /// </summary>
        internal static IntPtr MainWndHwnd
        {
            get;
            set;
        }

        /// <summary>
        /// Read at the very end of Exit, after all windows are closed, to ask the service helper
        /// for a new instance.
        /// </summary>
        internal static bool RestartAfterExit
        {
            get;
            set;
        }

        /// <summary>
        /// Only HaveValidLicenseOrLease reads this here, and only for Short licences.
        /// </summary>
        internal static bool IsFirstInstance
        {
            get;
            set;
        }
        #endregion

        #region [Enter Update Content Mode]
        /// <summary>
        /// Called by the native engine through its delegate. It fills every out parameter from
        /// Globals.Settings and returns the same revision number that is embedded in the user
        /// agent. Each string is stored in a KioJsVal, its pointer v is read out, and the value's
        /// type is set to Invalid only after that read.
        /// </summary>
        internal static int GetBrowserEngineSettings(out IntPtr pUserAgentProduct, out UInt32 pSdtClear, out Int32 pDebuggingPort, out IntPtr pCmdLineArgs, out Int32 pKeyboardBackgroundWin32Color)
        {
            #region Browser Settings
            KioSettings settings = Globals.Settings;

            const string CHROME_VER = "49.0.2623.110";

            var pUserAgentProductJs = new KioJsVal();
            string userAgentStr;
            // By default the user agent is a bracketed token holding the revision and an optional
            // insert, followed by the version suffix. For example, an insert of "Lobby" gives
            // "...r1595; Lobby)" then the suffix. With overwriteUserAgent set, the URL-substituted
            // insert alone becomes the whole user agent.
            if(settings.browser.overwriteUserAgent == false)
            {
                userAgentStr = "|(KioWare Client Platform r" + 1595;
                if (string.IsNullOrWhiteSpace(settings.browser.userAgentInsert) == false)
                {
                    userAgentStr += "; " + Shared.Globals.UrlReplacement.DoUrlSubsitution(settings.browser.userAgentInsert, Shared.Globals.UrlReplacementMode.UriEscaped);
                }
                userAgentStr += ')';

                userAgentStr += " Chrome/" + CHROME_VER;
            }
            else
            {
                userAgentStr = Shared.Globals.UrlReplacement.DoUrlSubsitution(settings.browser.userAgentInsert, Shared.Globals.UrlReplacementMode.UriEscaped);
            }

            pUserAgentProductJs.Set(userAgentStr);
            pUserAgentProduct = pUserAgentProductJs.v;
            pUserAgentProductJs.type = KioJsValType.Invalid;

            // Switch names are joined by "\n" with no leading dashes. The free-form flags setting
            // has CRLF turned into LF and is trimmed, so "a\r\nb " adds the two entries "a" and
            // "b".
            string cmdLineArgs = "enable-media-stream" + "\n" +
                                 "allow-running-insecure-content" + "\n" +
                                 "allow-file-access-from-files" + "\n" +
                                 "enable-system-flash" + "\n" +
                                 "touch-events=enabled" + "\n" +
                                 "overscroll-history-navigation=0";
            if(settings.browser.disablePinchZoom)
            {
                cmdLineArgs += "\n" + "disable-pinch";
            }
            if(string.IsNullOrWhiteSpace(Globals.Settings.browser.chromeFlags) == false)
            {
                cmdLineArgs += "\n" + Globals.Settings.browser.chromeFlags.Replace("\r\n", "\n").Trim();
            }

            var cmdLineArgsJs = new KioJsVal();
            cmdLineArgsJs.Set(cmdLineArgs);
            pCmdLineArgs = cmdLineArgsJs.v;
            cmdLineArgsJs.type = KioJsValType.Invalid;
            #endregion

            #region User Sess
            // The flags cast to UInt32 and the debugging port are copied through unchanged.
            pSdtClear = (UInt32)settings.userSession.clearSessionDataTypes;
            pDebuggingPort = settings.browser.debuggingPort;
            // ColorTranslator.ToWin32 gives 0x00BBGGRR, and the OR sets the top byte. Pure red
            // becomes 0x000000FF and then 0xFF0000FF, which is negative as an Int32; unchecked is
            // needed because 0xff000000 exceeds int.MaxValue.
            pKeyboardBackgroundWin32Color = ColorTranslator.ToWin32(Globals.Settings.userInterface.HtmlVirtKBSettings.BackgroundColor) | unchecked((int)0xff000000);
            #endregion

            return 1595;
        }
        /// <summary>
        /// Only the main process (sub-process type 0) polls runtime, listens for display changes
        /// and resets the renderer pid list. Every process then builds two four-slot pointer
        /// tables: general callbacks, and log callbacks in info, warn, err, diag order. Slot
        /// positions are what KioBrowserEngine receives, so reordering them changes which function
        /// sits at each index.
        /// </summary>
        internal static void CreateBrowserEngine(String engineLibPath)
        {
            if (KioApp.GetSubProcType() == 0)
            {
                TotalRuntime.Poll();

                // This enables handling of system display changes.
                SystemEvents.DisplaySettingsChanged += OnSystemDisplayChanged;

                // Starts empty here; case 3 of PollSharedMem then adds each renderer pid to it.
                _rendererPids = new int[0];
            }

            IntPtr[] cbFunctions = new IntPtr[4];
            IntPtr[] cbLogFunctions = new IntPtr[4];

            // Slots 0 to 3 of cbrefs mirror cbFunctions, and slots 4 to 7 mirror cbLogFunctions,
            // offset by cbFunctions.Length.
            _callbackDelegates = new System.Delegate[cbFunctions.Length + cbLogFunctions.Length];
            Delegate[] cbrefs = _callbackDelegates;

            ExDel.GetMainNativeWnd del_getMainWnd = new ExDel.GetMainNativeWnd(GetMainNativeWnd);
            ExDel.OnIdle del_onidle = new ExDel.OnIdle(OnIdle);
            ExDel.GetSubProcType del_getSubProcType = new ExDel.GetSubProcType(GetSubProcType);
            ExDel.GetBrowserEngineSettings del_getBrowserEngineSettings = new ExDel.GetBrowserEngineSettings(GetBrowserEngineSettings);
            ExDel.Log del_log_info = new ExDel.Log(Log.Info);
            ExDel.Log del_log_warn = new ExDel.Log(Log.Warn);
            ExDel.Log del_log_err = new ExDel.Log(Log.Err);
            ExDel.Log del_log_diag = new ExDel.Log(Log.Diag);

            cbrefs[0] = del_getMainWnd;
            cbFunctions[0] = Marshal.GetFunctionPointerForDelegate(del_getMainWnd);
            cbrefs[1] = del_onidle;
            cbFunctions[1] = Marshal.GetFunctionPointerForDelegate(del_onidle);
            cbrefs[2] = del_getSubProcType;
            cbFunctions[2] = Marshal.GetFunctionPointerForDelegate(del_getSubProcType);
            cbrefs[3] = del_getBrowserEngineSettings;
            cbFunctions[3] = Marshal.GetFunctionPointerForDelegate(del_getBrowserEngineSettings);

            cbrefs[cbFunctions.Length + 0] = del_log_info;
            cbLogFunctions[0] = Marshal.GetFunctionPointerForDelegate(del_log_info);
            cbrefs[cbFunctions.Length + 1] = del_log_warn;
            cbLogFunctions[1] = Marshal.GetFunctionPointerForDelegate(del_log_warn);
            cbrefs[cbFunctions.Length + 2] = del_log_err;
            cbLogFunctions[2] = Marshal.GetFunctionPointerForDelegate(del_log_err);
            cbrefs[cbFunctions.Length + 3] = del_log_diag;
            cbLogFunctions[3] = Marshal.GetFunctionPointerForDelegate(del_log_diag);
            // The engine is created only after every pointer is filled and its delegate stored in
            // _callbackDelegates.
            Globals.BrowserEngine = new KioBrowserEngine(engineLibPath, cbFunctions, cbLogFunctions);
        }

        /// <summary>
        /// Message ids count up from 8811, so ProcHook is 8812, PointsExit 8813, Exit 8814 and
        /// KbdSecurityDevice 8815. Only Exit is posted in this class.
        /// </summary>
        internal enum KioMsg : uint
        {
            PollDialogBlocking = 8811,
            ProcHook,
            PointsExit,
            Exit,
            KbdSecurityDevice,
        }

        /// <summary>
        /// Walks the list from the end, so an entry leaving BrowserWndList during Close does not
        /// shift the entries not yet visited.
        /// </summary>
        internal static void CloseAllPopups()
        {
            for (int i = Globals.BrowserWndList.Count - 1; i >= 0; i--)
            {
                var browserWnd = Globals.BrowserWndList[i];
                if (browserWnd.IsPopup)
                {
                    browserWnd.Close();
                }
            }
        }
        internal static void CloseSecondaryDisplays()
        {
            for (int i = Globals.BrowserWndList.Count - 1; i >= 0; i--)
            {
                var browserWnd = Globals.BrowserWndList[i];
                if (browserWnd.IsSecondary)
                {
                    browserWnd.Enabled = true;   // a disabled form ignores WM_CLOSE
                    browserWnd.Close();
                }
            }
        }

        /// <summary>
        /// Does nothing once exiting or when running in a sub-process. With waitForSessionEnd and
        /// an active session whose inactivity mode is not Disabled, it only sets ExitAtEndSession
        /// and returns without setting Exiting, so a later call can still finish the job.
        /// </summary>
        internal static void Exit(bool waitForSessionEnd = false)
        {
            if (Exiting || KioApp.GetSubProcType() != 0)
            {
                return;
            }


            var sessSettings = Globals.Settings.userSession;
            if(waitForSessionEnd && UserSession.Active && sessSettings.inactivityMode != KioSettings.UserSession.InactivityModes.Disabled)
            {
                UserSession.ExitAtEndSession = true;
                return;
            }
            // Set before any teardown step, so an Exit reached again from inside the teardown
            // returns at once.
            Exiting = true;

            Log.Info("Exiting");

            // Teardown order: nag screens, dialog blocking, session end, the interface and session
            // exit hooks, popups, secondary displays, then the main window. Runtime is recorded
            // and the cursor shown after all windows are closed.
            CloseNagScreens();
            DialogBlocking.Stop();
            UserSession.End();
            UserInterface.OnExit();
            UserSession.OnExit();
            CloseAllPopups();
            CloseSecondaryDisplays();
            MainWnd.Close();
            TotalRuntime.UpdateNow();
            Cursor.Show();

            if (RestartAfterExit)
            {
                Globals.ServiceCommHelper.RestartInstance();
            }
        }

        /// <summary>
        /// PostMessage only queues the message for MainWndHwnd, so this may be called from any
        /// thread; the exit itself runs when the main window handles KioMsg.Exit.
        /// </summary>
        internal static void PostExitMsg()
        {
            OS_Win.PostMessage(MainWndHwnd, (uint)KioApp.KioMsg.Exit, IntPtr.Zero, IntPtr.Zero);
        }
        
        /// <summary>
        /// Valid, Invalid and Cancelled are 0, 1 and 2. DialogShown and DialogNotShown reuse 0 and
        /// 1, so they compare equal to Valid and Invalid.
        /// </summary>
        internal enum ExitActionHandlerResult
        {
            Valid,
            Invalid,
            Cancelled,

            DialogShown = 0,
            DialogNotShown = 1,
        }
        /// <summary>
        /// A null or empty p marks the root page. On the root page, an exit dialog that is already
        /// open yields Valid with no new dialog, and an add-in can answer Cancelled before anything
        /// else happens. Without exit handlers the app exits straight away; the root page then gets
        /// Invalid and any other page gets Valid.
        /// </summary>
        internal static ExitActionHandlerResult ExitActionHandler(String p = null)
        {
            bool isRootPage = String.IsNullOrEmpty(p);

            if (Exiting == false)
            {   
                if (isRootPage && Globals.ExitDialogShowing != null)
                {
                   return ExitActionHandlerResult.Valid;
                }

                bool waitAtCancel;

                BRIRONO.DormeRo.Client.Platform.Addins.AddinManager.OnBeforeExitDialog(out waitAtCancel);
                if(waitAtCancel)
                {
                    return ExitActionHandlerResult.Cancelled;
                }

                if(Globals.Settings.security.useExitHandlers == false)
                {
                    String hash = "";
                    bool passwordOk = true;
                    KioSettings.Security.ExitHandler.ExitActions action = KioSettings.Security.ExitHandler.ExitActions.Exit;
                    bool usePasswordGet = true;
                    string url = null;
                    // Add-ins are told of an exit result built from defaults: empty hash, password
                    // accepted, Exit action, no URL.
                    BRIRONO.DormeRo.Client.Platform.Addins.AddinManager.OnExitDialogResult(ref hash, ref passwordOk, ref action, ref usePasswordGet, ref url, true, true);
                    Exit();
                    if (isRootPage == false)
                    {
                        return ExitActionHandlerResult.Valid;
                    }
                    else
                    {
                        return ExitActionHandlerResult.Invalid;
                    }
                }
                else
                {
                    // On the root page the dialog is shown modeless and kept in
                    // Globals.ExitDialogShowing, which blocks a second dialog. For other pages
                    // DialogResult is read straight after construction, with no Show call in
                    // between.
                    KioExitDialog exitDialog = new KioExitDialog(p);
                    if (isRootPage)
                    {
                        Globals.ExitDialogShowing = exitDialog;
                        Globals.ExitDialogShowing.Show(MainWnd);
                        return ExitActionHandlerResult.Valid;
                    }

                    if (exitDialog.DialogResult == DialogResult.Yes)
                    {
                        return ExitActionHandlerResult.Valid;
                    }
                    else
                    {
                        return ExitActionHandlerResult.Invalid;
                    }
                }
            }
            else
            {
                // Exiting is already set here, so this Exit call returns at once; only the return
                // value differs by page.
                Exit();
                if (isRootPage == false)
                {
                    return ExitActionHandlerResult.Valid;
                }
                else
                {
                    return ExitActionHandlerResult.Invalid;
                }
            }
        }

        /// <summary>
        /// Turns any failure into false, including the ArgumentException for NotSet.
        /// ThreadAbortException is rethrown so that an abort is not reported as an ordinary
        /// refusal.
        /// </summary>
        internal static bool TryEnterContentUpdateMode(ContentUpdateModes mode)
        {
            try
            {
                return EnterContentUpdateMode(mode);
            }
            catch(ThreadAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// If a mode is already active, no work is done and only a request for that same mode
        /// returns true. For example, RemotePackage asked for while in ContentUpdate returns false.
        /// Otherwise it refuses while any browser is not ready or an inactivity-tracked session is
        /// active. It then ends the session, unloads add-ins and loads the update page in each main
        /// and secondary window.
        /// </summary>
        internal static bool EnterContentUpdateMode(ContentUpdateModes mode)
        {
            if(mode == ContentUpdateModes.NotSet)
            {
                throw new ArgumentException("Mode cannot be 'NotSet'.", "mode");
            }

            var oldUpdateMode = CurrentUpdateMode;
            if(oldUpdateMode == ContentUpdateModes.NotSet)
            {
                if(Globals.IsMainThread == false)
                {
                    // Invoke blocks until the main thread has run the recursive call, which then
                    // passes the IsMainThread check and returns its own result.
                    return (bool)MainWnd.Invoke(new Func<bool>(() =>
                    {
                        return EnterContentUpdateMode(mode);
                    }));
                }

                if(MainWnd.AreAllBrowsersReady() == false)
                {
                    return false;
                }

                var settings = Globals.Settings.userSession;
                if(UserSession.Active && settings.inactivityMode != KioSettings.UserSession.InactivityModes.Disabled)
                {
                    return false;
                }

                UserSession.End();

                AddinManager.UnLoad();

                var browserWndList = Globals.BrowserWndList;
                for (int i = 0; i < browserWndList.Count; i++)
                {
                    var browserWnd = browserWndList[i];
                    if (browserWnd.IsPopup == false &&
                        browserWnd.IsKeyboard == false)
                    {
                        browserWnd.CloseNagScreen();
                        browserWnd.CloseDockedElements(true);

                        // A tab the session end has just made has no frame yet: it loads the
                        // page once it is created (KioBrowser.BE_BrowserCreated).
                        string htmlDataUrl = new Uri(Globals.GetAssetFilePath("ContentUpdateMode.html")).AbsoluteUri;
                        browserWnd.ActiveBrowser.MainFrame?.LoadUrl(htmlDataUrl);
                    }
                }

                // The mode is recorded only after every window has been switched, so a refusal
                // earlier leaves it at NotSet.
                CurrentUpdateMode = mode;
                return true;
            }

            return (mode == oldUpdateMode);
        }

        internal static IntPtr GetMainNativeWnd()
        {
            return MainWndHwnd;
        }

        /// <summary>
        /// Returns 0 in the main process. Exit, CreateBrowserEngine and the native engine all
        /// branch on this value.
        /// </summary>
        internal static int GetSubProcType()
        {
            return Program._subProcType;
        }
        #endregion

        #region [Commands]
        

        /// <summary>
        /// Returns false only when the read lock cannot be taken; OnIdle then sleeps 1 ms. A failed
        /// read or an exit in progress returns true without writing a reply. In the command array,
        /// element 0 is the code, and elements 1 and 2 are the browser and frame ids for codes 2,
        /// 4, 5 and 6. When the browser or frame is not found, the switch breaks and the empty res
        /// is written as the reply.
        /// </summary>
        public static bool PollSharedMem()
        {
            if (_procCommSharedMem.AcquireRead() == false)
            {
                return false;
            }

            var buffer = new KioJsVal();
            if (_procCommSharedMem.Read(ref buffer) == false || Exiting)
            {
                return true;
            }

            var res = new KioJsVal();

            var cmds = buffer.GetKioJsValArray_UnsetSelf();
            // The command code is read from the raw value v of the first element.
            int c = (int)cmds[0].v;

            KioBrowser kb = null;
            KioBrowserFrame kf = null;

            switch (c)
            {
                case 5:  // 5-BrowserEngine_BeforeNavigation
                    {
                        kb = Globals.BrowserEngine.FindBrowserById(cmds[1].v);
                        if (kb == null)
                            break;

                        kf = kb.FindFrameById(cmds[2].v);
                        if (kf == null)
                            break;

                        // The string is at index 4 and the flags at index 3. The bool result is
                        // sent back as 1 or 0.
                        res.Set(kb.BE_BeforeNav(kf, cmds[4].GetString(), (uint)cmds[3].GetInt()) ? 1 : 0);
                        break;
                    }
                case 6:  // 6-BrowserEngine_SelectedNodeChanged
                    {
                        kb = Globals.BrowserEngine.FindBrowserById(cmds[1].v);
                        if (kb == null)
                            break;

                        kf = kb.FindFrameById(cmds[2].v);
                        if (kf == null)
                            break;

                        // Index 4 is read as Int64 and cast to uint, which keeps the low 32 bits;
                        // 0x100000005 becomes 5.
                        res = kb.BE_SelectedNodeChanged(kf, cmds[5].GetString(), cmds[6].GetString(), cmds[7].GetString(), cmds[8].GetString(), (uint)cmds[3].GetInt(), (uint)cmds[4].GetInt64());
                        break;
                    }
                case 2:  // 2-BrowserEngine_JavaScriptCall
                    {
                        kb = Globals.BrowserEngine.FindBrowserById(cmds[1].v);
                        if (kb == null)
                            break;

                        kf = kb.FindFrameById(cmds[2].v);
                        if (kf == null)
                            break;

                        // The JavaScript call arguments travel as a nested array in element 5.
                        res = kb.BE_JavaScriptCall(kf, cmds[3].GetString(), cmds[4].GetString(), cmds[5].GetKioJsValArray_UnsetSelf());
                        break;
                    }
                case 3:  // 3-BrowserEngine_ProcessCtor
                    {
                        // Handles a new renderer process. Once the list holds more than 25 pids,
                        // entries for processes that are gone are pruned. The pid is removed and
                        // added again, so it appears exactly once, at the end.
                        if (_rendererPids.Length > 25)
                            CleanOutRendererArr();

                        _rendererPids = Utils.RemoveFromArray(_rendererPids, (int)cmds[1].v);
                        _rendererPids = Utils.AddToArray(_rendererPids, (int)cmds[1].v);

                        var handlerPairs = new KioJsVal[KioJavaScript.Handlers.Count];
                        for (int i = 0; i < KioJavaScript.Handlers.Count; ++i)
                        {
                            handlerPairs[i] = KioJavaScript.Handlers[i].ToKioJsVal();
                        }

                        // The reply holds two elements: the handler pairs and the injected script.
                        // The script is rebuilt for every new renderer, so a settings change
                        // reaches renderers started afterwards.
                        var settings = new KioJsVal[2];
                        settings[0] = new KioJsVal();
                        settings[1] = new KioJsVal();
                        settings[0].Set(ref handlerPairs);
                        settings[1].Set(GetInjectedJavaScriptAllPages());
                        res.Set(ref settings);
                        break;
                    }
                case 4:  // 4-BrowserEngine_ScriptError
                    {
                        kb = Globals.BrowserEngine.FindBrowserById(cmds[1].v);
                        if (kb == null)
                            break;

                        kf = kb.FindFrameById(cmds[2].v);
                        if (kf == null)
                            break;

                        // Arguments are passed as string 6, ints 3 and 4, then string 5, in that
                        // order.
                        kb.BE_ScriptError(kf, cmds[6].GetString(), cmds[3].GetInt(), cmds[4].GetInt(), cmds[5].GetString());
                        break;
                    }
                default:
                    {
                        string msg = "Unknown request from shared mem: " + c;
                        Log.Err(msg);
                        // A reply is written before the exception is thrown, so the other process
                        // still receives an answer for this request.
                        _procCommSharedMem.Write(res);
                        throw new Exception(msg);
                    }
            }

            _procCommSharedMem.Write(res);

            // The frame is disposed only after the reply is written; the browser object is not
            // disposed here.
            if (kf != null)
            {
                kf.Dispose();
            }
            return true;
        }


        #region [Paint]
        /// <summary>
        /// Renderer pids reported through command 3. It is null until the main process runs
        /// CreateBrowserEngine.
        /// </summary>
        internal static int[] _rendererPids = null;
        /// <summary>
        /// Walks from the end so that RemoveFromArrayAt does not shift unvisited entries. A pid is
        /// dropped when GetProcessById throws, the name differs from the expected process name, or
        /// the process has exited. The explicit throw routes the last two cases into the same
        /// catch.
        /// </summary>
        private static void CleanOutRendererArr()
        {
            for (int i = _rendererPids.Length - 1; i >= 0; i-- )
            {
                try
                {
                    Process p = Process.GetProcessById(_rendererPids[i]);
                    if (p.ProcessName != "DormeRo Client" || p.HasExited)
                    {
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    _rendererPids = Utils.RemoveFromArrayAt(_rendererPids, i);
                }
            }
        }
        #endregion

        #region [Idle]
        /// <summary>
        /// Blocks until either the shared-memory read semaphore is signalled or input or a posted
        /// message is queued, for at most Int32.MaxValue ms (about 24.8 days). A result of 0 is
        /// WAIT_OBJECT_0 for the single handle, so only then is shared memory polled. A queued
        /// message returns 1 and hands control back to the engine to pump it.
        /// </summary>
        private static void OnIdle()
        {
            if(OS_Win.MsgWaitForMultipleObjects(1, new IntPtr[] { _procCommSharedMem._readSema.SafeWaitHandle.DangerousGetHandle() }, false, Int32.MaxValue, (uint)(OS_WinTypes.QueueStatusFlags.ALLEVENTS | OS_WinTypes.QueueStatusFlags.QS_POSTMESSAGE | OS_WinTypes.QueueStatusFlags.MASK)) == 0)
            {
                if (PollSharedMem() == false)
                {
                    Thread.Sleep(1);
                }
            }
        }        
        #endregion

        #region [License]
        /// <summary>
        /// 0 means no nag screen is showing; any other value is the process-uptime tick at which
        /// the shown nags close.
        /// </summary>
        private static long _closeNagScreensProcUptime = 0;
        /// <summary>
        /// Set during static initialisation: the first nag is due 180 s later under a LicenseServer
        /// licence and 60 s later otherwise. Ticks are 100 ns each, so 60 s is 600,000,000 ticks.
        /// </summary>
        private static long _nextNagProcUptime = Globals.GetProcUptimeTicks() + ((Int64)TimeSpan.TicksPerSecond * (MachineSettings.Current.licenseInfo.licenseType == MachineSettings.LicenseInfo.KWLicenseTypes.LicenseServer ? 180 : 60));
        /// <summary>
        /// Works as a two-state timer. While no nag is showing, a missing licence or lease past the
        /// deadline shows nags on the main and secondary windows for 15 s. While they show, a
        /// licence that has become valid pulls the close time to now, so they close on this same
        /// poll.
        /// </summary>
        internal static void Poll()
        {
            TotalRuntime.Poll();

            if (_closeNagScreensProcUptime == 0)
            {
                if (HaveValidLicenseOrLease() == false && Globals.GetProcUptimeTicks() >= _nextNagProcUptime)
                {
                    foreach (var browserWnd in Globals.BrowserWndList)
                    {
                        if (browserWnd.IsMainWnd || browserWnd.IsSecondary)
                        {
                            browserWnd.ShowNagScreen();
                        }
                    }

                    _closeNagScreensProcUptime = Globals.GetProcUptimeTicks() + (15 * (Int64)TimeSpan.TicksPerSecond);
                }
            }
            else
            {
                var tmp = Globals.GetProcUptimeTicks();
                if (HaveValidLicenseOrLease())
                {
                    _closeNagScreensProcUptime = tmp;
                }

                if (tmp >= _closeNagScreensProcUptime)
                {
                    CloseNagScreens();
                }
            }
        }

        /// <summary>
        /// Closes nags on every window, not only the main and secondary ones, and schedules the
        /// next one. Exit also calls it.
        /// </summary>
        internal static void CloseNagScreens()
        {
            _closeNagScreensProcUptime = 0;
            foreach (var browserWnd in Globals.BrowserWndList)
            {
                browserWnd.CloseNagScreen();
            }

            CalcNextNagRuntime();
        }

        /// <summary>
        /// The wait shrinks linearly from 1200 s toward a 60 s floor as total runtime approaches
        /// 1,800,000 s, and 15 s is added for the time the nag stays up. For example, 900,000 s of
        /// runtime gives 1200 - 600 = 600, so the next nag is due 615 s from now. From about
        /// 1,710,000 s the floor applies. An unknown runtime counts as Int32.MaxValue seconds,
        /// which also gives the floor.
        /// </summary>
        private static void CalcNextNagRuntime()
        {
            TimeSpan? runtime = TotalRuntime.CurrentValue;
            long runtimeTicks = (runtime != null ? runtime.Value.Ticks : (long)Int32.MaxValue * TimeSpan.TicksPerSecond);

            int runtimeSecs = (int)(runtimeTicks / TimeSpan.TicksPerSecond);
            int nagWaitTime;
            if(runtimeSecs < 1800000)
            {
                float nagTimePoint = runtimeSecs / 1800000.0f;
                nagWaitTime = (60 * 20) - Convert.ToInt32(nagTimePoint * (60 * 20));
                if(nagWaitTime < 60)
                {
                    nagWaitTime = 60;
                }
            }
            else
            {
                nagWaitTime = 60;
            }

            nagWaitTime = nagWaitTime + 15;
            _nextNagProcUptime = Globals.GetProcUptimeTicks() + (TimeSpan.TicksPerSecond * nagWaitTime);
        }
        #endregion

        #region [JavaScript Injection]
        /// <summary>
        /// Builds the one script each new renderer receives. It has four blocks, each guarded by a
        /// window property so that running it again in the same document does not reapply: page
        /// overrides, a document-ready initializer, overrides that run at any ready state, and a
        /// final guarded call to the initializer.
        /// </summary>
        private static String GetInjectedJavaScriptAllPages()
        {
            StringBuilder sb = new StringBuilder(1024);

            var scriptSettings = Globals.Settings.browser;

            // modify the document at all times
            {
                var blockKeys = Globals.Settings.userInput.keyBlock;

                // The saved original print function doubles as the guard for the whole override
                // block.
                sb.Append("if(!window._KioWareOrigPrint){");

                // Disable the back navigation (backspace) key.
                // This backspace handler checks if it's a read-only input element or textarea that has focus and allows backspace keypress. Otherwise it prevents the default action.
                if ((((FauxEnum<ulong>)blockKeys).ToBase() & ((FauxEnum<ulong>)Shared.UserInput.Keyboard.KeyBlock.BrowserNav).ToBase()) != 0)
                {
                    sb.Append("window.addEventListener('keydown',function(e){if(e.keyCode==8){var v=e.target,n=v.tagName.toLowerCase(),t=(v.type?v.type.toLowerCase():0);if(((n!='input'||t=='submit'||t=='button'||t=='checkbox')&&n!=='textarea')||n.readOnly||n.disabled)e.preventDefault()}});");
                }
                // Without an argument, bp blocks the print through the confirm branch; the confirm
                // message was escaped for a JavaScript string when the settings were loaded.
                sb.Append("window._KioWareOrigPrint=window.print;window.print=function(v){var bp=" + (Globals.Settings.security.blockPrinting ? 1 : 0) + ";");
                // With confirmPrint on, a call whose argument is falsy goes straight to _JsPrint
                // without a prompt when bp is 1; otherwise confirm decides. With confirmPrint off,
                // _JsPrint is always called.
                if (Globals.Settings.browser.confirmPrint)
                {
                    sb.Append("if((!v&&bp)||confirm('" + Globals.Settings.browser.confirmPrintMsg + "'))");
                }
                sb.Append("KioFrame._JsPrint(v)};");

                // The focus helper finds the element by its kionodeid attribute and reports it. On
                // focus, 300 ms later it scrolls by the amount the element's bottom reaches past
                // KioBrowser.GetHeight(1); a bottom at 900 with a height of 700 asks for 200.
                sb.Append("window._KioWareCallNodeFocusChange=function(n,f){var t=document.querySelector('[kionodeid=\"'+n+'\"]');KioBrowser._NodeFocusChange(n,f,t.tagName,t.id,t.name,t.type,t.getAttribute('kiotype'));if(f){setTimeout(function(){var b=t.getBoundingClientRect(),tb=b.top+t.offsetHeight,wh=KioBrowser.GetHeight(1),sh=parseInt(tb-wh);if(sh>0)KioBrowser._SIV(n,sh)},300)}};");

                sb.Append("window._KioWareSIV=function(h){var e=document.body,l=e.scrollHeight-e.scrollTop-h;e.scrollTop+=h};");
                
                scriptSettings.geolocation.ToJSPrototype(sb);

                // Removes pushState and replaceState from both the history object and
                // History.prototype, so pages cannot reach them through either path.
                if (Globals.Settings.security.browsingACL.disableJsHistoryState)
                {
                    sb.Append("history.pushState=history.replaceState=history.state=History.prototype.pushState=History.prototype.replaceState=undefined;");
                }

                sb.Append('}');
            }

            // initialize KioWare stuff once the document is ready
            {
                // The initializer registers itself on readystatechange until the document is no
                // longer loading and the configured parent property exists; a value of body, for
                // example, checks document.body. A window flag then lets _DocReady and the custom
                // scripts run only once per document.
                sb.Append("if(!window._KioWareInjected){window._KioWareInjected=function(){if(document.readyState=='loading'||!document." + scriptSettings.parentElCustomJavaScriptAllPages + "){document.addEventListener('readystatechange',_KioWareInjected)}else if(!window._KioWareDocReady){window._KioWareDocReady=1;KioBrowser._DocReady();");

                if (Globals.Settings.browser.overrideDomUploadCapture)
                {
                    // File inputs that carry a capture attribute get an accept value of
                    // image/kiocapture.
                    sb.Append("var _KioWareTempFileEls=document.querySelectorAll('input[type=\"file\"]');for(var i=0; i<_KioWareTempFileEls.length;++i){var e=_KioWareTempFileEls[i];if(e.getAttribute('capture')!=null)e.setAttribute('accept','image/kiocapture')}");
                }

                // The setting's script and each add-in script are joined, and a ';' is added
                // wherever one is missing at the end.
                var customJs = new StringBuilder();
                if (!string.IsNullOrEmpty(scriptSettings.customJavaScriptAllPages))
                {
                    customJs.Append(scriptSettings.customJavaScriptAllPages);
                    if (!scriptSettings.customJavaScriptAllPages.EndsWith(";"))
                    {
                        customJs.Append(';');
                    }
                }

                foreach (var js in AddinManager.GetGlobalCustomJavaScript())
                {
                    customJs.Append(js);
                    if (!js.EndsWith(";"))
                    {
                        customJs.Append(';');
                    }
                }

                if (customJs.Length != 0)
                {
                    // The text is escaped with JavaScriptStringEncode for the single-quoted
                    // literal and set as a new script element's innerHTML. It ends with a flag
                    // assignment, so a syntax error anywhere in the combined text leaves the flag
                    // unset and is logged with the page location.
                    sb.Append("var s=document.createElement('script');s.innerHTML='");
                    sb.Append(HttpUtility.JavaScriptStringEncode(customJs.ToString()));
                    sb.Append("window._KioWareCustomJsInjected=1';document." + scriptSettings.parentElCustomJavaScriptAllPages + ".appendChild(s);if(!window._KioWareCustomJsInjected)KioApp._LE('Custom JavaScript could not be injected into: '+window.location);");
                }

                // Inline scripts are written into the initializer unescaped and run in its scope,
                // followed by their own flag.
                customJs.Clear();
                if (!string.IsNullOrEmpty(scriptSettings.customJavaScriptAllPagesInline))
                {
                    customJs.Append(scriptSettings.customJavaScriptAllPagesInline);
                    if (!scriptSettings.customJavaScriptAllPagesInline.EndsWith(";"))
                    {
                        customJs.Append(';');
                    }
                }

                foreach (var js in AddinManager.GetGlobalCustomInlineJavaScript())
                {
                    customJs.Append(js);
                    if (!js.EndsWith(";"))
                    {
                        customJs.Append(';');
                    }
                }

                if (customJs.Length != 0)
                {
                    sb.Append(customJs.ToString() + "window._KioWareCustomInlineJsInjected=1;");
                }

                sb.Append("}}}");
            }

            // will run on any ready state
            {
                // Runs once per window, whatever the ready state. Move and resize calls are
                // redirected to KioBrowser, and the third argument 1 marks the relative By
                // variants. The no-doc-ready setting and add-in scripts are appended raw.
                sb.Append("if(!window._KioWareInjectedNoDocReady){window._KioWareInjectedNoDocReady=1;");

                sb.Append("window.moveTo=function(x,y){KioBrowser.Move(x,y)};window.moveBy=function(x,y){KioBrowser.Move(x,y,1)};");
                sb.Append("window.resizeTo=function(w,h){KioBrowser.Resize(w,h)};window.resizeBy=function(w,h){KioBrowser.Resize(w,h,1)};");

                if (!string.IsNullOrEmpty(scriptSettings.customJavaScriptAllPagesNoDocReady))
                {
                    sb.Append(scriptSettings.customJavaScriptAllPagesNoDocReady);
                    if(!scriptSettings.customJavaScriptAllPagesNoDocReady.EndsWith(";"))
                    {
                        sb.Append(';');
                    }
                }

                foreach (var js in AddinManager.GetGlobalExecutedJavaScript())
                {
                    sb.Append(js);
                    if (!js.EndsWith(";"))
                    {
                        sb.Append(';');
                    }
                }

                sb.Append('}');
            }

            // do modify things
            {
                // Runs the initializer at once; an error thrown from this first call is logged
                // with the page location instead of stopping the rest of the page's script.
                sb.Append("try{_KioWareInjected()}catch(ex){KioApp._LE('JavaScript could not be injected.  '+ex+' : '+window.location)}");
            }

            return sb.ToString();
        }
        #endregion
        #endregion

        #region "SetThreadExecutionState"
        /// <summary>
        /// Cached so that the Win32 call is made only when the combined flags actually change.
        /// </summary>
        private static OS_Win.ExecutionState _cExecutionState = OS_Win.ExecutionState.Continuous;
        /// <summary>
        /// A null argument leaves its flag as it is, true sets it and false clears it. For example,
        /// from Continuous, displayRequired true gives Continuous|DisplayRequired and returns true;
        /// the same call again returns false. The OS call is raised through the main thread sync
        /// object, because the execution state belongs to the thread that sets it.
        /// </summary>
        public static bool SetThreadExecutionState(
            bool? displayRequired = null,
            bool? taskWake = null)
        {
            OS_Win.ExecutionState newFlag = _cExecutionState;
            if (displayRequired != null)
            {
                if (displayRequired.Value)
                {
                    newFlag |= OS_Win.ExecutionState.DisplayRequired;
                }
                else
                {
                    newFlag &= ~OS_Win.ExecutionState.DisplayRequired;
                }
            }
            if (taskWake != null)
            {
                if (taskWake.Value)
                {
                    newFlag |= OS_Win.ExecutionState.SystemRequired;
                }
                else
                {
                    newFlag &= ~OS_Win.ExecutionState.SystemRequired;
                }
            }

            if (newFlag != _cExecutionState)
            {
                _cExecutionState = newFlag;

                EventInvoker.Raise(new Action<OS_Win.ExecutionState>(tes =>
                {
                    OS_Win.SetThreadExecutionState(tes);
                }), _cExecutionState, Globals.MainThreadSyncObject);

                return true;
            }

            return false;
        }
        #endregion

        #region [Is Running as Client and Server]
        /// <summary>
        /// A Short licence counts only in the first instance. LicenseServer licences defer to the
        /// lease check, and any other licence type returns false, which lets Poll show nag screens.
        /// </summary>
        internal static bool HaveValidLicenseOrLease()
        {
            var licInfo = MachineSettings.Current.licenseInfo;
            switch (licInfo.licenseType)
            {
                case MachineSettings.LicenseInfo.KWLicenseTypes.Short:
                    return IsFirstInstance && licInfo.IsValid;
                case MachineSettings.LicenseInfo.KWLicenseTypes.LicenseServer:
                    return Shared.LicenseServer.LicenseServerHelper.HasValidLease();
            }
            return false;
        }
        #endregion
    }
    #endregion
}
