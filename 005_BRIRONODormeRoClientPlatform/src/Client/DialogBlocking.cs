/*
 * Watches desktop windows and closes, minimizes or hides those that match the configured dialog
 * rules, as well as print dialogs of this process and dialogs of a TWAIN device process. Load
 * prepares the rules and starts a dedicated thread whose hidden ProcHookWnd receives three kinds
 * of message: shell hook notifications, messages from the native hook DLL (and, on 64-bit Windows,
 * from a separate 64-bit runner process), and poll requests. Every path ends in CheckWindow, which
 * returns 1 when it acted; the window procedure then gives focus back to the last remembered
 * desktop window, and otherwise forwards the message to the taskbar. Stop undoes the hooks, asks
 * the runner to close and posts WM_CLOSE so the thread loop ends. The static fields are shared
 * between the hook thread and the calling thread.
 */
namespace BRIRONO.DormeRo.Client.Platform.Client {
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using BRIRONO.DormeRo.Client.Platform.Shared;
    using BRIRONO.DormeRo.Client.Platform.Client.Devices;
    using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;

    using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
    using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;

    using static BRIRONO.DormeRo.Client.Platform.Shared.KioNativeWnd;
    using static BRIRONO.DormeRo.Client.Platform.Shared.OS_Win;
    using static BRIRONO.DormeRo.Client.Platform.Shared.Globals;
    
    using _ss = BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
    using _sec = BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security;
    using _UI = BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface;
    using _dev = BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
    using Runtime = System.Runtime;
    using Collections = System.Collections;

    internal static class DialogBlocking {
        /// <summary>
        /// Passed to every handled-dialog and print log call below, so a dialog that is handled
        /// over and over goes through one shared throttle.
        /// </summary>
        private static Log.SlidingThrottle
            _logThrottle = new Log.SlidingThrottle(7, 60, LogType.Err | LogType.Warn);
        
        /// <summary>
        /// Kept in a static field so the delegate handed to native EnumWindows stays referenced for
        /// as long as native code may call it.
        /// </summary>
        private static OS_Win.EnumWindowsDelegate
            _enumWindowsDel;
        
        /// <summary>
        /// Set by Load when any rule has an action other than DoNothing, or when a print setting is
        /// on. It is never reset, and while it is false Poll and CheckWindow return at once.
        /// </summary>
        private static bool
            hasBlockRules;
        internal static bool
            lookForPrintDlg;
        private static Thread
            _thread;
        /// <summary>
        /// Handle of the ProcHookWnd created on the hook thread. Load waits until this is nonzero,
        /// then passes it to the native hooks, the runner command line and the shell hook
        /// registration; Stop posts WM_CLOSE to it.
        /// </summary>
        internal static IntPtr
            _threadMsgHwnd;
        private static Process
            _hookRunnerProc;
        /// <summary>
        /// Process uptime in milliseconds at the last poll that actually enumerated windows.
        /// </summary>
        private static long
            _lastPollMs;

