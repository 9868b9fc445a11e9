/*
 * Wraps a native video-call library behind static methods. Init registers four managed callbacks,
 * creates the native engine, opens the call window and passes its render-surface handle into the
 * Agora setup, then finishes the settings. JoinRoom picks devices by regex from native device
 * lists, joins, then applies the saved volume and mute state and shows the window. Native
 * callbacks that arrive off the main thread are re-run on it through the main browser window.
 * Shared state is the render handle, the kept delegate array and MainWnd, and OnExit tears down
 * the native engine.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Communication;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using static BRIRONO.DormeRo.Client.Platform.Shared.Utils;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	internal static class KioBrironoCF
	{
		/// <summary>
		/// errCode 0 means success. msg stays null unless a text is given, as JoinRoom does for
		/// device failures.
		/// </summary>
		public class Result
		{
			public int errCode;
			public string msg;
			public Result(int eCode = 0, string m = null)
			{
				errCode = eCode;
				msg = m;
			}
		}

		/// <summary>
		/// Signatures whose function pointers are handed to native code, so their Cdecl convention
		/// and parameter lists must match what that side calls.
		/// </summary>
		private static class ExDel	//Callbacks that are exported to native side
		{
			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnError(string msg);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnLeave();
			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnMsg(string msg);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnAgoraStats(int users, int callSec, int rxBytes, int txBytes, int lastmileQuality);
		}

		/// <summary>
		/// P/Invoke entry points into the native library. InitAgora and the SetXDeviceById calls
		/// marshal strings as ANSI, while the rest use Auto.
		/// </summary>
		internal static class CAPI
		{
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern bool CreateBrironoCF(BrironoCF.EngineType apiType, IntPtr[] pAppCallbacks, int appCallbacksLen);

			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern void DestroyBrironoCF();

			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
			public static extern int InitAgora_BrironoCF(	IntPtr renderWnd, string svcApiKey, int uid,
														double previewMaxW, double previewMaxH,
														bool previewMaxWIsPx, bool previewMaxHIsPx);

			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern int JoinRoom_BrironoCF(string name, string info = null);
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern void Leave_BrironoCF();
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern void SetPreview_BrironoCF(bool on);

			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern void SetSpeakerVolume_BrironoCF(double perc);
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern double GetSpeakerVolume_BrironoCF();

			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern void MuteMic_BrironoCF(bool v);
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern bool IsMicMuted_BrironoCF();

			/// <summary>
			/// Each returns a native-allocated array of string pointers ended by a zero entry. Both
			/// the strings and the array must be released with MemFree, which ProcessDeviceList
			/// does.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public unsafe static extern IntPtr* GetAllVideoDevices_BrironoCF();
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public unsafe static extern IntPtr* GetAllSpeakerDevices_BrironoCF();
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public unsafe static extern IntPtr* GetAllMicDevices_BrironoCF();

			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
			public static extern int SetVideoDeviceById_BrironoCF(string v);
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
			public static extern int SetSpeakerDeviceById_BrironoCF(string v);
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
			public static extern int SetMicDeviceById_BrironoCF(string v);

			/// <summary>
			/// Memory returned by the native side is released through its own MemFree rather than
			/// Marshal's free functions.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern IntPtr MemAlloc(int size);
			[DllImport("BRIRONO_CF_NativeLib", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
			public static extern void MemFree(IntPtr m);
		}

		/// <summary>
		/// Besides holding the handle given to native rendering, a non-zero value marks Init as
		/// done; it is reset to zero on failure so Init can be retried.
		/// </summary>
		private static IntPtr _renderHwnd = IntPtr.Zero;
		/// <summary>
		/// Keeps the callback delegates reachable so the garbage collector cannot collect them
		/// while native code still holds their function pointers.
		/// </summary>
		private static Delegate[] _callbackDelegates = null;
		public static KioBrironoCfWnd MainWnd { get; internal set; }
		/// <summary>
		/// Read from settings on each access. It only steers IsCallActive, since Init always
		/// creates the Agora engine.
		/// </summary>
		public static BrironoCF.EngineType EngineType { get { return Globals.Settings.communication.brironoCF.engineType; } }

		public static void Init()
		{
			if (_renderHwnd != IntPtr.Zero) { throw new Exception("Cannot call KioBrironoCF.Init more than once!"); }

			try
			{
				// Slot order here (error, leave, message, stats) is the order handed to
				// CreateBrironoCF, so reordering changes which handler fills each native slot.
				IntPtr[] cbs = new IntPtr[4];
				Delegate[] dels = _callbackDelegates = new Delegate[cbs.Length];
				Delegate del;
				cbs[0] = Marshal.GetFunctionPointerForDelegate(del = dels[0] = new ExDel.OnError(OnError));
				cbs[1] = Marshal.GetFunctionPointerForDelegate(del = dels[1] = new ExDel.OnLeave(OnLeave));
				cbs[2] = Marshal.GetFunctionPointerForDelegate(del = dels[2] = new ExDel.OnMsg(OnMsg));
				cbs[3] = Marshal.GetFunctionPointerForDelegate(del = dels[3] = new ExDel.OnAgoraStats(OnAgoraStats));

				if (!CAPI.CreateBrironoCF(BrironoCF.EngineType.Agora, cbs, cbs.Length))
				{
					throw new Exception("CreateBrironoCF failed");
				}

				MainWnd = new KioBrironoCfWnd(true, true);
				// The native engine draws video into this window handle, so the window must exist
				// before InitAgora_BrironoCF.
				_renderHwnd = MainWnd._renderSurface.Handle;
				BrironoCF.AgoraEngine ae = Globals.Settings.communication.brironoCF.agoraEngine;
                Random r = new Random();

                // The uid is a random non-negative int from Random.Next. Each preview flag is true
                // only when that dimension is set in pixels.
                int err = CAPI.InitAgora_BrironoCF(_renderHwnd, ae.svcApiKey, r.Next(),
												ae.previewMaxSize.Width, ae.previewMaxSize.Height,
												ae.previewMaxSize.WidthUnitType == SizeUnit.UnitType.Pixels,
												ae.previewMaxSize.HeightUnitType == SizeUnit.UnitType.Pixels);
				if (err != 0) { throw new Exception("Error " + err + " calling InitAgora_BrironoCF"); }

				// This runs after InitAgora_BrironoCF because the device name lists only exist
				// once that call has succeeded.
				Globals.Settings.communication.brironoCF.Init();	//Do late, because device name lists only exist once InitAgora_BrironoCF is done
			}
			catch (Exception ex)
			{
				// Failures are logged and not rethrown, so callers see a failed Init only as
				// MainWnd being null. Closing the window and clearing the handle allows another
				// Init call.
				Log.Err("Could not initialize BrironoCF.  " + ex.Message);
				if (MainWnd != null)
				{
					MainWnd.Close();
					MainWnd = null;
					_renderHwnd = IntPtr.Zero;
				}
			}
		}
		public static void OnExit() { CAPI.DestroyBrironoCF(); }

		/// <summary>
		/// Does nothing when Init failed and MainWnd is null.
		/// </summary>
		public static void Poll()
		{
			if (MainWnd != null) { MainWnd.Poll(); }
		}

		public static bool IsCallActive()
		{
			// For Vidyo the call state comes from KioVidyo. Otherwise a visible call window
			// counts as an active call.
			if (EngineType == BrironoCF.EngineType.Vidyo) { return KioVidyo.IsCallActive(); }
			return MainWnd != null && MainWnd.Visible;
		}

		/// <summary>
		/// Devices are set before joining, and a device failure returns its code (-1 or 1 to 6)
		/// without joining. After a successful join, the saved speaker volume is applied and the
		/// mic is muted only when micVolume is 0. Showing the window makes IsCallActive true for
		/// non-Vidyo engines.
		/// </summary>
		public static Result JoinRoom(string v)
		{
			int err = SetDevices();
			if (err != 0) { return new Result(err, "Could not set a particular device"); }
			Result ret = new Result(CAPI.JoinRoom_BrironoCF(v));
			if (ret.errCode == 0)
			{
				SetSpeakerVolume(Globals.Settings.communication.brironoCF.speakerVolume);
				MuteMic(Globals.Settings.communication.brironoCF.micVolume == 0);
				MainWnd.Show();
			}
			return ret;
		}
		/// <summary>
		/// Calls the native leave only while a call counts as active, so it is a no-op when the
		/// window is hidden.
		/// </summary>
		public static void Leave() { if (IsCallActive()) { CAPI.Leave_BrironoCF(); } }
		public static void SetPreview(bool on)
		{
			CAPI.SetPreview_BrironoCF(on);
			if (MainWnd != null) { MainWnd.SetPreviewGuiState(on); }
		}

		/// <summary>
		/// The GUI shows the volume read back from native, not perc. Convert.ToInt32 rounds halves
		/// to even, so a reading of 50.5 shows 50 and 49.5 shows 50.
		/// </summary>
		public static void SetSpeakerVolume(double perc)
		{
			CAPI.SetSpeakerVolume_BrironoCF(perc);
			if (MainWnd != null) { MainWnd.SetSpeakerGuiState(Convert.ToInt32(GetSpeakerVolume())); }
		}
		public static double GetSpeakerVolume() { return CAPI.GetSpeakerVolume_BrironoCF(); }

		/// <summary>
		/// As with volume, the GUI reflects the mute state read back from native rather than the
		/// requested value.
		/// </summary>
		public static void MuteMic(bool mute)
		{
			CAPI.MuteMic_BrironoCF(mute);
			if (MainWnd != null) { MainWnd.SetMuteMicGuiState(IsMicMuted()); }
		}
		public static bool IsMicMuted() { return CAPI.IsMicMuted_BrironoCF(); }

		/// <summary>
		/// Copies each ANSI string, frees it, then advances until the zero entry. The entry check
		/// above guarantees the do-while body runs on a real pointer. A null pointer or an empty
		/// list yields null, not an empty array.
		/// </summary>
		unsafe private static string[] ProcessDeviceList(IntPtr* pList)
		{
			IntPtr* p = pList;
			if (p == null || *p == IntPtr.Zero) { return null; }
			List<string> ret = new List<string>();
			do
			{
				ret.Add(Marshal.PtrToStringAnsi(*p));
				CAPI.MemFree(*p++);
			}
			while (*p != IntPtr.Zero);
			CAPI.MemFree((IntPtr)pList);
			return ret.ToArray();
		}
		public static unsafe string[] GetAllVideoDevices() { return ProcessDeviceList(CAPI.GetAllVideoDevices_BrironoCF()); }
		public static unsafe string[] GetAllSpeakerDevices() { return ProcessDeviceList(CAPI.GetAllSpeakerDevices_BrironoCF()); }
		public static unsafe string[] GetAllMicDevices() { return ProcessDeviceList(CAPI.GetAllMicDevices_BrironoCF()); }

		/// <summary>
		/// Returns -1 without a window. For each device kind that has a regex configured, an odd
		/// code (1, 3, 5) means no device matched and an even code (2, 4, 6) means native rejected
		/// the id. The first failure stops the remaining kinds from being set, and kinds without a
		/// regex are left unchanged.
		/// </summary>
		private static int SetDevices()
		{
			if (MainWnd == null) { return -1; }

			BrironoCF a = Globals.Settings.communication.brironoCF;
			if (a._videoDeviceRegexObj != null)
			{
				string id = _FindDeviceFromRegex(a._videoDeviceRegexObj, GetAllVideoDevices(), a.matchVideoDeviceById);
				if (id == null) { return 1; }
				if (CAPI.SetVideoDeviceById_BrironoCF(id) != 0) { return 2; }
			}
			if (a._speakerDeviceRegexObj != null)
			{
				string id = _FindDeviceFromRegex(a._speakerDeviceRegexObj, GetAllSpeakerDevices(), a.matchSpeakerDeviceById);
				if (id == null) { return 3; }
				if (CAPI.SetSpeakerDeviceById_BrironoCF(id) != 0) { return 4; }
			}
			if (a._micDeviceRegexObj != null)
			{
				string id = _FindDeviceFromRegex(a._micDeviceRegexObj, GetAllMicDevices(), a.matchMicDeviceById);
				if (id == null) { return 5; }
				if (CAPI.SetMicDeviceById_BrironoCF(id) != 0) { return 6; }
			}
			return 0;
		}
		/// <summary>
		/// The list alternates id, name, id, name. Matching by id tests even slots, while matching
		/// by name tests odd slots, and either way the id is returned. Example: for ["id0","Cam
		/// A","id1","Cam B"] and name regex "B", index 3 matches and "id1" is returned.
		/// </summary>
		private static string _FindDeviceFromRegex(Regex r, string[] arr, bool matchById)
		{
			if (arr == null) { return null; }
			for (int i = matchById ? 0 : 1; i < arr.Length; i += 2)
			{
				if (r.IsMatch(arr[i])) { return arr[matchById ? i : i - 1]; }
			}
			return null;
		}

		/// <summary>
		/// Ignored during app exit. Off the main thread it re-enters itself through a synchronous
		/// Invoke, so the GUI work below runs only on the main thread.
		/// </summary>
		private static void OnError(string msg)
		{
			if (KioApp.Exiting) { return; }

			if (!Globals.IsMainThread)
			{
				Globals.MainBrowserWnd.Invoke(new Action(() => OnError(msg)));
				return;
			}
			KioMessageControl.ShowMessage("BrironoCF error: " + msg, LogType.Err);
			// An engine error ends an active call by closing its window.
			if (IsCallActive()) { MainWnd.Close(); }
		}
		private static void OnMsg(string msg)
		{
			if (KioApp.Exiting) { return; }

			if (!Globals.IsMainThread)
			{
				Globals.MainBrowserWnd.Invoke(new Action(() => OnMsg(msg)));
				return;
			}
			KioMessageControl.ShowMessage("BrironoCF message: " + msg);
		}
		/// <summary>
		/// Exiting is checked only before marshalling, so a call already on the main thread still
		/// closes an active call window.
		/// </summary>
		private static void OnLeave()
		{
			if (!Globals.IsMainThread)
			{
				if (!KioApp.Exiting) { Globals.MainBrowserWnd.Invoke(new Action(() => OnLeave())); }
				return;
			}
			if (IsCallActive()) { MainWnd.Close(); }
		}
		/// <summary>
		/// Stats are shown only at the Full public log level, after the same main-thread
		/// marshalling as the other callbacks.
		/// </summary>
		private static void OnAgoraStats(int users, int callSec, int rxBytes, int txBytes, int lastmileQuality)
		{
			if (!Globals.IsMainThread)
			{
				if (!KioApp.Exiting) { Globals.MainBrowserWnd.Invoke(new Action(() => OnAgoraStats(users, callSec, rxBytes, txBytes, lastmileQuality))); }
				return;
			}
			KioMessageControl.ShowMessage("Call Stats: users:" + users + " callSec:" + callSec + " rxBytes:" + rxBytes + " txBytes:" + txBytes + " lastmileQuality:" + lastmileQuality, PublicLogLevel.Full);
		}
	}
}
