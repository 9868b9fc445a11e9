/*
 * Starts up and shuts down the main process of the browser client. The constructor loads settings
 * from the default JSON file, or uses defaults when there is no file. For the main process it then
 * adjusts those settings, registers with the service, sets power and screen saver state, creates
 * the main browser window, installs keyboard and mouse hooks and loads add-ins. OnAppExit is wired
 * to Application.ApplicationExit and undoes these steps in turn, then stops the browser engine.
 * CheckKillRenderers runs on its own thread to wait out or terminate leftover renderer processes,
 * and the screen saver flag carries state from startup to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;
using BRIRONO.Shared.UtilityLib;
using Microsoft.Win32;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard;
using BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Mouse;
using BRIRONO.DormeRo.Client.Platform.Addins;
using BRIRONO.DormeRo.Client.Platform.Service;

namespace BRIRONO.DormeRo.Client.Platform.Client {
    /// <summary>
    /// ApplicationExit is subscribed before the process-type check, so OnAppExit also runs in
    /// sub-processes, where it only does the garbage collection, engine shutdown and renderer
    /// check.
    /// </summary>
    class _AppContext : ApplicationContext {
        internal _AppContext() {
            // The same settings object is published through Globals.Settings, so edits made
            // through either name below change one instance.
            var settings = File.Exists(Globals.DefaultSettingsPath) ? KioSettings.FromJSONFile(Globals.DefaultSettingsPath) : new KioSettings();
            Globals.Settings = settings;
            Application.ApplicationExit += OnAppExit;

            // Sub-processes stop here with only the settings loaded; everything after this is
            // main-process setup.
            if (Program._subProcType != (int)ConfigSwitches.ProcType.Main) {
                return;
            }

            General.Init();

            // Licenses below Full fall back from device-based inactivity to the timer, keep only
            // the first attract display, and have their device list emptied.
            if (MachineSettings.Current.licenseInfo.model < MachineSettings.LicenseInfo.Model.Full) {
                if (Globals.Settings.userSession.inactivityMode == KioSettings.UserSession.InactivityModes.UseDevice) {
                    Globals.Settings.userSession.inactivityMode = KioSettings.UserSession.InactivityModes.UseTimer;
                }
                if (Globals.Settings.userSession.attractDisplays.Count > 1) {
                    var newAttractDisplays = new KWObservableCollection<KioSettings.UserSession.AttractDisplay>();
                    newAttractDisplays.Add(Globals.Settings.userSession.attractDisplays[0]);
                    Globals.Settings.userSession.attractDisplays = newAttractDisplays;
                }
                if (Globals.Settings.devices.deviceList.Count != 0) {
                    Globals.Settings.devices.deviceList = new KWObservableCollection<KioSettings.Devices.Device>();
                }
            }

            // An empty start page is replaced by the bundled DefaultStart.html as an absolute file
            // URI; a configured one goes through EnsureValidProtocol instead.
            if (string.IsNullOrEmpty(settings.userSession.MainDisplay.startPage))
                settings.userSession.MainDisplay.startPage = new Uri(Globals.GetAssetFilePath("DefaultStart.html")).AbsoluteUri;
            else
                settings.userSession.MainDisplay.startPage = Utils.EnsureValidProtocol(settings.userSession.MainDisplay.startPage);
            // The remote settings URL is only normalized when remote settings are enabled.
            if (settings.general.remoteSettingsEnabled) {
                settings.general.remoteSettingsUrl = Utils.EnsureValidProtocol(settings.general.remoteSettingsUrl);
            }
            settings.kwServer.serverUrl = Utils.EnsureValidProtocol(settings.kwServer.serverUrl);

            // When no exit handlers are configured the flag is forced off, so it cannot be true
            // with a null or empty list.
            if (settings.security.exitHandlers == null || settings.security.exitHandlers.Count == 0) {
                settings.security.useExitHandlers = false;
            }
            if (settings.security.protocolACL == null) {
                settings.security.protocolACL = new KioSettings.Security.ProtocolACL();
            }
            // An active protocol ACL always has http, https, file, res and data appended to the
            // configured entries; they are added without a duplicate check, so a configured http:
            // ends up listed twice.
            if (settings.security.protocolACL.active) {
                if (settings.security.protocolACL.list == null) {
                    settings.security.protocolACL.list
                        = new KWObservableCollection<KioSettings.Security.ProtocolACL.ProtocolACLEntry>();
                }
                settings.security.protocolACL.list.Add(
                        new KioSettings.Security.ProtocolACL.ProtocolACLEntry("http:"));
                settings.security.protocolACL.list.Add(
                        new KioSettings.Security.ProtocolACL.ProtocolACLEntry("https:"));
                settings.security.protocolACL.list.Add(
                        new KioSettings.Security.ProtocolACL.ProtocolACLEntry("file:"));
                settings.security.protocolACL.list.Add(
                        new KioSettings.Security.ProtocolACL.ProtocolACLEntry("res:"));
                settings.security.protocolACL.list.Add(
                        new KioSettings.Security.ProtocolACL.ProtocolACLEntry("data:"));
            }

            // Each URL ACL is created when missing and Init is then called, so Init runs on loaded
            // and default lists alike.
            if (settings.security.browsingACL == null) {
                settings.security.browsingACL = new KioBrowsingUrlACL();
            }
            settings.security.browsingACL.Init();
            if (settings.security.scriptingACL == null) {
                settings.security.scriptingACL = new KioScriptingUrlACL();
            }
            settings.security.scriptingACL.Init();
            if (settings.userInterface.popupACL == null) {
                settings.userInterface.popupACL = new KioPopupUrlACL();
            }
            settings.userInterface.popupACL.Init();

            // Each input device gets a default access list when it has none, and its list is
            // initialized.
            foreach(var device in settings.devices.inputDevices) {
                var inputDevice = device as KioSettings.Devices.InputDevice;
                if(inputDevice.accessList == null) {
                    inputDevice.accessList = new KioDeviceUrlACL();
                }
                inputDevice.accessList.Init();
            }

            // For example, a configured maximum of 3 becomes 4, so three browsers can still open
            // alongside the main window.
            settings.browser.maxOpenBrowsers += 1; // Account for main window
            // The print confirmation text is escaped for use inside a JavaScript string literal.
            Globals.Settings.browser.confirmPrintMsg = HttpUtility.JavaScriptStringEncode(Globals.Settings.browser.confirmPrintMsg);
            if (Globals.Settings.userInterface.enableVirtualKeyboard == KioSettings.UserInterface.VirtualKeyboardType.None) {
                Globals.Settings.userInterface.autoShowVirtualKeyboard = false;
            }

            // Each custom timeout is initialized; an empty list is set to null, the same state as
            // one that was never configured.
            if (settings.userSession.customTimeouts != null) {
                for (int intx = 0; intx < settings.userSession.customTimeouts.Count; intx++) {
                    settings.userSession.customTimeouts[intx].Init();
                }
                if (settings.userSession.customTimeouts.Count == 0) {
                    settings.userSession.customTimeouts = null;
                }
            }

            // Case-insensitive regex anchored at the start that matches any URL beginning with the
            // data directory's file URI or with about:blank; both parts are escaped so dots and
            // slashes match literally.
            settings.security._alwaysAllowedAclUrlsRegex
                = new Regex($@"^(?:{Regex.Escape(new Uri(Globals.GetDataDir()).AbsoluteUri)}|{Regex.Escape("about:blank")})",
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // The Process object is disposed once its id and session id have been read. Hang
            // detection passes its timeout in seconds, or TimeSpan.Zero when it is disabled.
            using(var kwProc = Process.GetCurrentProcess()) {
                Globals.ServiceCommHelper = new ClientServiceHelper(kwProc.Id, kwProc.SessionId, Environment.CommandLine, Environment.CurrentDirectory, settings.security.enableCrashDetection, settings.security.enableHangDetection ? TimeSpan.FromSeconds(settings.security.hangDetectionTimeout) : TimeSpan.Zero);
            }
            Globals.ServiceCommHelper.RegisterInstance();
            SessionAppComm.RunServiceSessionApp(Globals.ServiceCommHelper);

            // Each flag is true when the matching sleep option is not allowed, so forbidding
            // machine sleep keeps the system awake and forbidding screen sleep keeps the display
            // on.
            bool systemEnabled = !Globals.Settings.general.allowedPowerOptions.HasFlag(KioSettings.General.WindowsPowerOptions.MachineSleep);
            bool displayRequired = !Globals.Settings.general.allowedPowerOptions.HasFlag(KioSettings.General.WindowsPowerOptions.ScreenSleep);
            KioApp.SetThreadExecutionState(taskWake: systemEnabled, displayRequired: displayRequired);

            // The current screen saver state is read into _bScreenSaverActive and, if the saver is
            // active, it is switched off. If switching it off fails, the flag is cleared so
            // OnAppExit does not turn it back on.
            OS_Win.SystemParametersInfo(OS_Win.SystemParametersInfoConstants.SPI_GETSCREENSAVEACTIVE, 0, ref _bScreenSaverActive, 0);
            if (_bScreenSaverActive && !OS_Win.SystemParametersInfo(OS_Win.SystemParametersInfoConstants.SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero, OS_Win.SPIF_SENDCHANGE)) {
                _bScreenSaverActive = false;
                Log.Err("Unable to disable the Windows screen saver, which may interfere with the operation of KioWare. Does a Group Policy set a Screen Saver policy for this machine?");
            }

            // The main window has to exist before the hooks are installed, since they take its
            // handle; it also becomes the main thread sync object.
            Program._mainWnd = new KioBrowserWnd(null, "", KioBrowserWndType.Main, null, null);
            Globals.GetTotalRuntime = () => TotalRuntime.CurrentValue;
            KioApp.MainWndHwnd = KioApp.MainWnd.Handle;
            Program._browserWndList.Add(Program._mainWnd);
            Globals.MainThreadSyncObject = Program._mainWnd;

            var userInput = Globals.Settings.userInput;
            // Alt+F4 blocking and click-exit blocking cannot both be set; when they are, the
            // click-exit bit is cleared from mouseBlock.
            if ((userInput.keyBlock.ToBase() & (ulong)KeyBlock.AltF4) != 0
                    && (userInput.mouseBlock & MouseBlock.DisableClickExit) != 0) {
                userInput.mouseBlock &= ~MouseBlock.DisableClickExit;
                Log.Warn("Alt+F4 and click exit cannot be disabled at the same time; enabling click exit.");
            }
            // Ctrl+Alt+Del blocking is dropped in RemoteApp mode when this is not the console
            // session, by masking its bit out of the key block value.
            if ((userInput.keyBlock.ToBase() & (ulong)KeyBlock.CtrlAltDel) != 0
                    && OSVersionInfo.TerminalServicesMode == OSVersionInfo.TerminalServicesModes.RemoteApp
                    && !OS_Win.GetIsCurrentSessionConsoleSession()) {
                userInput.keyBlock = FauxEnum<ulong>.FromBase<KeyBlock>(userInput.keyBlock.ToBase() & ~(ulong)KeyBlock.CtrlAltDel);
            }
            // The custom key block array is placed in a KioJsVal whose pointer and length are
            // passed to the hooks.
            var customKeyBlock = new KioJsVal();
            customKeyBlock.Set(userInput.customKeyBlockArr.ToArray());
            // The hooks post KbdSecurityDevice only when inactivity uses a device whose security
            // device type is the USB keyboard type; otherwise the message is 0.
            var kwMsgToPost
                = (uint)(Globals.Settings.userSession.inactivityMode == KioSettings.UserSession.InactivityModes.UseDevice
                        && Globals.Settings.userSession.SecurityDevice.type == KioSettings.Devices.SecurityDevice.SecurityDeviceTypes.LarcoMatUSBKeyboard
                            ? KioApp.KioMsg.KbdSecurityDevice
                            : (KioApp.KioMsg)0);
            KioBrowserEngine.InstallWindowsHooks(Program._mainWnd.Handle,
                    KioApp.KioMsg.PointsExit, (KioApp.KioMsg)kwMsgToPost, userInput.keyBlock.ToBase(),
                    (IntPtr)customKeyBlock.v, customKeyBlock.len, (uint)userInput.mouseBlock, userInput.dumpKeys, userInput.allowUnsafeAltGr);
            // The value's pointer field is set to zero once the hooks are installed.
            customKeyBlock.v = 0L;
            AccessibilityKeysHelper.DisableAccessibilityShortcutKeys();

            // Add-ins are loaded last, after the window and hooks are in place.
            AddinManager.Init();
        }

        /// <summary>
        /// When the main window is null the method returns at once, which also skips the engine
        /// shutdown and the renderer check further down.
        /// </summary>
        internal void OnAppExit(object sender, EventArgs e) {
            if (Program._subProcType == (int)ConfigSwitches.ProcType.Main) {
                if (Program._mainWnd == null) {
                    return;
                }
                AddinManager.UnLoad();
                // The service is only told the instance exited when this is a real exit; on a
                // restart the event is just logged, and the helper is disposed in both cases.
                if (!KioApp.RestartAfterExit) {
                    Globals.ServiceCommHelper.ExitInstance();
                } else {
                    Log.Info("Exiting for app restart");
                }
                Globals.ServiceCommHelper.Dispose();
                Globals.ShutdownWaitList.ShutdownAllAndWait();
                Globals.GetTotalRuntime = null;
                Globals.MainThreadSyncObject = null;
                KioJavaScript.OnExited();
                UserInterface.OnExited();
                // The main window is disposed after the JavaScript and user interface exit
                // notifications.
                Program._mainWnd.Dispose();
                Globals.ActiveBrowserWnd = null;
                Program._mainWnd = null;

                AccessibilityKeysHelper.RestoreAccessibilityShortcutKeys();

                // The screen saver is turned back on only if startup found it active and managed
                // to disable it.
                if (_bScreenSaverActive) {
                    OS_Win.SystemParametersInfo(OS_Win.SystemParametersInfoConstants.SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, OS_Win.SPIF_SENDCHANGE);
                }

                // Clears the execution state requests made at startup.
                KioApp.SetThreadExecutionState(false, false);

                if (SessionAppComm.IsServiceSessionAppRunning()) {
                    SessionAppComm.CloseServiceSessionApp();
                }

                // The uninstall flag is true unless the app is restarting. When the command line
                // contains -LogOffExit and there is no restart, Windows is logged off.
                KioBrowserEngine.UninstallWindowsHooks(!KioApp.RestartAfterExit);
                if (Environment.CommandLine.Contains("-LogOffExit") && !KioApp.RestartAfterExit) {
                    OS_Win.LogOffWindows(true);
                }
            }
            // Garbage collection with finalizers runs both before and after the engine is stopped
            // and disposed. A browser window list that is still non-empty afterwards is logged as
            // an error.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Program._brEngine != null) {
                Program._brEngine.Stop();
                Program._brEngine.Dispose();
                Program._brEngine = null;
                if (Program._browserWndList.Count != 0) {
                    Log.Err("BrowserWndList is not empty!");
                }
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Renderer cleanup runs on a new thread, so this handler returns without waiting out
            // the renderers.
            var killRendererThread = new System.Threading.Thread(CheckKillRenderers);
            killRendererThread.Start();
        }

        /// <summary>
        /// All renderers share one deadline 7 seconds after the check starts. If uptime is 10000 ms
        /// the target is 17000, so a process checked at 12000 ms gets 5000 ms to exit and one
        /// checked after 17000 ms gets 0. Only processes with the client's process name are waited
        /// on, and any that do not exit are terminated with code 2. Exceptions, such as for a pid
        /// that no longer exists, are ignored for each process.
        /// </summary>
        private void CheckKillRenderers() {
            if (KioApp._rendererPids == null) {
                return;
            }
            long target = Globals.GetProcUptimeMs() + 7 * 1000;
            foreach (var pid in KioApp._rendererPids) {
                try {
                    var proc = Process.GetProcessById(pid);
                    if (proc.ProcessName == "DormeRo Client") {
                        long now = Globals.GetProcUptimeMs();
                        if (!proc.WaitForExit((int)(target > now ? target - now : 0))) {
                            OS_Win.TerminateProcess(proc, 2);
                            Log.Warn($"Killed Sub-Process {pid}");
                        }
                    }
                } catch (Exception) {
                }
            }
            Log.Info($@"Exit complete");
        }

        /// <summary>
        /// True only when the screen saver was active at startup and was switched off; OnAppExit
        /// reads it to turn the saver back on.
        /// </summary>
        private readonly bool _bScreenSaverActive = false;
    }
}