        //--------------------------------------------------------------------------------
        // internal class
        //--------------------------------------------------------------------------------
        // message handling code on separate thread to prevent app from hanging when the main thread is hung
        internal class ProcHookWnd : Form {
            /// <summary>
            /// Runs on the hook thread. In each branch a Result of 1 means CheckWindow handled the
            /// window, and that value decides what happens after the switch.
            /// </summary>
            protected override void WndProc(ref Message msg) {
                switch (msg.Msg) {
                    //---------------------------
                    // Poll
                    //--------------------
                    case (int)KioApp.KioMsg.PollDialogBlocking :
                        Poll();
                        break;

                    ////---------------------------
                    // SetHooks
                    //--------------------
                    case (int)KioApp.KioMsg.ProcHook :
                        // Native hook messages carry the hook event code in WParam and the window
                        // handle in LParam.
                        uint hookEvent = (uint)(int)msg.WParam;
                        var hwnd = msg.LParam;
                        // The taskbar and null handles are never checked or remembered.
                        if (hwnd != UserInterface.TaskbarHwnd && hwnd != IntPtr.Zero) {
                            switch (hookEvent) {
                                case 0x2:
                                    // A window that CheckWindow handled is marked with Result 1.
                                    // Any other window, except the on-screen keyboard, becomes the
                                    // remembered active window that focus returns to after a later
                                    // dialog is handled.
                                    if (CheckWindow(hwnd, false) == 1) {
                                        msg.Result = (IntPtr)1;
                                    
                                    // let us know if hwnd changes (e.g. to open a kiosk keyboard window)
                                    // we guard against the active kiosk keyboard window as it outlives our app
                                    // and accessing methods on it produces an exception 
                                    } else if (hwnd != UserInterface._vkWnd.Handle)
                                        Globals.ActiveDesktopWnd = hwnd;
                                    break;
                                
                                // _KioKeyboard.WindowPosChanged doesn't work well
                                case 0x3:
                                    // Invoke runs OnKeyboardClosed on the main window's thread and
                                    // waits for it to finish before this hook thread continues.
                                    if (hwnd == UserInterface._vkWnd.Handle) {
                                        KioApp.MainWnd.Invoke(new System.Action(() => {
                                            UserInterface.OnKeyboardClosed();
                                        }));
                                    }
                                    break;
                            }
                        }
                        break;

                    default:
                        //---------------------------
                        // Shell hook message
                        //--------------------
                        // fires when taskman is moved or made to appear on top, elevation dialog should come on top
                        if (msg.LParam != UserInterface.TaskbarHwnd && msg.LParam != IntPtr.Zero && msg.Msg == WM_SHELLHOOKMESSAGE) {
                            uint shellEvent = (uint)(int)msg.WParam;
                            switch (shellEvent) {
                                // Activation is handled like hook event 2: the window is checked,
                                // or else it is remembered as the active desktop window.
                                case 0x0004 /*HSHELL_WINDOWACTIVATED*/:
                                case 0x8004 /*HSHELL_RUDEAPPACTIVATED*/:
                                    if (CheckWindow(msg.LParam, false) == 1)
                                        msg.Result = (IntPtr)1;
                                    else if (msg.LParam != UserInterface._vkWnd.Handle)
                                        Globals.ActiveDesktopWnd = msg.LParam;
                                    break;

                                // Created or replaced windows are only checked; they never update
                                // the remembered active window.
                                case 0x0001 /*HSHELL_WINDOWCREATED*/:
                                case 0x000D /*HSHELL_WINDOWREPLACED*/:
                                    if (CheckWindow(msg.LParam, false) == 1)
                                        msg.Result = (IntPtr)1;
                                    break;

                                // _KioKeyboard.WindowPosChanged doesn't work well
                                case 0x0002 /*HSHELL_WINDOWDESTROYED*/:
                                    // The keyboard window's destruction is detected here as well
                                    // as through hook event 3.
                                    if (msg.LParam == UserInterface._vkWnd.Handle) {
                                        KioApp.MainWnd.Invoke(new System.Action(() => {
                                            UserInterface.OnKeyboardClosed();
                                        }));
                                    }
                                    break;
                            }
                        }
                        break;
                }
                
                // Example: when a blocked dialog is activated, CheckWindow returns 1 and focus
                // goes back to ActiveDesktopWnd. Otherwise, once the taskbar handle is known, the
                // same message with its arguments is reposted to the taskbar window, including
                // poll and unmatched messages.
                if (msg.Result == (IntPtr)1) {
                    SetForegroundWindow(Globals.ActiveDesktopWnd);
                } else if (UserInterface.TaskbarHwnd != IntPtr.Zero) {
                    PostMessage(UserInterface.TaskbarHwnd, (uint)msg.Msg, msg.WParam, msg.LParam);
                }
                
                // Default processing still runs for every message, including the WM_CLOSE and
                // destroy handling of this form.
                base.WndProc(ref msg);
            } // WndProc
        } // _ProcHookWnd
        
