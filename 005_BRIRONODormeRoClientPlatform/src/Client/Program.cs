/*
 * Starts the client, either as the main process or as one of the Chromium sub-processes launched
 * from the same executable. Main sets the error mode, working directory, logging and
 * unhandled-exception handler, then ParseCmdLine sets _subProcType and may redirect the settings
 * paths. Only the main process enforces a single instance. Every process that gets past that check
 * loads the browser engine. The main process then opens the shared-memory channel, sets its
 * timeouts, shows the window and runs the engine message loop, while a sub-process calls the app
 * context's exit handler at once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

using System.Diagnostics;
using BRIRONO.Shared.UtilityLib;


namespace BRIRONO.DormeRo.Client.Platform.Client {
	static class Program {

		internal static KioBrowserWnd _mainWnd = null;
		internal static KioBrowserEngine _brEngine = null;
		internal static List<KioBrowserWnd> _browserWndList = new List<KioBrowserWnd>();
		internal static int _subProcType = 0; // 0 is DormeRo.Client proc; 1,2,3 are Chromium subprocs (gpu,renderer,plugin)
		internal static EventWaitHandle _singleInstObj = null;

		internal static CrossProcessLock _multiUserInstanceLock = null;

		private static bool freeConsole = false;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args) {
			// winapi call to disable windows error messages dialog
			OS_Win.SetErrorMode(OS_Win.SetErrorMode(0) | OS_Win.SEM_NOGPFAULTERRORBOX | OS_Win.SEM_FAILCRITICALERRORS |
				OS_Win.SEM_NOOPENFILEERRORBOX);
			// ensure we fall back to 32 bit working directory if running on 64 bit OS and the Chromium service attempts to disable wow64 redirection
			Environment.CurrentDirectory = Globals.GetInstallDir();

			//Default Logger
			Log._Open("DormeRo Client");

			//Global exception handle for debug; want it to appear in the log as DormeRo is still a production app
			AppDomain.CurrentDomain.UnhandledException += AppDomain_UnhandledException;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Must run before the process-type checks below, since it is the only place here that
			// changes _subProcType.
			ParseCmdLine(args);
			args = null;

			// must have primary proc open mutex before we can launch secondary procs
			if (_subProcType == (int)ConfigSwitches.ProcType.Main) {
				Log.Info("DormeRo is Starting\n" +
					"Rev: " + 1595 + "\n" +
					"ProcId: " + Process.GetCurrentProcess().Id);
				bool createdNew;
				// createdNew comes back false when an event with this name already exists, that
				// is, another main process holds it. In that case this process exits before
				// loading the engine.
				_singleInstObj = new EventWaitHandle(false, EventResetMode.AutoReset, "DormeRo_Client_Platform", out createdNew);
				if (!createdNew) {
					Log.Warn("Exiting; another instance of DormeRo is already running\n" +
						"ProcId: " + Process.GetCurrentProcess().Id);
					return;
				}
				KioApp.IsFirstInstance = CrossProcessLock.TryEnterLock("DormeRo_Client_Platform_MU", out _multiUserInstanceLock);
			}

			_AppContext appContext = new _AppContext();
			KioApp.CreateBrowserEngine("DormeRo_Chrome_Engine.dll");
			// An engine version of 0 counts as a failed load. The engine is cleared, and the
			// thrown exception, not caught in Main, also reaches AppDomain_UnhandledException and
			// is logged again.
			if (Globals.BrowserEngine.GetEngineVersion() == 0) {
				Globals.BrowserEngine = null;
				string errStr = "Unable to load browser engine library";
				Log.Err(errStr);
				throw new Exception(errStr);
			}

			if (_subProcType == (int)ConfigSwitches.ProcType.Main) {
				KioApp._procCommSharedMem = new KioSharedMem();
				if (!KioApp._procCommSharedMem.Open("KioChromeEngine.ProcComm", 0, false, DormeRoPlatformComponent.ClientApp)) {
					// A failed Open is only logged; Semaphore.OpenExisting below throws if the
					// named semaphore does not exist.
					Log.Err("Could not open KioChromeEngine.ProcComm");
				}
				KioApp._procCommSharedMem._readSema = Semaphore.OpenExisting("KioChromeEngine.ProcComm_ReadSema");
				Shared.KioSettings.General.RenderProcOptions rpOptions = Globals.Settings.general.renderProcOptions;
				// A zero timeout means unset. For example, settings of 0, 0 and 30000 ms reach
				// SetTimeouts as 60000, 10000 and 30000.
				if (rpOptions.initReadTimeoutMs == 0) {
					rpOptions.initReadTimeoutMs = 60000;
				}
				if (rpOptions.readWriteTimeoutMs == 0) {
					rpOptions.readWriteTimeoutMs = 10000;
				}
				if (rpOptions.replyTimeoutMs == 0) {
					rpOptions.replyTimeoutMs = 60000;
				}
				KioApp._procCommSharedMem.SetTimeouts(rpOptions.initReadTimeoutMs, rpOptions.readWriteTimeoutMs, rpOptions.replyTimeoutMs);

				KioApp.MainWnd.Show();
				Globals.BrowserEngine.RunMessageLoop();
			}
			else // sub process
			{
				// Sub-processes run no message loop here; they call the exit handler with null
				// arguments, and Main then returns.
				appContext.OnAppExit(null, null);
			}

			if (freeConsole) {
				OS_Win.FreeConsole();
			}
		}

		/// <summary>
		/// Only logs. The exception object may not be an Exception and the sender may not be an
		/// AppDomain, so both are checked before formatting.
		/// </summary>
		internal static void AppDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			AppDomain appDomain = sender as AppDomain;
			string name = appDomain != null ? appDomain.FriendlyName : "[UNKNOWN]";
			Exception ex = e.ExceptionObject as Exception;
			if (ex == null) {
				Log.Err(string.Format("Unhandled and unknown exception occurred in AppDomain '{0}'.", name));
				return;
			}
			Log.Err(string.Format("Unhandled exception occurred in AppDomain '{0}':\r\n\r\n{1}", name, ex.ToString()));
		}

		private static void ParseCmdLine(string[] Args) {
			string v;
			Dictionary<string, string> commandLineValues = Utils.ParseCommandLineArgs(Args, false);
			if (commandLineValues.TryGetValue("type", out v)) {
				// Any type value other than the three known ones, including a null value, gives
				// -1. With no type key at all, _subProcType keeps its initial 0.
				switch ((v ?? "")) {
					case "renderer":
						_subProcType = (int)ConfigSwitches.ProcType.Renderer;
						break;
					case "plugin":
						_subProcType = (int)ConfigSwitches.ProcType.Plugin;
						break;
					case "gpu-process":
						_subProcType = (int)ConfigSwitches.ProcType.Gpu;
						break;
					default:
						_subProcType = -1;
						break;
				}
				Log.Info("Sub-Process " + Process.GetCurrentProcess().Id +
					" started, type " + _subProcType + ':' + v);
			}
			if (commandLineValues.TryGetValue("configname", out v) && !string.IsNullOrWhiteSpace(v)) {
				try {
					// For example, with settings file Settings.xml and configname lab, the file
					// becomes Settings-lab.xml in the data directory. The user data directory
					// becomes its own path plus "-lab", ending in one backslash.
					string configFilename = Path.GetFileNameWithoutExtension(Globals.DefaultSettingsFilename) + '-' + v +
						Path.GetExtension(Globals.DefaultSettingsFilename);
					string configSettingsFilepath = Globals.DefaultDataDirectory + configFilename;
					string configDataDir = Globals.DefaultUserDataDirectory.TrimEnd(Path.DirectorySeparatorChar) + '-' + v;
					configDataDir = configDataDir.TrimEnd(Path.DirectorySeparatorChar) + '\\';
					// The globals change only after all three values are built, so an exception
					// above leaves them as they were.
					Globals.DefaultSettingsFilename = configFilename;
					Globals.DefaultSettingsPath = configSettingsFilepath;
					Globals.DefaultUserDataDirectory = configDataDir;
				} catch (Exception ex) {
					Log.Err(string.Format("Error while processing 'configname' parameter with value '{0}'.\r\n\r\n{1}", v, ex));
				}
			}
		}
	}
}
