/*
 * Wraps one native browser instance for the client. It forwards navigation, zoom, printing and
 * frame queries to the native library through the CAPI imports, and it receives engine events
 * through the ExDel callbacks registered in the constructor. Those callbacks apply the configured
 * policy: browsing, protocol, popup and scripting ACLs, download rules, basic-auth entries, script
 * dialogs and virtual keyboard handling. They report to docked toolbars by injecting JavaScript
 * calls. Callbacks that touch controls first re-invoke themselves on the main window's thread.
 * Per-page statistics are stamped at main-frame document ready and written by DoPageStatsLog
 * before the next allowed top-level navigation, then reset.
 */
using System;
using BRIRONO.Shared.UtilityLib;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Mime;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using System.Diagnostics;
using BRIRONO.DormeRo.Client.Platform.Addins;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
   internal partial class KioBrowser : _KioRefObject
   {
      // Browser Interface

      public KioBrowserFrame MainFrame { get; private set; }
      public string Name { get; internal set; }
      internal KioBrowserControl ParentControl { get; private set; }
      /// <summary>
      /// Tab, window and docked browser are read through ParentControl on every access. ParentTab
      /// and ParentDockedBrowser can be null, and the handlers below test for that before using
      /// them.
      /// </summary>
      internal KioBrowserTabPage ParentTab { get { return ParentControl.ParentTab; } }
      internal KioBrowserWnd ParentWnd { get { return ParentControl.ParentWnd; } }
      internal KioDockedBrowser ParentDockedBrowser { get { return ParentControl.ParentDockedBrowser; } }
      /// <summary>
      /// A browser counts as docked exactly when its control is hosted by a docked browser.
      /// IsToolbar also requires that docked element to be flagged as a toolbar.
      /// </summary>
      internal bool IsDockedBrowser { get { return ParentDockedBrowser != null; } }
      internal bool IsToolbar { get { return IsDockedBrowser && ParentDockedBrowser.IsToolbar; } }
      /// <summary>
      /// Seeded from the browser settings in the constructor and read at each main-frame document
      /// ready to decide whether the scrollbar-hiding style is injected.
      /// </summary>
      internal bool HideMainScrollbars { get; set; }
      /// <summary>
      /// Mirrors the last BE_LoadingStateChange event; it is only updated on the main thread.
      /// </summary>
      internal bool IsLoading { get; private set; }
      /// <summary>
      /// Set true at main-frame document ready and false again at main-frame load start, so it
      /// describes the current top-level document only.
      /// </summary>
      internal bool IsDocumentReady { get; private set; }
      /// <summary>
      /// Latches to true on the first main-frame document ready and is never cleared here.
      /// </summary>
      internal bool WasFirstDocumentReady { get; private set; }
      /// <summary>
      /// Holds the figures for the page currently shown; DoPageStatsLog writes them out and zeroes
      /// them.
      /// </summary>
      internal KioCurrentPageStats CurrentPageStats { get; private set; }

      /// <summary>
      /// Keeps the callback delegates reachable for the browser's lifetime. The engine only holds
      /// raw function pointers from GetFunctionPointerForDelegate, and those pointers do not stop
      /// the delegates being garbage collected.
      /// </summary>
      private Delegate[] _callbackDelegates;

      /// <summary>
      /// Only the step from 0 to 1 matters: the first navigation triggers OnBeforeFirstNav.
      /// </summary>
      private uint _navCount = 0;
      /// <summary>
      /// The first main-frame document ready triggers OnFirstDocReady.
      /// </summary>
      private uint _docReadyCount = 0;

      /// <summary>
      /// Stored in a field for the same reason as _callbackDelegates: the window keeps only a
      /// function pointer to it.
      /// </summary>
      private OS_Win.WndProcDelegate _wndProcDelegate = null;
      /// <summary>
      /// Window procedure that was replaced in OnBeforeFirstNav; every message not swallowed is
      /// forwarded to it.
      /// </summary>
      private IntPtr _hPrevWndProc = IntPtr.Zero;

      /// <summary>
      /// Static, so it is shared by all browsers: the node id and frame of the last input element
      /// that opened the virtual keyboard.
      /// </summary>
      internal static int _lastFocusedNodeId = 0;
      internal static KioBrowserFrame _lastFocusedNodeFrame = null;

      /// <summary>
      /// Standard Win32 message identifiers checked in OnBrowserWndProc.
      /// </summary>
      private const uint WM_KILLFOCUS = 0x0008;
      private const uint WM_KEYDOWN = 0x0100;
      private const uint WM_SYSKEYDOWN = 0x0104;

      /// <summary>
      /// Load error code that BE_LoadError ignores when the protocol ACL allows the URL.
      /// </summary>
      private const int CEF_ERR_UNKNOWN_URL_SCHEME = -302;

      /// <summary>
      /// Dialog type codes received in BE_JSDialog and passed back unchanged to
      /// JSDialogResult_KioBrowser.
      /// </summary>
      private const int ES_JSDIALOGTYPE_ALERT = 0;
      private const int ES_JSDIALOGTYPE_CONFIRM = 1;
      private const int ES_JSDIALOGTYPE_PROMPT = 2;
      private const int ES_JSDIALOGTYPE_BEFOREUNLOAD = 3;

      /// <summary>
      /// A fresh GUID per instance. It names the auth retry cache so that each browser gets its own
      /// cache.
      /// </summary>
      internal Guid UniqueId { get; private set; }

      /// <summary>
      /// Compared with process uptime in BE_BeforeBrowserClose. Script-initiated closes before that
      /// time are retried. Zero on a docked browser turns a close into the browser-closed page.
      /// </summary>
      internal long SafeCloseTimeMs { get; set; }

      /// <summary>
      /// Anchored at the start and built from the escaped absolute file URI of the default system
      /// user data directory. Any URL under that directory therefore matches and skips the browsing
      /// ACL in BE_BeforeNav.
      /// </summary>
      private Regex _alwaysAllowedBrowsingAclUrlsRegex =
         new Regex("^" + Regex.Escape(new Uri(Globals.DefaultSystemUserDataDirectory).AbsoluteUri));

      /// <summary>
      /// Per-page counters. A ScreenLevel of zero means nothing is pending for DoPageStatsLog.
      /// </summary>
      internal class KioCurrentPageStats
      {
         internal long DocumentReadyMs { get; set; }
         internal int ScreenLevel { get; set; }
         internal int PrintCount { get; set; }
      }

      /// <summary>
      /// This is ONLY for use in user alert dialogs like DoGetAuthCredentials.
      /// The user should NEVER be able to be spammed with numerous dialogs from an automated script.
      /// </summary>
      private MemoryCache authRetryCache;

      /// <summary>
      /// Passed to Log.Warn for script errors. This throttle belongs to each instance, while
      /// _aclThrottle is static and shared by every browser.
      /// </summary>
      private Log.SlidingThrottle _scriptErrThrottle = new Log.SlidingThrottle(10, 60, LogType.All);
      private static Log.SlidingThrottle _aclThrottle = new Log.SlidingThrottle(30, 60, LogType.All);

      /// <summary>
      /// Imports from the native platform library. Each one takes the native browser pointer _p as
      /// its first argument.
      /// </summary>
      internal static class CAPI
      {
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern bool _SetAppPtrs_KioBrowser(IntPtr p, IntPtr[] ptrs, int len);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern IntPtr GetMainFrame_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern IntPtr FindFrameById_KioBrowser(IntPtr p, long id);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void Close_KioBrowser(IntPtr p, bool force);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern bool IsValid_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void SetSize_KioBrowser(IntPtr p, int w, int h);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern IntPtr GetMainFrameWnd_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern IntPtr GetActiveFrame_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern unsafe IntPtr* GetAllFrames_KioBrowser(IntPtr p, out int pRetLen);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void Reload_KioBrowser(IntPtr p, bool ignoreCache);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void StopLoad_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void GoBack_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void GoForward_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern bool CanGoBack_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern bool CanGoForward_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern double GetOpticZoom_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void SetOpticZoom_KioBrowser(IntPtr p, double v);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void Print_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void Focus_KioBrowser(IntPtr p);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void JSDialogResult_KioBrowser(IntPtr p, int type, bool success, string user_input, IntPtr callback);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void FileOpenDialogResult_KioBrowser(IntPtr p, string filePath, IntPtr callback);
         [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public static extern void FileDownloadResult_KioBrowser(IntPtr p, IntPtr callback, int result);
      }

      /// <summary>
      /// Cdecl delegate types for the engine callbacks. The constructor creates one instance of
      /// each and passes their function pointers to the engine.
      /// </summary>
      internal static class ExDel
      {
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_BrowserCreated();
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_BrowserDestroy();
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_BeforeNav(IntPtr pFr, string url, uint contentTypeFlags);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_DocumentReady(IntPtr pFr);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_BeforePopup(IntPtr pParFr, string name, string url, int x, int y, int w, int h,
             KioPopupFlags flags, ref IntPtr pRetNativeWnd);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_BeforeBrowserClose();
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_TitleChange(String title);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_BrowserMessage(string msg, int line);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_LoadingStateChange(bool isLoading, bool canGoBack, bool canGoForward);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_LoadError(IntPtr pFr, string url, int errCode, string otherInfo);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_BrowserCrash(int crashCode, string otherInfo);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate IntPtr BE_JavaScriptCall(IntPtr pFr, string hndName, string name, IntPtr args, int argsLen);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_BeforeProtExec(IntPtr pFr, string url);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_DrawOffScreenImage(IntPtr pImg, int w, int h);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_CertError(IntPtr pFr, string url, int errCode);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_GeoLocationRequest(IntPtr pFr, string url);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_LoadStart(IntPtr pFr);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_LoadEnd(IntPtr pFr);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_JSDialog(IntPtr pBr, string url, string lang, int type, string msg, string promptDlgText, IntPtr callback);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate void BE_ResetDialogState(IntPtr pBr);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_FileOpenDialog(IntPtr pBr, string firstAcceptFilter, IntPtr callback);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_FileDownload(int id, string url, string originalUrl,
             string mimeType, string contentDisposition,
             int state, long nComplete, long nTotal, ref IntPtr pOutPath, IntPtr progressCallback);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_GetAuthCredentials(IntPtr pFr, bool isProxy, string host, int port, string realm, string scheme, IntPtr callback);
         [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
         public delegate bool BE_BeforeContextMenu(IntPtr pFr);
      }

      /// <summary>
      /// Bit flags received with popup requests. BE_BeforePopup reads JustOpenNewTab and
      /// Background, and clears Fullscreen before showing a popup window.
      /// </summary>
      public enum KioPopupFlags : uint
      {
         Resizable = 0x01,
         Scrollable = 0x02,
         ShowToolbar = 0x04,
         Fullscreen = 0x08,
         Background = 0x10,
         JustOpenNewTab = 0x20,
      }

      /// <summary>
      /// Registers this object's handlers with the native browser immediately, so any engine event
      /// after construction lands in the BE_ methods below.
      /// </summary>
      public KioBrowser(IntPtr p, KioBrowserControl host) : base(p)
      {
         UniqueId = Guid.NewGuid();

         ParentControl = host;

         HideMainScrollbars = Globals.Settings.browser.hideMainScrollbars;

         CurrentPageStats = new KioCurrentPageStats();

         // The pointers go to the engine as a bare array plus its length, so position alone
         // identifies each callback. Reordering or inserting entries changes which handler the
         // engine calls for each event.
         _callbackDelegates = new Delegate[]
         {
            new ExDel.BE_BrowserCreated(BE_BrowserCreated),
            new ExDel.BE_BrowserDestroy(BE_BrowserDestroy),
            new ExDel.BE_BeforeNav(BE_BeforeNav),
            new ExDel.BE_DocumentReady(BE_DocumentReady),
            new ExDel.BE_BeforePopup(BE_BeforePopup),
            new ExDel.BE_BeforeBrowserClose(BE_BeforeBrowserClose),
            new ExDel.BE_TitleChange(BE_TitleChange),
            new ExDel.BE_BrowserMessage(BE_BrowserMessage),
            new ExDel.BE_LoadingStateChange(BE_LoadingStateChange),
            new ExDel.BE_LoadError(BE_LoadError),
            new ExDel.BE_BrowserCrash(BE_BrowserCrash),
            new ExDel.BE_JavaScriptCall(BE_JavaScriptCall),
            new ExDel.BE_BeforeProtExec(BE_BeforeProtExec),
            new ExDel.BE_DrawOffScreenImage(BE_DrawOffScreenImage),
            new ExDel.BE_CertError(BE_CertError),
            new ExDel.BE_GeoLocationRequest(BE_GeoLocationRequest),
            new ExDel.BE_LoadStart(BE_LoadStart),
            new ExDel.BE_LoadEnd(BE_LoadEnd),
            new ExDel.BE_JSDialog(BE_JSDialog),
            new ExDel.BE_ResetDialogState(BE_ResetDialogState),
            new ExDel.BE_FileOpenDialog(BE_FileOpenDialog),
            new ExDel.BE_FileDownload(BE_FileDownload),
            new ExDel.BE_GetAuthCredentials(BE_GetAuthCredentials),
            new ExDel.BE_BeforeContextMenu(BE_BeforeContextMenu),
         };

         // Each pointer is a thunk over the matching delegate and stays valid only while
         // _callbackDelegates keeps that delegate alive.
         IntPtr[] callbackPointers = new IntPtr[_callbackDelegates.Length];
         for (int i = 0; i < callbackPointers.Length; ++i)
            callbackPointers[i] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[i]);

         // A failed registration aborts construction, because a browser whose events go nowhere
         // would bypass every check in this class.
         if (!CAPI._SetAppPtrs_KioBrowser(_p, callbackPointers, callbackPointers.Length))
            throw new Exception("Failed to set browser events in engine");
      }

      /// <summary>
      /// Finalizer path: disposes managed wrappers with disposing false and leaves the rest to the
      /// base class.
      /// </summary>
      ~KioBrowser()
      {
         Dispose(false);
      }

      /// <summary>
      /// Releases the main-frame wrapper and the auth retry cache, if they exist, then lets the
      /// base class handle the native pointer. The null assignments make a second call do nothing
      /// here.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (MainFrame != null)
         {
            MainFrame.Dispose();
            MainFrame = null;
         }

         if (authRetryCache != null)
         {
            authRetryCache.Dispose();
            authRetryCache = null;
         }

         base.Dispose(disposing);
      }

      /// <summary>
      /// Runs once, from the first BE_BeforeNav call. It focuses the browser if it is its window's
      /// active one, then subclasses the main frame's native window.
      /// </summary>
      private void OnBeforeFirstNav()
      {
         if (ParentWnd.ActiveBrowser == this)
            Focus();

         // Inject a WndProc to watch for some things

         _wndProcDelegate = OnBrowserWndProc;
         // SetWindowLong returns the previous window procedure. OnBrowserWndProc relies on it to
         // pass messages on, so every message except the swallowed browser keys still reaches the
         // engine's window.
         _hPrevWndProc = OS_Win.SetWindowLong(GetMainFrameNativeWnd(), OS_Win.GWLP_WNDPROC,
            Marshal.GetFunctionPointerForDelegate(_wndProcDelegate));
      }

      private void OnFirstDocReady()
      {
         WasFirstDocumentReady = true;
      }

      /// <summary>
      /// Returns null when the engine finds no frame. Otherwise it returns a new wrapper on every
      /// call, owned by the caller.
      /// </summary>
      public KioBrowserFrame FindFrameById(long id)
      {
         IntPtr pFr = CAPI.FindFrameById_KioBrowser(_p, id);
         return (pFr == IntPtr.Zero) ? null : new KioBrowserFrame(pFr);
      }

      public KioBrowserFrame GetActiveFrame()
      {
         IntPtr pFr = CAPI.GetActiveFrame_KioBrowser(_p);
         return (pFr == IntPtr.Zero) ? null : new KioBrowserFrame(pFr);
      }

      /// <summary>
      /// The engine returns a native array of cnt frame pointers. Each pointer is wrapped, and then
      /// only the array itself is freed through KioBrowserEngine.MemFree.
      /// </summary>
      public unsafe KioBrowserFrame[] GetAllFrames()
      {
         int cnt;
         IntPtr* arr = CAPI.GetAllFrames_KioBrowser(_p, out cnt);
         IntPtr* pArr = arr;
         KioBrowserFrame[] ret = new KioBrowserFrame[cnt];
         for (int i = 0; i < ret.Length; ++i, ++pArr)
            ret[i] = new KioBrowserFrame(*pArr);
         KioBrowserEngine.MemFree((IntPtr)arr);
         return ret;
      }

      internal void _Close(bool force)
      {
         CAPI.Close_KioBrowser(_p, force);
      }

      /// <summary>
      /// The zero check comes first so that the native validity test is never reached with a null
      /// pointer.
      /// </summary>
      public bool IsValid()
      {
         return _p != IntPtr.Zero && CAPI.IsValid_KioBrowser(_p);
      }

      internal void _SetSize(int w, int h)
      {
         CAPI.SetSize_KioBrowser(_p, w, h);
      }

      /// <summary>
      /// A plain reload honours the cache. Only F5 in OnBrowserWndProc asks for a reload that
      /// ignores the cache.
      /// </summary>
      public void Reload() { Reload(false); }
      public void Reload(bool ignoreCache)
      {
         CAPI.Reload_KioBrowser(_p, ignoreCache);
      }

      public void StopLoad()
      {
         CAPI.StopLoad_KioBrowser(_p);
      }

      public void GoBack()
      {
         CAPI.GoBack_KioBrowser(_p);
      }

      public void GoForward()
      {
         CAPI.GoForward_KioBrowser(_p);
      }

      public bool CanGoBack() { return CAPI.CanGoBack_KioBrowser(_p); }
      public bool CanGoForward() { return CAPI.CanGoForward_KioBrowser(_p); }

      public double GetOpticZoom() { return CAPI.GetOpticZoom_KioBrowser(_p); }
      public void SetOpticZoom(double v) { CAPI.SetOpticZoom_KioBrowser(_p, v); }
      /// <summary>
      /// Picks the zoom for this browser's context. Docked browsers use their own setting, and
      /// toolbars are never zoomed. Main and secondary windows choose between a session zoom and an
      /// attract-mode zoom. Without force, nothing is set while every relevant value is 100.
      /// </summary>
      public void AutoSetOpticZoom(bool force = false)
      {
         if (IsDockedBrowser)
         {
            if (ParentDockedBrowser.Settings.opticZoom.Bool &&
                  (force || ((double)ParentDockedBrowser.Settings.opticZoom != 100.0)) && !IsToolbar)
            {
               SetOpticZoom((double)ParentDockedBrowser.Settings.opticZoom);
            }
         }
         else if (ParentWnd.IsMainWnd)
         {
            // Example: session zoom 100 and attract zoom enabled at 125. The condition holds
            // because 125 differs from 100. While no session is active, 125 is applied. Once a
            // session is active, 100 is applied explicitly, which undoes the attract zoom.
            if (force || Globals.Settings.userSession.MainDisplay.opticZoom != 100.0 ||
               (Globals.Settings.userSession.MainDisplay.attractOpticZoom.Bool && (double)Globals.Settings.userSession.MainDisplay.attractOpticZoom != 100.0))
            {
               SetOpticZoom(UserSession.Active
                  ? Globals.Settings.userSession.MainDisplay.opticZoom
                  : (Globals.Settings.userSession.MainDisplay.attractOpticZoom.Bool
                     ? (double)Globals.Settings.userSession.MainDisplay.attractOpticZoom
                     : Globals.Settings.userSession.MainDisplay.opticZoom));
            }
         }
         else if (ParentWnd.IsSecondary)
         {
            // Same rule as the main window, but read from this window's own secondary display
            // settings.
            if (force || ParentWnd.SecondaryDisplaySettings.opticZoom != 100.0 ||
                  (ParentWnd.SecondaryDisplaySettings.attractOpticZoom.Bool && (double)ParentWnd.SecondaryDisplaySettings.attractOpticZoom != 100.0))
            {
               SetOpticZoom(UserSession.Active
                  ? ParentWnd.SecondaryDisplaySettings.opticZoom
                  : (ParentWnd.SecondaryDisplaySettings.attractOpticZoom.Bool
                     ? (double)ParentWnd.SecondaryDisplaySettings.attractOpticZoom
                     : ParentWnd.SecondaryDisplaySettings.opticZoom));
            }
         }
      }

      /// <summary>
      /// The count feeds PrintCount in the page statistics before the native print call.
      /// </summary>
      public void Print()
      {
         CurrentPageStats.PrintCount++;
         CAPI.Print_KioBrowser(_p);
      }

      /// <summary>
      /// Windows flagged as keyboard windows never receive browser focus through this call.
      /// </summary>
      public void Focus()
      {
         if (!ParentWnd.IsKeyboard)
            CAPI.Focus_KioBrowser(_p);
      }

      /// <summary>
      /// Returns the native window handle of the main frame. OnBeforeFirstNav subclasses this
      /// window.
      /// </summary>
      public IntPtr GetMainFrameNativeWnd()
      {
         return CAPI.GetMainFrameWnd_KioBrowser(_p);
      }

      /// <summary>
      /// Docked browsers use their configured URL. A secondary display with attract screens shows
      /// the first attract screen unless interaction is allowed, in which case it shows its start
      /// page. Every other case, including a secondary display without attract screens, uses the
      /// main display start page.
      /// </summary>
      public string GetDefaultPage()
      {
         if (IsDockedBrowser)
            return ParentDockedBrowser.SettingsAsBrowser.url;
         if (ParentWnd.IsSecondary && ParentWnd.SecondaryDisplaySettings.attractScreens.Count > 0)
         {
            if (!Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
               return ParentWnd.SecondaryDisplaySettings.attractScreens[0].url;
            else
               return ParentWnd.SecondaryDisplaySettings.startPage;
         }
         return Globals.Settings.userSession.MainDisplay.startPage;
      }

      /// <summary>
      /// Subclassed window procedure. It closes the virtual keyboard when focus is lost and maps a
      /// few navigation keys. Everything is then passed to the previous procedure unless the key is
      /// swallowed.
      /// </summary>
      protected IntPtr OnBrowserWndProc(IntPtr h, uint m, IntPtr wp, IntPtr lp)
      {
         switch (m)
         {
         case WM_KILLFOCUS:
            // Losing focus to the virtual keyboard window itself must not close the keyboard,
            // because typing into it moves the focus there.
            if (OS_Win.GetForegroundWindow() != UserInterface._vkWnd.Handle)
            {
               // The window procedure can run off the main thread, so the keyboard is closed
               // through a synchronous Invoke on the main window.
               if (!Globals.IsMainThread)
               {
                  Globals.MainBrowserWnd.Invoke(new Action(() =>
                     {
                        UserInterface.CloseKeyboard(true, 500);
                     }));
               }
               else
               {
                  UserInterface.CloseKeyboard(true, 500);
               }
            }
            break;
         case WM_SYSKEYDOWN:
         case WM_KEYDOWN:
            // Both message kinds are handled because keys pressed with Alt arrive as WM_SYSKEYDOWN
            // rather than WM_KEYDOWN.
            switch ((int)wp)
            {
            case (int)Keys.Back:
            case (int)Keys.Left:
            case (int)Keys.Right:
            case (int)Keys.F5:
            case (int)Keys.BrowserBack:
            case (int)Keys.BrowserForward:
               KeyMod mods = OS_Win.GetKeyMod();
               // Only an unmodified F5 reloads, and it ignores the cache. Toolbars do not react to
               // it.
               if ((int)wp == (int)Keys.F5 && mods == KeyMod.None)
               {
                  // Force reload
                  if (!IsToolbar)
                     Reload(true);
               }
               else if (mods == KeyMod.AltL || mods == KeyMod.AltR)
               {
                  // Alt+Left and Alt+Right navigate unless the BrowserNav bit is set in the
                  // key-block setting.
                  if ((Globals.Settings.userInput.keyBlock.ToBase() & KeyBlock.BrowserNav.ToBase()) == 0)
                  {
                     if ((int)wp == (int)Keys.Left)
                        GoBack();
                     else if ((int)wp == (int)Keys.Right)
                        GoForward();
                  }
               }
               else if (mods == KeyMod.None && ((int)wp == (int)Keys.BrowserBack || (int)wp == (int)Keys.BrowserForward))
               {
                  // Block these
                  if ((Globals.Settings.userInput.keyBlock.ToBase() & KeyBlock.BrowserNav.ToBase()) != 0)
                     return IntPtr.Zero;
               }
               // Every case arrives here and the message is still forwarded below. The only early
               // return is for the browser back/forward keys when navigation keys are blocked,
               // which swallows them.
               break;
            }
            break;

         }
         return OS_Win.CallWindowProc(_hPrevWndProc, h, m, wp, lp);
      }

      /// <summary>
      /// First engine event for a new browser. The main-frame wrapper is created here, so MainFrame
      /// is null before this point.
      /// </summary>
      private void BE_BrowserCreated()
      {
         MainFrame = new KioBrowserFrame(CAPI.GetMainFrame_KioBrowser(_p));
         // In content update mode, tabbed browsers other than popups and keyboard windows show the
         // bundled content-update page instead of their URL.
         if (KioApp.IsInContentUpdateMode && ParentTab != null && !(ParentWnd.IsPopup || ParentWnd.IsKeyboard))
            MainFrame.LoadUrl(new Uri(Globals.GetAssetFilePath("ContentUpdateMode.html")).AbsoluteUri);

         // The native view is sized before the browser is focused, and only a browser in the
         // selected and valid tab takes focus.
         ParentControl._SetBrowserSize();
         if (ParentTab != null && ((KioBrowserTabControl)ParentTab.Parent).SelectedTab == ParentTab && ParentTab.IsValid())
            ParentTab.BrowserControl.Browser.Focus();
      }

      /// <summary>
      /// Returning true keeps the browser alive. Returning false lets the close proceed, after
      /// posting WM_CLOSE to the hosting control.
      /// </summary>
      private bool BE_BeforeBrowserClose()
      {
         if (!(KioApp.Exiting || ParentWnd.IsClosing))
         {
            // Outside application exit and window closing, two browsers are never really closed: a
            // docked browser with SafeCloseTimeMs zero, and the last tab of a main or secondary
            // window. They show the browser-closed page instead, or about:blank in content update
            // mode.
            if ((IsDockedBrowser && SafeCloseTimeMs == 0) ||
               ((ParentTab != null && (ParentWnd.IsMainWnd || ParentWnd.IsSecondary) && ((KioBrowserTabControl)ParentTab.Parent).TabCount == 1)))
            {
               MainFrame.LoadUrl(KioApp.IsInContentUpdateMode ? "about:blank" :
                  new Uri(Globals.GetAssetFilePath("BrowserClosed.html")).AbsoluteUri);
               return true;
            }
         }

         // Example: SafeCloseTimeMs 5000 and uptime 3200. The page is told to call window.close
         // again in 300 ms. This repeats until uptime reaches 5000, and then the close proceeds.
         long uptime = Globals.GetProcUptimeMs();
         if (uptime < SafeCloseTimeMs)
         {
            MainFrame.InjectJavaScript("setTimeout(window.close,300)");
            return true;
         }

         // A pending file-open request is answered with no file only when the closing window is
         // the media capture or drive browser window, so the page is not left waiting.
         if (UserInterface._fileOpenDialogBrowser != null)
         {
            // Only the request this window was opened for: a newer file window has its own.
            if (ParentWnd == UserInterface._mediaCaptureBrowserWnd || ParentWnd == UserInterface._driveBrowserBrowserWnd)
               UserInterface.DoFileOpenDialogResult(null);
         }

         // Posted rather than sent, so the control closes after this callback has returned to the
         // engine.
         OS_Win.PostMessage(ParentControl.Handle, OS_Win.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

         return false;
      }

      private void BE_BrowserDestroy()
      {
      }

      /// <summary>
      /// Returns true to block the navigation. The checks run in a fixed order: sub-resource
      /// filter, frame filter, docked block flag, session and keyboard state, always-allowed URLs,
      /// protocol ACL, then the browsing ACL.
      /// </summary>
      internal bool BE_BeforeNav(KioBrowserFrame fr, string url, uint contentTypeFlags)
      {
         // The counter is raised before any filtering, so even a first request that is later
         // ignored triggers OnBeforeFirstNav.
         _navCount++;
         if (_navCount == 1)
            OnBeforeFirstNav();

         // Sub-resource requests pass unchecked. The exception is when the ACL is set to match
         // them and the bit with value 2 is also set in contentTypeFlags.
         var isSubRes = (contentTypeFlags & 1) != 0;
         if (isSubRes &&
            !(Globals.Settings.security.browsingACL.matchXmlHttpRequests && (contentTypeFlags & 2) != 0))
         {
            return false;
         }

         // Navigations in child frames are only checked when Browsing is part of
         // includeFramesAclMask.
         if (!fr.IsMainFrame() && !Globals.Settings.security.includeFramesAclMask.HasFlag(KioSettings.Security.UrlAclTypes.Browsing))
            return false;

         // While a docked browser has _blockNavs set, every navigation reaching this point is
         // refused. BE_LoadEnd resets the flag from BlockAllNavs after each main-frame load.
         if (IsDockedBrowser && ParentDockedBrowser._blockNavs)
            return true;

         // With no active user session, or in a keyboard window, no ACL applies and everything is
         // allowed.
         if (!UserSession.Active || ParentWnd.IsKeyboard)
            return false;

         // Always-allowed URLs skip both the protocol and the browsing ACL. A top-level main-frame
         // navigation still writes out the statistics of the page being left.
         if (Globals.Settings.security._alwaysAllowedAclUrlsRegex.IsMatch(url) ||
            _alwaysAllowedBrowsingAclUrlsRegex.IsMatch(url))
         {
            if (fr.IsMainFrame() && !isSubRes)
               DoPageStatsLog();
            return false;
         }

         // Check if the url protocol is blocked
         if (BE_BeforeProtExec(fr._p, url))
            return true;

         // The browsing ACL returns a flag set, and only the Block bit is tested here.
         var action = Globals.Settings.security.browsingACL.GetActions(url);
         bool block = (action & KioBrowsingACLBase.AclActions.Block) != 0;
         if (block)
         {
            // The return value of HandleBlockOptions replaces the decision, so a Block action can
            // still end up allowing the navigation.
            block = HandleBlockOptions(Globals.Settings.security.browsingACL, url, null, null);

            // Counted whenever the ACL says Block, even if HandleBlockOptions then lets the
            // navigation through.
            Shared.Globals.RuntimeStats.blockedPageCount++;
         }
         else if (fr.IsMainFrame() && !isSubRes)
         {
            // Statistics for the previous page are written here, before the new page loads.
            // Secondary displays without interaction are excluded.
            if (!ParentWnd.IsSecondary || Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
               DoPageStatsLog();
         }

         return block;
      }

      /// <summary>
      /// Adapter for the engine. The frame wrapper exists only for the duration of the call.
      /// </summary>
      private bool BE_BeforeNav(IntPtr pFr, string url, uint contentTypeFlags)
      {
         using (var fr = new KioBrowserFrame(pFr))
            return BE_BeforeNav(fr, url, contentTypeFlags);
      }

      /// <summary>
      /// Works as an allow list. An inactive ACL blocks nothing. An active ACL allows a URL only if
      /// it starts with a listed protocol name, compared case-insensitively. Because every checked
      /// navigation passes through here, an active ACL with an empty list blocks all of them.
      /// </summary>
      private bool IsProtocolBlocked(string url)
      {
         var prot = Globals.Settings.security.protocolACL;

         if (!prot.active)
            return false;

         foreach (var entry in prot.list)
         {
            if (url.StartsWith(entry.protocolName, StringComparison.CurrentCultureIgnoreCase))
               return false; // Match - access allowed
         }

         return true; // No matches - access denied
      }

      /// <summary>
      /// Returns true to block. HandleBlockOptions gets the final say with the protocol ACL's
      /// options and message.
      /// </summary>
      private bool BE_BeforeProtExec(IntPtr pFr, string url)
      {
         var blocked = IsProtocolBlocked(url);
         if (blocked)
         {
            var acl = Globals.Settings.security.protocolACL;
            blocked = HandleBlockOptions(acl.options, acl.blockMsg, url);
         }
         return blocked;
      }

      /// <summary>
      /// The window flag makes repeated injections into the same document add the zero-width
      /// scrollbar style only once. A new document starts without the flag.
      /// </summary>
      private void InjectHideScrollbars(KioBrowserFrame fr)
      {
         fr.InjectJavaScript("if(!window._kioInjectedHideScrollbars){window._kioInjectedHideScrollbars=1;" +
            "var c=document.createElement('style');c.innerHTML='::-webkit-scrollbar{width:0 !important}';" +
               "document.head.appendChild(c)}");
      }

      /// <summary>
      /// Only the main frame counts. It marks the document ready, runs the first-ready hook, and
      /// for pages that are not blank it records statistics, hides scrollbars when required and
      /// applies the session timeout.
      /// </summary>
      internal void BE_DocumentReady(KioBrowserFrame fr, bool isDocked)
      {
         if (fr.IsMainFrame())
         {
            IsDocumentReady = true;

            _docReadyCount++;

            if (_docReadyCount == 1)
               OnFirstDocReady();

            // Blank pages still count as ready but get no statistics, styling or timeout.
            if (fr.IsUrlBlank())
               return;

            if (!isDocked)
            {
               // Stamps the ready time and takes the next session page number as ScreenLevel. A
               // non-zero ScreenLevel is what lets DoPageStatsLog write this page later.
               if (UserSession.Active)
               {
                  CurrentPageStats.DocumentReadyMs = Globals.GetProcUptimeMs();
                  CurrentPageStats.ScreenLevel = ++UserSession.SessionPageCounter;
               }

               // && binds tighter than ||. Scrollbars are hidden when HideMainScrollbars is set,
               // when no session is active, or when this is a secondary display without
               // interaction.
               if (HideMainScrollbars || !UserSession.Active ||
                  ParentWnd.IsSecondary && !Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
               {
                  InjectHideScrollbars(fr);
               }

               // Only the window's active browser resets the session timeout from its URL.
               if (fr.Browser == fr.Browser.ParentWnd.ActiveBrowser)
                  UserSession.SetTimeoutByUrl(fr.Browser.ParentWnd);
            }
            else if (HideMainScrollbars && IsDockedBrowser)
            {
               InjectHideScrollbars(fr);
            }
         }
      }

      /// <summary>
      /// Derives the docked flag from the frame's own browser before delegating.
      /// </summary>
      internal void BE_DocumentReady(KioBrowserFrame fr)
      {
         BE_DocumentReady(fr, fr.Browser.IsDockedBrowser);
      }

      /// <summary>
      /// Engine adapter. The frame wrapper is disposed when the handler returns.
      /// </summary>
      private void BE_DocumentReady(IntPtr pFr)
      {
         using (var fr = new KioBrowserFrame(pFr))
            BE_DocumentReady(fr);
      }

      /// <summary>
      /// Leaving pRetNativeWnd unchanged gives the engine no window for the popup. That is the
      /// result whenever popups are disabled, no session is active, an ACL refuses, or the tab
      /// limit is reached.
      /// </summary>
      private void BE_BeforePopup(IntPtr pParFr, string name, string url, int x, int y, int w, int h, KioPopupFlags flags, ref IntPtr pRetNativeWnd)
      {
         if (Globals.Settings.browser.popupMode == KioSettings.Browser.PopupModes.Disabled ||
            !UserSession.Active)
            return;

         // Perform ACL checks

         if (url == null)
            url = "";

         // Always-allowed URLs, and empty URLs, skip both the browsing ACL and the popup ACL.
         if (!Globals.Settings.security._alwaysAllowedAclUrlsRegex.IsMatch(url))
         {
            var popupAction = KioPopupUrlACL.AclActions.Allow;

            string from = null;
            if (url.Length > 0)
            {
               var action = Globals.Settings.security.browsingACL.GetActions(url);
               bool block = (action & KioBrowsingACLBase.AclActions.Block) != 0;
               if (block && HandleBlockOptions(Globals.Settings.security.browsingACL, url, null, null))
                  return;

               var parFr = new KioBrowserFrame(pParFr);
               from = parFr.GetUrl();
               parFr.Dispose();

               // The popup ACL is matched against the parent frame's URL, not the target URL.
               popupAction = Globals.Settings.userInterface.popupACL.GetActions(from);
               switch (popupAction)
               {

               case KioPopupUrlACL.AclActions.Deny:
                  if (HandleBlockOptions(Globals.Settings.userInterface.popupACL, url, "ParentURL", from))
                     return;
                  break;
               // The popup itself is refused and the target URL loads in this browser's own main
               // frame instead.
               case KioPopupUrlACL.AclActions.BlockPopupButNavigate:
                  MainFrame.LoadUrl(url);
                  return;
               }
            }
         }

         // Make sure we don't create too many open tabs/popups

         int numTabs = 0;
         // Counts tabs in every window except secondary displays and keyboard windows. Popup
         // windows are included, so they share the limit with tabs.
         foreach (var wnd in Globals.BrowserWndList)
         {
            if (!wnd.IsSecondary &&
               !wnd.IsKeyboard)
            {
               numTabs += wnd.TabControl.TabCount;
            }
         }

         // Refused once the count has reached maxOpenBrowsers. For example, with a limit of 5 and
         // 5 open, the sixth request shows this message.
         if (numTabs >= Globals.Settings.browser.maxOpenBrowsers)
         {
            KioMessageControl.ShowMessage("Popup denied because there are too many open tabs and/or popups.  Close one before trying to open another", Color.Black);
            return;
         }

         // handle tab instead of popup mode if not JustOpenNewTab
         bool isJust = (flags & KioPopupFlags.JustOpenNewTab) != 0;
         // Geometry is cleared so that, unless the mode is ForcePopups, the request falls through
         // to a tab.
         if (isJust)
         {
            x = y = -1;
            w = h = 0;
         }
         // ForcePopups always opens a window. Otherwise any position or size opens a window unless
         // the mode is ForceTabs. Example: x and y of -1 with w and h of 0 opens a tab, while w
         // 400 and h 0 makes w+h 400 and opens a window.
         if (Globals.Settings.browser.popupMode == KioSettings.Browser.PopupModes.ForcePopups ||
            ((x != -1 || y != -1 || (w + h != 0)) && Globals.Settings.browser.popupMode != KioSettings.Browser.PopupModes.ForceTabs))
         {
            // Popups never open full screen, whatever the page asked for.
            flags &= ~KioPopupFlags.Fullscreen;
            pRetNativeWnd = ParentWnd.ShowPopup(
               name, url, 
               x, y, w, h,
               flags);
         }
         else
         {
            // The Background flag controls whether the new tab comes to the front.
            pRetNativeWnd = ParentWnd.AddBrowserTab(name, url,
               (flags & KioPopupFlags.Background) != 0, !isJust);
         }
      }

      /// <summary>
      /// Tab titles are controls, so calls from other threads are replayed synchronously on the
      /// main thread.
      /// </summary>
      private void BE_TitleChange(String title)
      {
         if (!Globals.IsMainThread)
         {
            Globals.MainBrowserWnd.Invoke(new Action(() =>
            {
               BE_TitleChange(title);
            }));
            return;
         }

         if (ParentTab != null)
         {
            // Secondary displays only show page titles on their tabs when interaction with them is
            // allowed.
            if (!ParentWnd.IsSecondary || Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
               ParentTab.SetTitle(title);
         }
      }

      /// <summary>
      /// Counted every time. The log line is written only when enabled and is rate-limited by this
      /// browser's throttle.
      /// </summary>
      internal void BE_ScriptError(KioBrowserFrame fr, string msg, int line, int col, string file)
      {
         Shared.Globals.RuntimeStats.scriptErrorCount++;
         if (Globals.Settings.browser.logScriptErrors)
         {
            Log.Warn(string.Concat("Browser Script Error: ", msg, " on line ", line, ", column ", col,
               file != null ? " in " + file : ""), _scriptErrThrottle);
         }

         // Exceptions from add-ins are discarded so that a failing add-in cannot break script
         // error handling.
         try
         {
            AddinManager.OnScriptErrorOccurred(this, msg, line, col, file);
         }
         catch (Exception)
         {
         }
      }

      private void BE_BrowserMessage(string msg, int line)
      {
         if (!Globals.IsMainThread)
         {
            Globals.MainBrowserWnd.Invoke(new Action(() =>
            {
               BE_BrowserMessage(msg, line);
            }));
            return;
         }
      }

      /// <summary>
      /// Runs the given script in every valid docked toolbar of this browser's window. Callers wrap
      /// their calls in try/catch inside the script, so a toolbar page without the function simply
      /// ignores it.
      /// </summary>
      internal void CallDockedToolbars(string js)
      {
         var wnd = ParentWnd;
         for (int i = 0; i < wnd.DockedElements.Length; ++i)
         {
            var d = wnd.DockedElements[i];
            if (d.IsToolbar && (d as KioDockedBrowser).IsValid())
            {
               (d as KioDockedBrowser).BrowserControl.Browser.MainFrame.InjectJavaScript(js);
            }
         }
      }

      /// <summary>
      /// Loading state events are re-invoked on the main thread before state is updated or toolbars
      /// are called.
      /// </summary>
      private void BE_LoadingStateChange(bool isLoading, bool canGoBack, bool canGoForward)
      {
         if (!Globals.IsMainThread)
         {
            Globals.MainBrowserWnd.Invoke(new Action(() =>
            {
               BE_LoadingStateChange(isLoading, canGoBack, canGoForward);
            }));
            return;
         }

         IsLoading = isLoading;

         // Toolbars hear only about the active browser. The three flags are passed as the digits 1
         // and 0.
         if (ParentWnd.ActiveBrowser == this) // Toolbars should always call on current browser even if window is restricted
         {
            CallDockedToolbars(
               "try{OnLoadingStateChange(" +
                  (isLoading ? '1' : '0') + ',' +
                  (canGoBack ? '1' : '0') + ',' +
                  (canGoForward ? '1' : '0') + ")}catch(e){}"
               );
         }
      }

      /// <summary>
      /// Main-frame load start re-applies the zoom, clears IsDocumentReady and tells toolbars the
      /// URL, encoded for a single-quoted literal.
      /// </summary>
      private void BE_LoadStart(IntPtr pFr)
      {
         if (!Globals.IsMainThread)
         {
            Globals.MainBrowserWnd.Invoke(new Action(() =>
            {
               BE_LoadStart(pFr);
            }));
            return;
         }

         var fr = new KioBrowserFrame(pFr);
         if (fr.IsMainFrame())
         {
            // Zoom is set without force, so nothing changes while all the relevant zoom settings
            // are 100.
            if (!ParentWnd.IsKeyboard)
               AutoSetOpticZoom(false);

            IsDocumentReady = false;

            if (ParentWnd.ActiveBrowser == this) // Can call this on toolbar frames even if restricted mode
               CallDockedToolbars("try{OnLoadStart('" + HttpUtility.JavaScriptStringEncode(fr.GetUrl()) + "')}catch(e){}");
         }
         fr.Dispose();
      }

      /// <summary>
      /// Main-frame load end re-arms a docked browser's navigation block, reports to toolbars and
      /// records the last page.
      /// </summary>
      private void BE_LoadEnd(IntPtr pFr)
      {
         if (!Globals.IsMainThread)
         {
            Globals.MainBrowserWnd.Invoke(new Action(() =>
            {
               BE_LoadEnd(pFr);
            }));
            return;
         }

         var fr = new KioBrowserFrame(pFr);
         if (fr.IsMainFrame())
         {
            // Copying BlockAllNavs here means any opening of _blockNavs elsewhere lasts only until
            // the next completed main-frame load.
            if (IsDockedBrowser)
               ParentDockedBrowser._blockNavs = ParentDockedBrowser.BlockAllNavs;

            var url = fr.GetUrl();

            if (ParentWnd.ActiveBrowser == this) // Can call this on toolbar frames even if restricted mode
               CallDockedToolbars("try{OnLoadEnd('" + HttpUtility.JavaScriptStringEncode(url) + "')}catch(e){}");

            // Only user-session pages in the main, non-docked browsers are recorded as the last
            // page.
            if (UserSession.Active && !IsDockedBrowser && !ParentWnd.IsSecondary)
               Shared.Globals.RuntimeStats.SetLastPage(url);
         }
         fr.Dispose();
      }

      /// <summary>
      /// Runs for any frame. Toolbars are told only about main-frame errors, but the error page is
      /// written into whichever frame failed.
      /// </summary>
      private void BE_LoadError(IntPtr pFr, string url, int errCode, string otherInfo)
      {
         if (!Globals.IsMainThread)
         {
            Globals.MainBrowserWnd.Invoke(new Action(() =>
            {
               BE_LoadError(pFr, url, errCode, otherInfo);
            }));
            return;
         }

         var fr = new KioBrowserFrame(pFr);
         try
         {
            // An unknown scheme that the protocol ACL allows is left alone and produces no error
            // page.
            if (errCode == CEF_ERR_UNKNOWN_URL_SCHEME && !IsProtocolBlocked(url))
            {
               // Do nothing, assume the OS has a built-in protocol handler
            }
            else
            {
               if (ParentWnd.ActiveBrowser == this)
               {
                  if (fr.IsMainFrame()) // Can call this on toolbar frames even if restricted mode
                     CallDockedToolbars("try{OnLoadError('" + HttpUtility.JavaScriptStringEncode(url) +
                                        "'," + errCode + ")}catch(e){}");
               }

               // Every error that is not ignored is recorded, whether or not the error page is
               // shown.
               Shared.Globals.RuntimeStats.SetLastErrorPage(url);

               if (!Globals.Settings.browser.disableErrorRedirection)
               {
                  try
                  {
                     // The page file is encoded as a JavaScript string so it fits inside the
                     // single-quoted document.write literal below. The appended script passes the
                     // error code and URL to the page as sCode and urlRaw.
                     var html = HttpUtility.JavaScriptStringEncode(Utils.GetFileContentsUtf8(Globals.GetAssetFilePath("NavError.html")));
                     html += "<script>sCode=" + errCode + ";urlRaw=\"" +
                             HttpUtility.JavaScriptStringEncode(url)
                             + "\";</script>";
                     // document.close ends the written document, so the error page replaces the
                     // failed content entirely.
                     fr.InjectJavaScript("document.write('" + html + "');document.close();");
                  }
                  catch (Exception e)
                  {
                     Log.Err("Could not load error page.  Check to make sure the file exists, and that permissions allow reading:\n" +
                             Globals.GetAssetFilePath("NavError.html") + "\n" + e.Message);
                  }
               }
            }
         }
         finally
         {
            // The frame wrapper is released on every path, including when the error page fails.
            if (fr != null)
               fr.Dispose();
         }
      }

      /// <summary>
      /// The crash is always logged. The crash page is only loaded when the application is not
      /// exiting.
      /// </summary>
      private void BE_BrowserCrash(int crashCode, string otherInfo)
      {
         if (!Globals.IsMainThread)
         {
            Globals.MainBrowserWnd.Invoke(new Action(() =>
            {
               BE_BrowserCrash(crashCode, otherInfo);
            }));
            return;
         }

         var msg = "Browser crashed, code " + crashCode;
         if (!String.IsNullOrEmpty(otherInfo))
            msg += ".  " + otherInfo;
         Log.Err(msg);

         if (KioApp.Exiting)
            return;
         MainFrame.LoadUrl(new Uri(Globals.GetAssetFilePath("RendererCrash.html")).AbsoluteUri);
      }

      /// <summary>
      /// Resolves the scripting ACL action for the calling frame's URL and passes the call to
      /// KioJavaScript.HandleJSCall.
      /// </summary>
      internal KioJsVal BE_JavaScriptCall(KioBrowserFrame fr, string hndName, string name, KioJsVal[] args)
      {
         string url = fr.GetUrl();

         // ACL
         // only enforce if we're not a toolbar and not always allowed
         var action = KioScriptingUrlACL.AclActions.Allow;
         // The action stays Allow for always-allowed URLs, for toolbars and for the _DocReady
         // call. Child frames are checked only when Scripting is in includeFramesAclMask.
         if (!Globals.Settings.security._alwaysAllowedAclUrlsRegex.IsMatch(url) && !IsToolbar &&
             name != "_DocReady")
         {
            if (fr.IsMainFrame() || Globals.Settings.security.includeFramesAclMask.HasFlag(KioSettings.Security.UrlAclTypes.Scripting))
               action = Globals.Settings.security.scriptingACL.GetActions(url);
         }

         // HandleJSCall always receives an array, empty when the engine sent no arguments.
         if (args == null)
            args = new KioJsVal[0];
         return KioJavaScript.HandleJSCall(fr, url, action, hndName, name, args);
      }

      private IntPtr BE_JavaScriptCall(IntPtr pFr, string hndName, string name, IntPtr args, int argsLen)
      {
         return IntPtr.Zero;
      }

      /// <summary>
      /// Called when focus moves to a page element. It returns 1 when the element takes the virtual
      /// keyboard and 0 otherwise.
      /// </summary>
      internal KioJsVal BE_SelectedNodeChanged(KioBrowserFrame fr, string tagName, string id, string name, string type, uint flags, long uidNode)
      {
         // Focus in a docked browser makes it the window's active docked browser; focus anywhere
         // else clears that.
         ParentWnd.ActiveDockedBrowser = IsDockedBrowser ? this : null;

         var ret = new KioJsVal();

         if (!ParentWnd.IsSecondary || Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
         {
            if (!ParentWnd.IsClosing)
            {
               if (ParentWnd.ActiveBrowser == this || IsDockedBrowser) // Toolbars get called even if they're not the active browser unless this wnd is restricted
               {
                  // Toolbars receive the frame and element details: main-frame digit, frame id,
                  // encoded URL, tag, id, name, type, flags and node id.
                  CallDockedToolbars("try{OnSelectedNodeChanged(0," + (fr.IsMainFrame() ? '1' : '0') + "," + fr.GetFrameUid() + ",'" + HttpUtility.JavaScriptStringEncode(fr.GetUrl()) +
                                 "','" + HttpUtility.JavaScriptStringEncode(tagName) + "','" + HttpUtility.JavaScriptStringEncode(id) + "','" +
                                 HttpUtility.JavaScriptStringEncode(name) + "','" + HttpUtility.JavaScriptStringEncode(type) + "'," + flags + "," +
                                 uidNode + ")}catch(e){}");

                  // Show virtual keyboard if enabled
                  if (Globals.Settings.userInterface.autoShowVirtualKeyboard && UserSession.Active)
                  {
                     // Requires the bit with value 2 and at least one of the bits 4 and 8. For
                     // example, flags 6 passes, while 2 and 12 do not.
                     if ((flags & 2) != 0 && (flags & 12) != 0)
                     {
                        // While the exit dialog is showing, the keyboard is not opened, but the
                        // element is still reported as taking the keyboard.
                        if (Globals.ExitDialogShowing == null)
                        {
                           _lastFocusedNodeId = (int)uidNode;
                           _lastFocusedNodeFrame = fr;
                           UserInterface.StartKeyboard(ParentWnd, KioSettings.UserInterface.VirtualKeyboardType.Default, null,
                              tagName, id, name, type.ToLower(), false);
                        }

                        ret.Set(1);
                        return ret;
                     } else if (Globals.ExitDialogShowing == null && !tagName.Equals("select", StringComparison.CurrentCultureIgnoreCase))
                     {
                        // Focus moving to any other element closes the keyboard, except for select
                        // elements.
                        UserInterface.CloseKeyboard(true, 500);
                     }
                  }
               }
            }
         }

         ret.Set(0);
         return ret;
      }

      /// <summary>
      /// Copies the engine's frame into a new 32-bit ARGB bitmap and forces an immediate repaint of
      /// the hosting control with it.
      /// </summary>
      private void BE_DrawOffScreenImage(IntPtr pImg, int w, int h)
      {
         var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
         BitmapData data = img.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite,
                                        PixelFormat.Format32bppArgb);
         // Copies w*h*4 bytes, 4 per pixel. Example: 800 by 600 is 1,920,000 bytes.
         NativeCalls.memcpy(data.Scan0, pImg, (IntPtr)(w * h * 4));
         img.UnlockBits(data);

         ParentControl._offscreenImageToDraw = img;
         ParentControl._drawOffscreenImage = true;

         ParentControl.Invalidate();
         ParentControl.Update();
      }

      /// <summary>
      /// The result is the ignoreSSLErrors setting, for every URL and error code.
      /// </summary>
      private bool BE_CertError(IntPtr pFr, string url, int errCode)
      {
         return Globals.Settings.browser.ignoreSSLErrors;
      }

      /// <summary>
      /// Geolocation is granted for every request unless its mode is Disabled.
      /// </summary>
      private bool BE_GeoLocationRequest(IntPtr pFr, string url)
      {
         return Globals.Settings.browser.geolocation.mode != KioSettings.Browser.GeoLocation.GeoLocationMode.Disabled;
      }

      /// <summary>
      /// Shows script dialogs as modal client dialogs. For a known type it returns true and reports
      /// the outcome through the engine callback. During application exit, or for an unknown type,
      /// it returns false and the callback is never called.
      /// </summary>
      private bool BE_JSDialog(IntPtr pBr, string url, string lang, int type, string msg, string promptDlgText, IntPtr callback)
      {
         if (KioApp.Exiting)
            return false;

         bool success = false;
         string user = null;

         // Only the prompt dialog fills user. For all other types the text passed back is null.
         switch (type)
         {
         case ES_JSDIALOGTYPE_ALERT:
            success = (MsgBox.Show(msg ?? "", "",
                                   MsgBox.Buttons.OK, MsgBox.Icons.Info) == DialogResult.OK);
            break;
         case ES_JSDIALOGTYPE_CONFIRM:
            success = (MsgBox.Show(msg ?? "", "",
                                   MsgBox.Buttons.OKCancel, MsgBox.Icons.Question) == DialogResult.OK);
            break;
         case ES_JSDIALOGTYPE_PROMPT:
            success = (InputDialog.Show(msg ?? "", promptDlgText, out user) == DialogResult.OK);
            break;
         case ES_JSDIALOGTYPE_BEFOREUNLOAD:
            // The page's own message, if any, is placed above the localized text about leaving
            // unsaved changes.
            success = (MsgBox.Show((!String.IsNullOrEmpty(msg) ? msg + "\r\n\r\n" : "") +
               StringTable.Get(StringTable.Strings.LeaveUnsavedChanges), 
               "", MsgBox.Buttons.OKCancel) == DialogResult.OK);
            break;
         default:
            return false;
         }

         // The type is echoed back so that the engine can resolve the dialog with the matching
         // result.
         CAPI.JSDialogResult_KioBrowser(pBr, type, success, user, callback);

         return true;
      }

      /// <summary>
      /// Closes every open message box, input dialog and user/password dialog.
      /// </summary>
      private void BE_ResetDialogState(IntPtr pBr)
      {
         MsgBox.CloseAll();
         InputDialog.CloseAll();
         UserPassDialog.CloseAll();
      }

      /// <summary>
      /// Returns true when the request is taken over by the media capture or drive browser window.
      /// While such a window is already open, the new request is answered at once with no file.
      /// </summary>
      private bool BE_FileOpenDialog(IntPtr pBr, string firstAcceptFilter, IntPtr callback)
      {
         // This accept filter value selects the media capture window instead of a file picker.
         if (firstAcceptFilter == "image/kiocapture")
         {
            if (UserInterface._mediaCaptureBrowserWnd != null)
            {
               // A media capture window is already open, let it finish first
               CAPI.FileOpenDialogResult_KioBrowser(_p, null, callback);
            }
            else
            {
               UserInterface.ShowMediaCaptureWindow(this, callback);
            }
            return true;
         }

         // With the drive browser enabled, it handles every other file-open request.
         if (Globals.Settings.userInterface.driveBrowserSettings.enabled)
         {
            if (UserInterface._driveBrowserBrowserWnd != null)
            {
               // A drive browser window is already open, let it finish first
               CAPI.FileOpenDialogResult_KioBrowser(_p, null, callback);
            }
            else
            {
               UserInterface.ShowDriveBrowserWindow(this, callback, false, null);
            }
            return true;
         }

         // Returning false leaves the request unhandled by this method.
         return false;
      }

      /// <summary>
      /// State 0 decides whether and where to download, and returns the chosen path through
      /// pOutPath. Later states look up the tracked download by file name, report progress, and at
      /// state 3 perform the rule's action. Returning false on state 0 refuses the download.
      /// </summary>
      private unsafe bool BE_FileDownload(int id, string url, string originalUrl, string mimeType, string contentDisposition,
         int state, long nComplete, long nTotal, ref IntPtr pOutPath, IntPtr progressCallback)
      {
         string name = null;

         if (state == 0) // BEFOREDOWNLOAD
         {
            if (Globals.Settings.browser.downloadManager.enableLogging)
            {
               Log.Diag(String.Format("File download initiated. Details:\r\n\r\nUrl: {0}\r\nOriginal Url: {1}\r\nMime Type: {2}\r\nContent Disposition: {3}", url, originalUrl, mimeType, contentDisposition));
            }

            // Downloads go to a Downloads folder under the session temp directory. The file name
            // comes from _GetDownloadAction.
            string root = Globals.DefaultSessionTempDataDirectory + "Downloads\\";
            // Files that already come from the client's own download folder are let through
            // unchanged, with no rule applied.
            if (originalUrl.StartsWith(new Uri(root).AbsoluteUri, StringComparison.CurrentCultureIgnoreCase))
            {
               // Client UI element during a download to a client location, let it through
               return false;
            }
            else
            {
               KioSettings.Browser.DownloadManager.DownloadRule rule;
               // The rule lookup may change mimeType, because MimeTypeFromName rules derive the
               // type from the file extension. The blocked message and the add-ins then see the
               // derived type.
               var act = _GetDownloadAction(originalUrl, ref mimeType, contentDisposition, ref name, out rule);

               bool dlPickLoc = false;
               string dlPath = root + name;
               if (rule != null)
               {
                  dlPickLoc = rule.showPickLocation;
                  // The later changes to action and pick-location are made on the object that
                  // Clone returns.
                  rule = rule.Clone();
               }

               // Add-ins may change the path, the action and whether a location is picked before
               // the decision is applied.
               AddinManager.OnBeforeFileDownload(this, id, mimeType, url, originalUrl, nTotal, rule, ref dlPath, ref act, ref dlPickLoc);

               if (act == KioSettings.Browser.DownloadManager.DownloadRule.Action.Block)
               {
                  KioMessageControl.ShowMessage("Download blocked (" + mimeType + "): " + originalUrl,
                     KioSettings.UserInterface.PublicLogLevel.Extra, LogType.Info);
                  return false;
               }

               // With no matching rule a default rule object is created to carry the final action.
               if (rule == null)
                  rule = new KioSettings.Browser.DownloadManager.DownloadRule();
               rule.action = act;
               rule.showPickLocation = dlPickLoc;

               // A location picker is needed only for the plain Download action. A download
               // needing one is refused while the drive browser window is already open.
               bool showPLUI = rule.showPickLocation && act == KioSettings.Browser.DownloadManager.DownloadRule.Action.Download;
               if (showPLUI && UserInterface._driveBrowserBrowserWnd != null)
               {
                  KioMessageControl.ShowMessage("Preventing download of file because the file picker is showing.  File: " + name,
                     KioSettings.UserInterface.PublicLogLevel.Extra, LogType.Info);
                  return false;
               }

               // The path is copied as UTF-16 into engine memory. Example: 40 characters give 80
               // bytes copied into an 82-byte buffer, with the terminator at character index 40.
               int len = dlPath.Length;
               int bufSize = len * 2;
               pOutPath = KioBrowserEngine.MemAlloc(bufSize + sizeof(char));
               fixed (char* pPath = dlPath)
               {
                  NativeCalls.memcpy(pOutPath, (IntPtr)pPath, (IntPtr)bufSize);
                  ((char*)pOutPath)[len] = '\0';
               }

               // When a picker is needed, the download's copyDir is cleared and the drive browser
               // opens in its save mode for that file.
               if (KioDownloadMgrWnd.AddDownload(id, name, rule, act))
               {
                  if (showPLUI)
                  {
                     var dlInfo = UserInterface.DownloadMgrWnd.FindDownloadInfo(name);
                     dlInfo.copyDir = "";

                     UserInterface.ShowDriveBrowserWindow(this, IntPtr.Zero, true, name);
                  }
               }

               return true;
            }
         }
         else
         {
            // Without a download manager window no download can be tracked, so progress events are
            // refused.
            if (UserInterface.DownloadMgrWnd == null)
               return false;

            KioSettings.Browser.DownloadManager.DownloadRule rule;
            // Run again only to derive the same file name as state 0. The tracked entry's rule
            // replaces the result below.
            var act = _GetDownloadAction(originalUrl, ref mimeType, contentDisposition, ref name, out rule);

            bool cancel = false;

            KioDownloadMgrWnd.DownloadInfo dlInfo = UserInterface.DownloadMgrWnd.FindDownloadInfo(name);
            // Reads back the path this method allocated at state 0.
            string path = Marshal.PtrToStringAuto(pOutPath);

            // Add-ins see each progress event and may cancel it. A download the manager does not
            // know is always cancelled.
            if (dlInfo != null)
            {
               rule = dlInfo.rule;
               act = rule.action;
               AddinManager.OnFileDownloadProgress(this, id, state == 3, nComplete, nTotal, path, ref cancel);
            }
            else
            {
               cancel = true;
               act = KioSettings.Browser.DownloadManager.DownloadRule.Action.Block;
            }

            // Cancelling also closes the location picker when the rule used one.
            if (cancel)
            {
               if (rule != null && rule.showPickLocation)
               {
                  UserInterface.CloseDriveBrowserWindow();
               }
               UserInterface.DownloadMgrWnd.CancelDownload(name);
               return false;
            }

            bool ret = false;

            // States 1 and 2 only update the manager's progress entry.
            if (state == 1 || state == 2)
            {
               ret = UserInterface.DownloadMgrWnd.UpdateDownload(name, state, nComplete, nTotal, progressCallback);
            }
            else if (state == 3)
            {
               ret = UserInterface.DownloadMgrWnd.UpdateDownload(name, state, nComplete, nTotal, progressCallback);
               // A Download action that went through the location picker gets no completion action
               // here.
               if (!rule.showPickLocation || act != KioSettings.Browser.DownloadManager.DownloadRule.Action.Download)
               {
                  switch (act)
                  {
                  case KioSettings.Browser.DownloadManager.DownloadRule.Action.Open:
                     try
                     {
                        Process.Start(path);
                     }
                     catch (Exception e)
                     {
                        KioMessageControl.ShowMessage("Could not open downloaded file: " + name + '\n' + e.Message,
                                                      KioSettings.UserInterface.PublicLogLevel.Extra,
                                                      LogType.Info);
                     }
                     break;
                  case KioSettings.Browser.DownloadManager.DownloadRule.Action.KioWareBrowserOpen:
                     MainFrame.LoadUrl(new Uri(path).AbsoluteUri);
                     break;
                  case KioSettings.Browser.DownloadManager.DownloadRule.Action.Download:
                     KioMessageControl.ShowMessage("Download complete: " + name,
                        KioSettings.UserInterface.PublicLogLevel.Extra,
                        LogType.Info);
                     break;
                  }
               }
               
               // Toolbars receive the source URL, the download folder path with the file name, and
               // the action as a number.
               CallDockedToolbars("try{OnFileDownloadComplete('" + HttpUtility.JavaScriptStringEncode(url) + "','" + HttpUtility.JavaScriptStringEncode(Globals.DefaultSessionTempDataDirectory + "Downloads\\" + name) +
                                  "'," + (int)act + ")}catch(e){}");
            }

            // When the manager does not take over the progress callback, it is answered with 0.
            if (!ret)
               DoFileDownloadResult(progressCallback, 0);

            return true;
         }
      }

      /// <summary>
      /// Derives the file name when none is given and returns the action of the first rule whose
      /// MIME type matches. When no rule matches the result is Block and rule stays null.
      /// </summary>
      private KioSettings.Browser.DownloadManager.DownloadRule.Action _GetDownloadAction(string url, ref string mimeType, string contentDisposition, 
         ref string name, out KioSettings.Browser.DownloadManager.DownloadRule rule, bool obeyMimeTypeFromNameAction = true)
      {
         rule = null;

         // Get name
         if (name == null)
         {
            ContentDisposition cd;
            try
            {
               cd = new ContentDisposition(contentDisposition);
            }
            catch (Exception)
            {
               cd = null;
            }

            // The Content-Disposition file name wins, trimmed of spaces, tabs and quotes. A header
            // that fails to parse falls back to the URL.
            if (cd != null && !String.IsNullOrWhiteSpace(cd.FileName))
               name = cd.FileName.Trim(' ', '\t', '"');
            else
            {
               // Otherwise the last segment of the unescaped URL path is used, for example
               // "report.pdf" from ".../files/report.pdf?x=1".
               var uri = new Uri(url);
               name = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped);
               if (name.Contains("/"))
               {
                  name = name.Substring(name.LastIndexOf('/') + 1);
               }
            }

            name = _ToDownloadFileName(name);
         }

         // Find action
         foreach (var r in Globals.Settings.browser.downloadManager.rules)
         {
            // Rules are tried in configured order, so the earliest match wins.
            if (r.IsMimeTypeMatch(mimeType))
            {
               if (r.action == KioSettings.Browser.DownloadManager.DownloadRule.Action.MimeTypeFromName)
               {
                  // On the first pass the MIME type is replaced from the extension, using the
                  // overrides table first and then MimeMapping. Example: "report.pdf" sent as a
                  // generic type becomes application/pdf, and the rules are scanned again for it.
                  if (obeyMimeTypeFromNameAction)
                  {
                     try
                     {
                        if (!Globals.Settings.browser.downloadManager.mimeFromExtOverrides.TryGetValue(
                           Path.GetExtension(name).TrimStart('.'), out mimeType))
                        {
                           mimeType = MimeMapping.GetMimeMapping(name);
                        }
                        // The second pass does not obey MimeTypeFromName, so a rule of that kind
                        // matching again yields Block instead of recursing without end.
                        var res = _GetDownloadAction(url, ref mimeType, contentDisposition, ref name, out rule, false);
                        return res;
                     }
                     catch (Exception)
                     {
                        // A failure while deriving the type stops the scan, and the result is
                        // Block.
                        break;
                     }
                  }
                  else
                  {
                     return KioSettings.Browser.DownloadManager.DownloadRule.Action.Block;
                  }
               }
               else
               {
                  rule = r;
                  return r.action;
               }
            }
         }

         return KioSettings.Browser.DownloadManager.DownloadRule.Action.Block;
      }

      /// <summary>
      /// Replaces each character that is invalid in a file name with an underscore, then trims
      /// trailing dots and spaces. Example: "a:b?.txt. " becomes "a_b_.txt".
      /// </summary>
      private static string _ToDownloadFileName(string name)
      {
         foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
         return name.TrimEnd('.', ' ');
      }

      /// <summary>
      /// Static, and always sent through the active browser of the main browser window.
      /// </summary>
      internal static void DoFileDownloadResult(IntPtr progressCallback, int result)
      {
         CAPI.FileDownloadResult_KioBrowser(Globals.MainBrowserWnd.ActiveBrowser._p, progressCallback, result);
      }

      /// <summary>
      /// The result is the useDefaultEngineMenu setting.
      /// </summary>
      private bool BE_BeforeContextMenu(IntPtr pFr)
      {
         return Globals.Settings.userInterface.contextMenuSettings.useDefaultEngineMenu;
      }

      /// <summary>
      /// Synchronized on the instance, so concurrent auth requests cannot create two caches or race
      /// on one buffer.
      /// </summary>
      [MethodImpl(MethodImplOptions.Synchronized)]
      private bool MaxRetriesReached(long authFrmId, string authHost, int authPort, string authRealm, string authScheme)
      {
         if (authRetryCache == null)
            authRetryCache = new MemoryCache($"KioBrowser::{UniqueId}");

         // One retry history per frame, host, port, realm and scheme.
         var key = $"BE_GetAuthCredentials::{authFrmId}::{authHost}::{authPort}::{authRealm}::{authScheme}";
         var newBuf = new CircularBuffer<TimeSpan>(5);
         // AddOrGetExisting returns null when it has just stored newBuf, hence the fallback. The
         // sliding expiry drops a history after 30 idle seconds, and NotRemovable keeps memory
         // pressure from evicting it earlier.
         var buf = (authRetryCache.AddOrGetExisting(
            key,
            newBuf,
            new CacheItemPolicy
            {
               AbsoluteExpiration = ObjectCache.InfiniteAbsoluteExpiration,
               SlidingExpiration = TimeSpan.FromSeconds(30),
               Priority = CacheItemPriority.NotRemovable
            }) ?? newBuf) as CircularBuffer<TimeSpan>;

         buf.Add(Globals.GetProcUptime());
         
         // Fewer than five recorded requests never reach the limit.
         if (buf.Count < buf.MaxSize)
            return false;
         
         // Compares the entries at index MaxSize-1 and index 0. If they hold 1 s and 6 s, the span
         // of 5 s is within 10 s, so the request is refused.
         return (buf[buf.MaxSize - 1] - buf[0]).TotalSeconds <= 10;
      }

      /// <summary>
      /// Returning true means the request is answered later through the callback. Returning false
      /// means no configured entries exist or too many retries came too quickly.
      /// </summary>
      private bool BE_GetAuthCredentials(IntPtr pFr, bool isProxy, string host, int port, string realm, string scheme, IntPtr callback)
      {
         if (Globals.Settings.security.basicAuthEntries == null || Globals.Settings.security.basicAuthEntries.Count < 1)
            return false;

         // Ownership of this wrapper passes to DoGetAuthCredentials, which disposes it. On the
         // refusal path it is disposed here.
         var frame = new KioBrowserFrame(pFr);
         if (MaxRetriesReached(frame.GetFrameUid(), host, port, realm, scheme))
         {
            frame.Dispose();
            return false;
         }
         
         // Queued asynchronously on the main window so the engine callback returns at once. Null
         // host and realm are passed as empty strings.
         KioApp.MainWnd.BeginInvoke(new Action<KioBrowserFrame, string, int, string, IntPtr>(
            DoGetAuthCredentials),
            frame, (host ?? ""), port, (realm ?? ""), callback);
         return true;
      }

      /// <summary>
      /// Answers the auth request from the first matching basic-auth entry. With no match, or on
      /// any exception, the request is declined.
      /// </summary>
      private void DoGetAuthCredentials(KioBrowserFrame authFrame, string authHost, int authPort, string authRealm, IntPtr authCallback)
      {
         // A call on another thread is replayed synchronously on the main window. That inner call
         // runs the finally block and disposes the frame.
         if (!Globals.IsMainThread)
         {
            KioApp.MainWnd.Invoke(new Action<KioBrowserFrame, string, int, string, IntPtr>(
            DoGetAuthCredentials),
             authFrame, authHost, authPort, authRealm, authCallback);
            return;
         }

         try
         {
            if (Globals.Settings.security.basicAuthEntries == null || Globals.Settings.security.basicAuthEntries.Count < 1)
            {
               authFrame.AuthCredentialsResult(false, null, null, authCallback);
            }

            foreach (var entry in Globals.Settings.security.basicAuthEntries)
            {
               // Empty host and realm in an entry match anything, and comparisons ignore case. The
               // port is compared only when the entry has one set.
               if (entry != null &&
                   (String.IsNullOrEmpty(entry.host) || (authHost != null && String.Compare(authHost, entry.host, true) == 0)) &&
                   (!entry.port.Bool || authPort == entry.port.Value) &&
                   (String.IsNullOrEmpty(entry.realm) || (authRealm != null && String.Compare(authRealm, entry.realm, true) == 0))
                  )
               {
                  // Match

                  switch (entry.mode)
                  {
                  // None declines, Fixed supplies the stored user name and password, and Prompt
                  // asks the user for this host.
                  case KioSettings.Security.BasicAuthEntry.BasicAuthModes.None:
                     authFrame.AuthCredentialsResult(false, null, null, authCallback);
                     return;
                  case KioSettings.Security.BasicAuthEntry.BasicAuthModes.Fixed:
                     authFrame.AuthCredentialsResult(true, entry.userName ?? "", entry.password ?? "", authCallback);
                     return;
                  case KioSettings.Security.BasicAuthEntry.BasicAuthModes.Prompt:
                     string username, password;
                     var result =
                        UserPassDialog.Show(
                           String.Format(StringTable.Get(StringTable.Strings.EnterUserPassForHost),
                                         authHost),
                           out username, out password);
                     if (result != DialogResult.OK)
                        authFrame.AuthCredentialsResult(false, null, null, authCallback);
                     else
                        authFrame.AuthCredentialsResult(true, username, password, authCallback);

                     return;
                  }
               }
            }

            // A warning is logged for requests that no entry covers, before they are declined.
            Log.Warn(String.Format("No basic authentication match found for Host: {0}, Port: {1}, Realm: {2}",
                                   authHost ?? "[NULL]", authPort, authRealm ?? "[NULL]"));

            authFrame.AuthCredentialsResult(false, null, null, authCallback);
         }
         catch (Exception e)
         {
            // The full exception goes to the log, and the request is still declined so the engine
            // is not left waiting.
            Log.Err(String.Format("Error during basic authentication check for Host: {0}, Port: {1}, Realm: {2}\r\n\r\n{3}",
                                  authHost ?? "[NULL]", authPort, authRealm ?? "[NULL]", e.ToString()));
            authFrame.AuthCredentialsResult(false, null, null, authCallback);
         }
         finally
         {
            // The frame wrapper is released on every path through this method.
            authFrame.Dispose();
         }
      }

      /// <summary>
      /// Writes a statistics record for the page currently in the main frame and resets the
      /// counters. It is called before a new top-level navigation, so the record describes the page
      /// being left.
      /// </summary>
      internal void DoPageStatsLog()
      {
         if (MainFrame.IsUrlBlank())
            return;

         // Locked on the stats object so that reading and resetting happen as one step.
         lock (CurrentPageStats)
         {
            // ScreenLevel is set only at document ready during an active session, so pages without
            // one are skipped.
            if (CurrentPageStats.ScreenLevel == 0 || UserSession.StatsSession == null)
               return;

            // Example: ready at 120000 ms, now 185400 ms. The duration is 65.4 s, TimeOnPage is
            // 65, and TimeStamp is the current time minus 65.4 s.
            var dur = TimeSpan.FromMilliseconds(Globals.GetProcUptimeMs() - CurrentPageStats.DocumentReadyMs);
            ClientStatsPage pg = new ClientStatsPage(UserSession.StatsSession)
               {
                  PrintCount = CurrentPageStats.PrintCount,
                  ScreenLevel = CurrentPageStats.ScreenLevel,
                  TimeOnPage = (int)Math.Round(dur.TotalSeconds, 0),
                  TimeStamp = DateTime.Now.Subtract(dur),
                  Title = ParentTab.GetFullTitle(),
                  Url = MainFrame.GetUrl(),
                  ScreenNumber = ParentWnd.SystemDisplayNumber,
               };
            ClientStatsHelper.InsertPage(pg);

            // Zeroing ScreenLevel makes a second call before the next document ready do nothing.
            CurrentPageStats.DocumentReadyMs = CurrentPageStats.ScreenLevel = CurrentPageStats.PrintCount = 0;
         }
      }
   }
}