        /// <summary>
        /// Entry points of the 32-bit native hook DLL. Load treats a return value of 0 from
        /// SetHooks as success; the UnHook result is ignored by Stop.
        /// </summary>
        [DllImport("DormeRo_Client_Platform_Hook32", EntryPoint = "SetHooks", CallingConvention = CallingConvention.Cdecl)]
        static extern int SetProcHooks(IntPtr msgWnd, KioApp.KioMsg msgId);
        
        [DllImport("DormeRo_Client_Platform_Hook32", EntryPoint = "UnHook", CallingConvention = CallingConvention.Cdecl)]
        static extern int UnHookProcHooks();


        #region Public interface

        /// <summary>
        /// True only after SetProcHooks returned 0 in Load.
        /// </summary>
        public static bool HookEnabled { get; private set; }

        /// <summary>
        /// Call once before Stop. The order matters: normalize the rules, start the hook thread,
        /// end stale runners, wait for the thread's window handle, start the 64-bit runner,
        /// register the shell hook, then set the native hooks.
        /// </summary>
        public static void Load() {
            // init
            if (Globals.Settings.security.handledDialogs == null)
                Globals.Settings.security.handledDialogs = new KWObservableCollection<_sec.HandledDialog>();

            // Null lists become empty, an empty pattern becomes ".*" so it matches any text, and a
            // null class becomes "", which CheckWindow treats as any class. Patterns are compiled
            // once here; an invalid pattern makes the Regex constructor throw out of Load.
            foreach (var dlg in Globals.Settings.security.handledDialogs) {
                if (dlg.childControls == null)
                    dlg.childControls = new KWObservableCollection<_sec.HandledDialog.ChildControl>();
                
                // compile regexes
                if (string.IsNullOrEmpty(dlg.titleRegex))
                    dlg.titleRegex = ".*";
                dlg._titleRegex = new Regex(dlg.titleRegex, RegexOptions.Singleline | RegexOptions.Compiled);
                if (dlg.className == null)
                    dlg.className = "";

                foreach (var iChildControl in dlg.childControls) {
                    if (string.IsNullOrEmpty(iChildControl.txtRegex))
                        iChildControl.txtRegex = ".*";
                    iChildControl._txtRegex = new Regex(iChildControl.txtRegex, RegexOptions.Singleline | RegexOptions.Compiled);
                    if (iChildControl.className == null)
                        iChildControl.className = "";
                }

                // A DoNothing rule still takes part in matching, but on its own it does not enable
                // checking.
                if (dlg.action != _sec.HandledDialog.HandledDialogActions.DoNothing)
                    hasBlockRules = true;
            } // foreach (handledDialogs..

            // some dialogs are blocked if a setting is enabled
            if (Globals.Settings.security.autoPrint || Globals.Settings.security.blockPrinting)
                hasBlockRules = lookForPrintDlg = true;

            // start 
            _enumWindowsDel = new OS_Win.EnumWindowsDelegate(EnumWindowsCB);
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // ThreadLoop sees WM_CLOSE.
            _thread = new Thread(ThreadLoop);
            _thread.Start();

            // kill hook runner procs
            var sid = OS_Win.GetProcSid(Process.GetCurrentProcess().Handle);
            // Only runner processes owned by the same user SID as this process are ended. Each one
            // is first asked to close through its main window, or through a window found by its
            // title, and given up to 1 s; if it is still running it is killed, followed by a 1 s
            // pause. Errors are logged per process and the loop goes on.
            var procs = Process.GetProcesses();
            foreach (var proc in procs) {
                try {
                    if (proc.ProcessName.Equals("DormeRo_Client_Platform_Hook_Runner64", StringComparison.CurrentCultureIgnoreCase)
                    && sid == OS_Win.GetProcSid(proc.Handle)) {
                        if (proc.CloseMainWindow() || CloseHookRunnerByTitle())
                            proc.WaitForExit(1000);
                        if (!proc.HasExited) {
                            proc.Kill();
                            Thread.Sleep(1000);
                        }
                    }
                } catch (Exception x) {
                    Log.Err($"Could not close old hook runner.\n\n{ x.Message }");
                }
            }
            // wait until _threadMsgHwnd is initialized
            while (_threadMsgHwnd == IntPtr.Zero) Thread.Sleep(10);
            
            // run 64-bit hook runner process - a 32-bit application can only ever access 32-bit processes 
            if (Environment.Is64BitOperatingSystem) {
                // Runs only on 64-bit Windows. The arguments are the decimal window handle and the
                // ProcHook message ID; for example, handle 0x1A2B gives "6699 " followed by the
                // ID. The wait loop above guarantees the handle is nonzero. If the start fails,
                // _hookRunnerProc stays null and Stop skips CloseMainWindow.
                var startInfo = new ProcessStartInfo(Globals.GetInstallDir() + @"DormeRo_Client_Platform_Hook_Runner64",
                    ((IntPtr)_threadMsgHwnd).ToInt64().ToString() + " " + (uint)KioApp.KioMsg.ProcHook);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                try {
                    _hookRunnerProc = Process.Start(startInfo);
                } catch (Exception x) {
                    Log.Err($"Could not start hook runner.\n\n{ x.Message }");
                }
            }

            // prepare a generic window procedure hook for monitoring _handledDialogs
            SetShellHook();
            
            // On a nonzero return the error code is logged and HookEnabled stays false; a failure
            // of SetShellHook above is only logged inside it.
            var ret = SetProcHooks(_threadMsgHwnd, KioApp.KioMsg.ProcHook);
            if (ret != 0)
                Log.Err($"Could not set hook for dialog blocking, err {ret}");
            else
                HookEnabled = true;
        } // Load


