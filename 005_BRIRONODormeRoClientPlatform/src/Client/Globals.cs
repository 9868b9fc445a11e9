/*
 * Gives client code one static access point to process-wide state. Paths, settings, the
 * main-thread sync object, runtime and uptime are forwarded to the shared Globals, so a write here
 * changes the shared value. The browser engine, main window and window list are read from fields
 * on Program. Device, service-helper and active-window slots are held here and filled by other
 * code. Lookups walk BrowserWndList to find a browser by name or id, and GetScreenFromNumber maps
 * a display number to a Screen.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Client.Devices;
using BRIRONO.DormeRo.Client.Platform.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    internal static class Globals
    {
        // The members below are Shared.Globals', which this class hides from the client's code.
        internal static string DefaultAssetsDirectory { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultAssetsDirectory; } }
        internal static string DefaultDataDirectory { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultDataDirectory; } }
        internal static string DefaultSessionTempDataDirectory { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultSessionTempDataDirectory; } }
        internal static string DefaultSystemUserDataDirectory { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultSystemUserDataDirectory; } }
        internal static string DefaultSettingsFilename { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultSettingsFilename; } set { BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultSettingsFilename = value; } }
        internal static string DefaultSettingsPath { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultSettingsPath; } set { BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultSettingsPath = value; } }
        internal static string DefaultUserDataDirectory { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultUserDataDirectory; } set { BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultUserDataDirectory = value; } }
        internal static object MainThreadSyncObject { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.MainThreadSyncObject; } set { BRIRONO.DormeRo.Client.Platform.Shared.Globals.MainThreadSyncObject = value; } }
        internal static Func<TimeSpan?> GetTotalRuntime { get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.GetTotalRuntime; } set { BRIRONO.DormeRo.Client.Platform.Shared.Globals.GetTotalRuntime = value; } }
        internal static string GetAssetFilePath(string f) { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.GetAssetFilePath(f); }
        internal static TimeSpan GetProcUptime() { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.GetProcUptime(); }
        internal static long GetProcUptimeMs() { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.GetProcUptimeMs(); }
        internal static long GetProcUptimeTicks() { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.GetProcUptimeTicks(); }

        /// <summary>
        /// The setter writes Program's field, so assigning here replaces the engine Program holds.
        /// </summary>
        internal static KioBrowserEngine BrowserEngine {
            get { return Program._brEngine; }
            set { Program._brEngine = value; }
        }

        internal static KioBrowserWnd MainBrowserWnd {
            get { return Program._mainWnd; }
        }

		/// <summary>
		/// Held only here, not forwarded, and null until some caller sets it;
		/// GetScreenFromNumber(0) reads it.
		/// </summary>
		internal static KioBrowserWnd ActiveBrowserWnd { get; set; }

		internal static List<KioBrowserWnd> BrowserWndList {
            get { return Program._browserWndList; }
        }

        internal static KioExitDialog ExitDialogShowing { get; set; }

        /// <summary>
        /// Returns the first match in BrowserWndList order, asking each window's tab control in
        /// turn; a null name returns null without searching.
        /// </summary>
        internal static KioBrowser FindBrowserByName(string name)
        {
            if (name == null)
                return null;

            foreach (var wnd in BrowserWndList)
            {
                var sb = wnd.TabControl.FindBrowserByName(name);
                if (sb != null)
                    return sb;
            }
            return null;
        }

		/// <summary>
		/// Flags decide which windows are searched and, within each window, whether all tabs or
		/// only the active one and which docked browsers are checked; the first hit in
		/// BrowserWndList order wins.
		/// </summary>
		internal static KioBrowser FindBrowserById(Guid id, BrowserSearchFlags flags = BrowserSearchFlags.Default)
		{
			foreach (var wnd in BrowserWndList)
			{
				bool incMain = flags.HasFlag(BrowserSearchFlags.IncludeMain);
				bool incPopups = flags.HasFlag(BrowserSearchFlags.IncludePopups);
				bool incSecondary = flags.HasFlag(BrowserSearchFlags.IncludeSecondary);
				// A window is skipped by its own type first: main, popup or secondary, each
				// needing its Include flag.
				if (!incMain && wnd.IsMainWnd)
					continue;
				if (!incPopups && wnd.IsPopup)
					continue;
				if (!incSecondary && wnd.IsSecondary)
					continue;
				// Unless NoCheckOpenerType is set, the opener chain is also walked, and any
				// ancestor of an excluded type excludes this window. For example, a popup opened
				// from a secondary window is skipped when IncludeSecondary is unset, even with
				// IncludePopups set.
				if (!flags.HasFlag(BrowserSearchFlags.NoCheckOpenerType))
				{
					bool skip = false;
					var va = wnd.OpenerBrowserWnd;
					while (va != null)
					{
						if ((!incMain && va.IsMainWnd) || (!incPopups && va.IsPopup) || (!incSecondary && va.IsSecondary))
						{
							skip = true;
							break;
						}
						va = va.OpenerBrowserWnd;
					}
					if (skip)
						continue;
				}

				// With ExcludeInactiveTabs only the window's active browser is compared; otherwise
				// every tab is searched.
				if (flags.HasFlag(BrowserSearchFlags.ExcludeInactiveTabs))
				{
					if (wnd.ActiveBrowser != null && wnd.ActiveBrowser.UniqueId == id)
						return wnd.ActiveBrowser;
				}
				else
				{
					var cb = wnd.TabControl.FindBrowserById(id);
					if (cb != null)
						return cb;
				}

				// Docked elements are checked only after the tabs gave no match. IncludeToolbars
				// admits toolbar elements and IncludeDocked admits the other docked ones.
				var incToolbars = flags.HasFlag(BrowserSearchFlags.IncludeToolbars);
				var incDocked = flags.HasFlag(BrowserSearchFlags.IncludeDocked);
				if (incDocked || incToolbars)
				{
					if (wnd.DockedElements != null)
					{
						foreach (var db in wnd.DockedElements)
						{
							// Non-browser elements are skipped before the cast below.
							if (!db.IsBrowser)
								continue;
							if (!incToolbars && db.IsToolbar)
								continue;
							if (!incDocked && !db.IsToolbar)
								continue;

							var rdb = db as KioDockedBrowser;
							if (rdb.IsValid() && rdb.BrowserControl.Browser.UniqueId == id)
								return rdb.BrowserControl.Browser;
						}
					}
				}
			}
			// Also reached when BrowserWndList is empty.
			return null;
		}

		internal static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings Settings
		{
			get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.Settings; }
			set { BRIRONO.DormeRo.Client.Platform.Shared.Globals.Settings = value; }
		}
		public static string GetInstallDir()
		{
			return BRIRONO.DormeRo.Client.Platform.Shared.Globals.GetInstallDir();
		}
		
		public static string GetDataDir()
		{
			return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultDataDirectory;
		}

		
		public static string DataSettingsFilename {
			get { return BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultSettingsFilename; }
		}
		public static IntPtr ActiveDesktopWnd { get; set; }
		internal static ClientServiceHelper ServiceCommHelper { get; set; }
		internal static KioDevice[] Devices { get; set; }
		internal static KioSecurityDevice SecurityDevice { get; set; }

		/// <summary>
		/// Per Control.InvokeRequired, true on the thread that created KioApp.MainWnd.
		/// </summary>
		public static bool IsMainThread {
			get { return !KioApp.MainWnd.InvokeRequired; }
		}

		/// <summary>
		/// Created once at type initialization, so every caller shares the same list.
		/// </summary>
		static readonly ShutdownWaitList _ShutdownWaitList = new ShutdownWaitList();
		public static ShutdownWaitList ShutdownWaitList {
			get { return _ShutdownWaitList; }
		}

		/// <summary>
		/// 0 means the screen holding ActiveBrowserWnd and 1 the primary screen. 2 and up count the
		/// non-primary screens in AllScreens order. Any case without a match falls back to the
		/// primary screen.
		/// </summary>
		public static Screen GetScreenFromNumber(int dn)
		{
			Screen scr = null;
			if (dn == 0)
			{
				//active
				if (ActiveBrowserWnd != null)
				{
					scr = Screen.FromControl(ActiveBrowserWnd);
				}
			}
			else if (dn == 1)
			{
				//primary
				return Screen.PrimaryScreen;
			}
			else if (dn <= Screen.AllScreens.Length)
			{
				int counter = 2;
				foreach (var screen in Screen.AllScreens)
				{
					// Example: AllScreens holds A, primary P, then B. Skipping P, A gets 2 and B
					// gets 3, so dn 3 returns B.
					if (!screen.Primary)
					{
						if (counter == dn)
							return screen;
						counter++;
					}
				}
			}

			if (scr != null)
				return scr;
			return Screen.PrimaryScreen;
		}
	}

}
