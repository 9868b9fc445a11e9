/*
 * Wraps a native browser engine from the KioWare_Client_Platform library in a managed object that
 * holds the engine handle in _p. The constructor first prepares the geolocation environment, then
 * creates the native engine from the log and event callback pointers and publishes itself as
 * Program._brEngine. Only the main process goes on to take a reference; other process types
 * request application exit. Browser creation, lookup, the message loop, session clearing and the
 * cache directory query all pass _p to the private CAPI imports, and FindBrowser maps a native
 * browser pointer back to its managed KioBrowser.
 */
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	internal class KioBrowserEngine : _KioRefObject
	{
		/// <summary>
		/// Read by CreateBrowser: while true, new browsers get no host window even when isPopup is
		/// false.
		/// </summary>
		internal static bool _creatingBrowserFromOnPopup = false;

		[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr MemAlloc (int sz);

		[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr MemFree (IntPtr m);

		[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void InstallWindowsHooks (IntPtr msgWnd, KioApp.KioMsg pointsExitMsgId, 
			KioApp.KioMsg kbdSecurityDeviceMsgId, UInt64 keyBlock, IntPtr customKeysArr, int customKeysLen, UInt32 mouseBlock,
			bool dumpKeys, bool allowUnsafeAltGr);

		[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void UninstallWindowsHooks (bool disableKbdFlt);

		[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void DisableExplorerEdgeGestures (IntPtr hWnd);

		public KioBrowserEngine (string engineLibPath, IntPtr[] callbackPtrs, IntPtr[] logCallbacks4)
		{
            // Runs before the native engine is created, so the geolocation environment is already
            // in place when Create_KioBrowserEngine executes.
            _SetEnv();

            var sett = Globals.Settings;
            // The array length is passed explicitly because the native side receives only a bare
            // pointer to the callback array.
            _p = CAPI.Create_KioBrowserEngine(logCallbacks4, engineLibPath, callbackPtrs, callbackPtrs.Length);
            // A zero handle means native creation failed; throwing here stops an instance with no
            // engine behind it from being used.
            if (_p == IntPtr.Zero)
            {
                throw new DllNotFoundException();
            }
            // This is set before the process-type check, so sub-processes also publish the engine
            // globally.
            Program._brEngine = this;
            // Any process type other than Main requests exit and returns early, so _AddRef is
            // skipped.
            if (Program._subProcType != (int)ConfigSwitches.ProcType.Main)
            {
                // If sub-process exit now
                Application.Exit();
                return;
            }
			_AddRef ();
		}

		~KioBrowserEngine ()
		{

		}

		public int GetEngineVersion ()
		{
			return CAPI.GetEngineVersion_KioBrowserEngine (_p);
		}

		internal void Stop ()
        {
            // Calling Stop on an instance with no native handle does nothing; otherwise
            // KioApp.Exit(false) runs before the native stop.
            if (_p == IntPtr.Zero)
            {
                return;
            }

			KioApp.Exit(false);
            CAPI.Stop_KioBrowserEngine(_p);
		}

		public KioBrowser CreateBrowser (KioBrowserControl hostControl, string url, bool transparent, bool isPopup, bool isKeyboard, string cacheDirName)
		{
			// Popups, and browsers created while the flag is set, get a zero host window;
			// otherwise the control's window handle is used. Reading Handle on a WinForms control
			// creates that handle if it does not exist yet.
			IntPtr hostWnd = (isPopup || _creatingBrowserFromOnPopup) ? IntPtr.Zero : new IntPtr (hostControl.Handle.ToInt64 ());
			// The native pointer is wrapped as returned, together with the host control, without a
			// zero check.
			KioBrowser browser = new KioBrowser (CAPI.CreateBrowser_KioBrowserEngine (
				_p, hostWnd, url, transparent, isPopup, isKeyboard, cacheDirName), hostControl);
			return browser;
		}

		/// <summary>
		/// Performs a linear scan that checks tabs before docked elements in each window and
		/// returns the first match, or null. Invalid tabs and docked browsers are skipped before
		/// their Browser is read.
		/// </summary>
		public KioBrowser FindBrowser (IntPtr p)
		{
			foreach (KioBrowserWnd wnd in Globals.BrowserWndList)
			{
				foreach (KioBrowserTabPage tab in wnd.TabControl.TabPages)
				{
					if (tab.IsValid() && (tab.BrowserControl.Browser._p == p))
					{
						return tab.BrowserControl.Browser;
					}
				}
				foreach (KioDockedElement de in wnd.DockedElements)
				{
					// IsBrowser is tested before each cast so non-browser docked elements are
					// never cast.
					if (de.IsBrowser && ((KioDockedBrowser)de).IsValid () && ((KioDockedBrowser)de).BrowserControl.Browser._p == p)
					{
						return ((KioDockedBrowser)de).BrowserControl.Browser;
					}
				}
			}
			return null;
		}

		public KioBrowser FindBrowserById (IntPtr id)
		{
			// Native code first resolves the id to a browser pointer; null comes back either when
			// that lookup yields zero or when no managed wrapper holds the pointer.
			IntPtr p = CAPI.FindBrowserById_KioBrowserEngine (_p, id);
			if (p == IntPtr.Zero) {
				return null;
			}
			return FindBrowser (p);
		}

		public void RunMessageLoop ()
		{
			CAPI.RunMessageLoop_KioBrowserEngine (_p);
		}

		public void ClearSessionData (KioSessionDataType sdt)
		{
			// ToBase converts the enum to the unsigned value the import expects.
			CAPI.ClearSessionData_KioBrowserEngine (_p, sdt.ToBase());
		}

		public string GetCacheDir ()
		{
			// The returned pointer is read as a platform-default string, which matches the
			// CharSet.Auto imports.
			return Marshal.PtrToStringAuto (CAPI.GetCacheDir_KioBrowserEngine (_p));
		}

        private void _SetEnv()
        {
            Globals.Settings.browser.geolocation.SetupEnvironment();
        }

		/// <summary>
		/// Every import here takes the engine handle as its first argument, except the factory that
		/// creates it.
		/// </summary>
		private static class CAPI
		{
			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern IntPtr Create_KioBrowserEngine (IntPtr[] logCallbacks4, string engineLibPath, IntPtr[] callbackPtrs, int len);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern int GetEngineVersion_KioBrowserEngine (IntPtr p);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern int Start_KioBrowserEngine (IntPtr p);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern int Stop_KioBrowserEngine (IntPtr p);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern IntPtr CreateBrowser_KioBrowserEngine (IntPtr p, IntPtr hostWnd, string url, 
				bool transparent, bool isPopup, bool isKeyboard, string cacheDirName);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern IntPtr GetBrowser_KioBrowserEngine (IntPtr p, int ind);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern int GetBrowserCount_KioBrowserEngine (IntPtr p);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern IntPtr FindBrowserById_KioBrowserEngine (IntPtr p, IntPtr id);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern void RunMessageLoop_KioBrowserEngine (IntPtr p);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern void ClearSessionData_KioBrowserEngine (IntPtr p, UInt32 sdt);

			[DllImport ("KioWare_Client_Platform", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern IntPtr GetCacheDir_KioBrowserEngine (IntPtr p);
		}
	}
}