        /// <summary>
        /// Order: remove the native hooks, ask the runner to close, deregister the shell hook, then
        /// post WM_CLOSE, which ThreadLoop catches to leave its loop.
        /// </summary>
        internal static void Stop() {
            // unhook system wide hooks
            UnHookProcHooks();
            
            // kill sub-process hook runner process 
            try {
                // If CloseMainWindow returns false, the runner is looked up by window title
                // instead; any exception here is ignored.
                if (_hookRunnerProc != null && !_hookRunnerProc.CloseMainWindow())
                    CloseHookRunnerByTitle();
            } catch (Exception) {
                ;
            }
            
            // unregister shell hook window, it should then register a WM_DESTROY message for the window
            DeregisterShellHookWindow(_threadMsgHwnd);

            // ensure the thread I/O message loop exits
            if (_threadMsgHwnd != IntPtr.Zero)
                PostMessage(_threadMsgHwnd, 0x0010 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero);
        } // Stop
        #endregion // Public interface
        
        #region Private methods
        
        /// <summary>
        /// Finds one top-level window with the runner's title and posts WM_CLOSE to it. Returning
        /// true means the message was posted, not that the runner has exited.
        /// </summary>
        private static bool CloseHookRunnerByTitle() {
            var h = FindWindow(null, "DormeRo_Client_Platform_Hook_Runner64");
            if (h == IntPtr.Zero)
                return false;
            PostMessage(h, 0x0010 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero);
            return true;
        }

        //------------------------------------------------------------
        // ThreadLoop()
        //--------------------
        // dialog blocking - MESSAGE HANDLER for the Hook thread
        //------------------------------------------------------------
        private static void ThreadLoop() {
            // The form is created on this thread, so its messages are dispatched here; publishing
            // its handle releases the wait in Load.
            var msgWindow = new ProcHookWnd();
            _threadMsgHwnd = msgWindow.Handle;

            while (true) {
                MSG msg;
                // A WM_CLOSE retrieved here (as posted by Stop) ends the loop before dispatch.
                // Every other message is dispatched without TranslateMessage.
                if (GetMessage(out msg, IntPtr.Zero, 0, 0)) {
                    var wm = msg.message;
                    if (wm == 0x0010 /*WM_CLOSE*/)
                        break;
                    DispatchMessage(ref msg);
                }
            }
        } // ThreadLoop

        //------------------------------------------------------------
        // SetShellHook
        //--------------------
        // dialog blocking - prepare a generic window procedure hook for monitoring _handledDialogs
        //------------------------------------------------------------
        private static bool SetShellHook() {
            // Registers the thread's window as the task manager window and then as a shell hook
            // window. Returns false only when RegisterShellHookWindow fails.
            var hwnd = _threadMsgHwnd;
            SetTaskmanWindow(hwnd);
            
            // RegisterWindowMessage returns the same ID for the same string anywhere in the
            // session; WndProc's default branch compares against this value.
            WM_SHELLHOOKMESSAGE = RegisterWindowMessage("SHELLHOOK");
            if (RegisterShellHookWindow(hwnd) == false) {
                Log.Err($"Could not register shell hook window");
                return false;
            }
            return true;
        } // SetShellHook
        
        //------------------------------------------------------------
        // Poll()
        //------------------------------------------------------------
        // _ProcHookWnd calls this on the poll message; runs at most every 500ms.
        private static void Poll() {
            // Example of the 500 ms gate: with the last poll at 10000 ms, a call at 10300 returns
            // (300 < 500), while a call at 10600 runs and stores 10600.
            if (hasBlockRules == false)
                return;

            var procUptimeMs = Shared.Globals.GetProcUptimeMs();
            if (procUptimeMs - _lastPollMs < 500)
                return;
            _lastPollMs = procUptimeMs;

            // Each top-level window goes through CheckWindow with requireVisible set, so polling
            // skips hidden windows, while hook events check them too.
            EnumWindows(_enumWindowsDel, IntPtr.Zero);
        } // Poll

        //------------------------------------------------------------
        // CheckWindow()
        //--------------------
        // _ProcHookWnd will call this when windows are created or activated.
        // <param name="requireVisible">windows will not be checked if this is true and they are not visible
        // <returns>1: dialog was handled</returns>
        //------------------------------------------------------------
        private static int CheckWindow(IntPtr h, bool requireVisible) {
            // Returns 1 when handled and 0 when nothing matched or an action failed. It returns -1
            // when a rule matched but no action was taken, for example a DoNothing rule, Minimize
            // on a window already minimized, or Hide on a window already hidden.
            if (hasBlockRules == false || (requireVisible && IsWindowVisible(h) == false))
                return 0;
            
            // Class and title are read up to 256 characters; null means the read failed and the
            // window is skipped.
            var className = GetClassName(h, 256); // could fail if h by then is invalid
            if (className == null)
                return 0;
            
            var windowText = GetWindowText(h, 256);
            if (windowText == null)
                return 0;

            // dialog blocking - handle built-in Windows print dlg
            if (lookForPrintDlg && className == "#32770" && IsOurProcPrintDlg(h)) {
                var prctimes = 0;
                const int MAXTIMES = 30;
                // Because monzout is !blockPrinting, the test in the loop reduces to
                // blockPrinting: when blocking, WM_CLOSE is posted; otherwise a WM_COMMAND with ID
                // 1 (IDOK) is posted.
                var monzout = !Globals.Settings.security.blockPrinting;
                // The message is re-posted up to 30 times, 10 ms apart, until the window is gone.
                for (; prctimes < MAXTIMES; prctimes++) {
                    if (Globals.Settings.security.blockPrinting && !monzout) {
                        PostMessage(h, 0x0010 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero);
                    } else {
                        // auto-print with dialog or without dialog,
                        // if monzout=1 means "print with dialog".
                        PostMessage(h, 0x0111 /*WM_COMMAND*/, (IntPtr)1, IntPtr.Zero);
                    }
                    if (IsWindow(h) == false)
                        break;
                    Thread.Sleep(10);
                }
                // prctimes < MAXTIMES means the dialog closed within the attempts; only then is it
                // logged and, for auto-print, counted. The method returns 1 either way.
                if (prctimes < MAXTIMES) {
                    if (Globals.Settings.security.blockPrinting && !monzout) {
                        if (Globals.Settings.security.logHandledDialogs)
                            Log.Warn("Print dialog blocked", _logThrottle);
                    } else {
                        if (Globals.Settings.security.logHandledDialogs)
                            Log.Info("Print dialog auto-print", _logThrottle);
                        RuntimeStats.printCount++;
                    }
                }
                return 1;
            }

            // Rules are tried in order and the first rule that matches ends the search. The class
            // comparison ignores case, and an empty class matches any class.
            foreach (var dlg in Globals.Settings.security.handledDialogs) {
                // first filter by class and title
                if (dlg.className.Length != 0 && String.Compare(dlg.className, className, true) != 0)
                    continue;
                if (dlg._titleRegex.IsMatch(windowText) == false)
                    continue;

                // optionally filter by contents
                int i;
                // Every listed child must match: it must be found by its dialog ID, pass the
                // optional class filter and have text matching the regex. Example: with two child
                // rules and the second ID missing, the loop breaks at i = 1, and since 1 < 2 the
                // rule is skipped.
                for (i = 0; i < dlg.childControls.Count; i++) {
                    var iChildControl = dlg.childControls[i];
                    var iChild = GetDlgItem(h, iChildControl.id);
                    if (iChild == IntPtr.Zero)
                        break;
                    // filter by class
                    var iChildClassName = GetClassName(iChild, 256);
                    if (iChildClassName == null || (iChildControl.className.Length != 0 && (String.Compare(iChildControl.className, iChildClassName, true) != 0)))
                        break;
                    // filter by contents
                    var closeText = GetWindowText(iChild, 256);
                    if (closeText == null || iChildControl._txtRegex.IsMatch(closeText) == false)
                        break;
                }
                if (i < dlg.childControls.Count)
                    continue;

                // close (cancel) dialog
                var succ = -1;
                // Close button: well known Window ids
                if (dlg.action == _sec.HandledDialog.HandledDialogActions.UseCloseID) {
                    // For UseCloseID, a zero ID, a missing button or a failed post returns 0 at
                    // once, without trying the later rules. Otherwise WM_COMMAND is posted with
                    // the button ID as WParam.
                    if (dlg.closeId == 0)
                        return 0;
                    var btnClose = GetDlgItem(h, dlg.closeId);
                    if (btnClose == IntPtr.Zero)
                        return 0;
                    if (PostMessage(h, 0x0111 /*WM_COMMAND*/, (IntPtr)dlg.closeId, IntPtr.Zero) == false)
                        return 0;
                    succ = 1;
                // Cancel
                } else if (dlg.action == _sec.HandledDialog.HandledDialogActions.UseWMCLOSE) {
                    if (PostMessage(h, 0x0010 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero) == true)
                        succ = 1;
                // Minimize
                } else if (dlg.action == _sec.HandledDialog.HandledDialogActions.Minimize) {
                    // KioNativeWnd wraps the handle; a window that is already minimized leaves
                    // succ at -1.
                    var hostWin = new KioNativeWnd(h);
                    if (!hostWin.IsMinimized())
                        succ = hostWin.Minimize() ? 1 : 0;
                // Hide
                } else if (dlg.action == _sec.HandledDialog.HandledDialogActions.Hide) {
                    var hostWin = new KioNativeWnd(h);
                    if (hostWin.IsVisible())
                        succ = hostWin.Hide() ? 1 : 0;
                }

                // Messages are sent only for succ 1 and when the public log level is not Off.
                // Example: with showHandledMsg and logHandledDialogs both on and the level at
                // Normal, only the log entry is written and no on-screen message is shown.
                if (succ == 1 && Globals.Settings.userInterface.publicLogLevel != _UI.PublicLogLevel.Off) {
                    if (dlg.showHandledMsg || Globals.Settings.security.logHandledDialogs) {
                        if (Globals.Settings.security.logHandledDialogs)
                            Log.Warn($"Handled Dialog:\nAction: {dlg.action}\nClass: {dlg.className}\nTitle: {dlg.titleRegex}" +
                                $"\nMsg: {(dlg.handledMsg == null ? string.Empty : dlg.handledMsg)}", _logThrottle);

                        // show alerts to end-users in a non-muting message control
                        if (dlg.showHandledMsg) {
                            if (!Globals.Settings.security.logHandledDialogs || Globals.Settings.userInterface.publicLogLevel != _UI.PublicLogLevel.Normal)
                                Globals.MainBrowserWnd.MessageControl.Invoke(new Action(() => {
                                    Globals.MainBrowserWnd.MessageControl.AddMessage(dlg.handledMsg);
                                }));
                        }
                    }
                }

                // Returns for the first matching rule even when succ is -1, so the TWAIN check
                // below is not reached.
                return succ;
            } // foreach _handledDialogs..

            // TWAIN dialog blocking
            if (TwainDevice._s_oneInstanceExists && KioApp.Ready && windowText != "DormeRo_Client_TwainApp") {
                foreach (KioDevice dev in Globals.Devices) {
                    if (dev.Setts.cat == _dev.DeviceCategories.Input && dev.SettsAsInputDev.type == _dev.InputDevice.InputDeviceTypes.Twain) {
                        uint pid = 0;
                        GetWindowThreadProcessId(h, out pid);
                        // A window is closed only when its owning process ID is nonzero and equals
                        // the TWAIN process ID recorded by that device's interface.
                        if ((dev.Interface as TwainDeviceInterface)._twainProcPid == pid && pid != 0
                        && PostMessage(h, 0x0010 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero) == true) {
                            if (dev.Setts.debug) Log.Warn("Closed a Twain process dialog with title: " + windowText);
                            return 1;
                        }
                        // A busy scanner keeps an active session alive: Begin restarts only its inactivity countdown.
                        if (dev.IsBusy() && UserSession.Active) {
                            UserSession.Begin(false);
                        }
                    }
                }
            }

            // Reached when no rule matched and no TWAIN dialog was closed.
            return 0;
        } // CheckWindow
        
        // Thanks to https://www.codeproject.com/Articles/1149416/Display-Custom-Print-Dialog-for-Applications-Taski
        //------------------------------------------------------------
        // IsOurProcPrintDlg
        //--------------------
        // We exclude other processes here to prevent interference
        //------------------------------------------------------------
        private static bool IsOurProcPrintDlg(IntPtr h) {
            // To qualify, the window must belong to this process and contain control 0x3020, a
            // child "#32770" dialog holding item 0x430, and item 1; the first missing part returns
            // false.
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            if (Process.GetCurrentProcess().Id != (int)pid)
                return false;
            var pp = GetDlgItem(h, 0x3020); //looking for Page Range Control
            if (pp == IntPtr.Zero)
                return false;
            pp = GetWindow(h, 5 /*GW_CHILD*/);
            if (pp == IntPtr.Zero)
                return false;
            do {
                // Reading 16 characters is enough to compare against the six-character "#32770".
                var className = GetClassName(pp, 16);
                if (className == "#32770") //looking for Units section
                    break;
                pp = GetWindow(pp, 2 /*GW_HWNDNEXT*/);
            } while (pp != IntPtr.Zero);
            if (pp == IntPtr.Zero)
                return false;
            pp = GetDlgItem(pp, 0x430);
            if (pp == IntPtr.Zero)
                return false;
            pp = GetDlgItem(h, 0x1);
            return pp != IntPtr.Zero;
        }

        // OS_Win.EnumWindows() callback
        private static bool EnumWindowsCB(IntPtr h, IntPtr lp) {
            // The result of the check is ignored; returning true keeps EnumWindows going through
            // all top-level windows.
            CheckWindow(h, true);
            return true;
        }
        #endregion // Private methods
    } // DialogBlocking
} // NS
