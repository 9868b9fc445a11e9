// Stand-in for the browser engine (the host renderer), managed half: the native library
// stubs/engine/engine.c forwards its entry points here by name. It keeps the engine, its browsers,
// their main frames and history, and calls the client's browser callbacks on the client's UI
// thread in the order a navigation gives them. It reads file: and http(s): documents itself, for
// their title; it renders nothing and runs no JavaScript. What it does is printed on standard
// output, one line each ("navigate", "title", "loaded", "load error", "cancelled"); what a page
// does comes on standard input (Renderer.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace StandIn
{
	public static partial class Native
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr WndFn();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void VoidFn();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void PtrFn(IntPtr frame);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] delegate void TextFn(string text);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] delegate void LogFn(string src, string msg);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate bool BoolFn();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] delegate bool UrlFn(IntPtr frame, string url);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] delegate bool NavFn(IntPtr frame, string url, uint flags);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void StateFn(bool loading, bool back, bool forward);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)] delegate void ErrorFn(IntPtr frame, string url, int code, string info);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SettingsFn(out IntPtr userAgent, out uint clear, out int port, out IntPtr cmdLine, out int color);

		// The browser callbacks, by their place in _SetAppPtrs_KioBrowser's array.
		const int BrowserCreated = 0, BrowserDestroy = 1, BeforeNav = 2, DocumentReady = 3, BeforeBrowserClose = 5, TitleChange = 6,
			LoadingStateChange = 8, LoadError = 9, BeforeProtExec = 12, LoadStart = 16, LoadEnd = 17;

		// Chromium's error codes for what the stand-in can fail at.
		const int ErrFailed = -2, ErrFileNotFound = -6, ErrTimedOut = -7, ErrConnectionRefused = -102, ErrNameNotResolved = -105,
			ErrUnknownUrlScheme = -302;

		abstract class RefObject
		{
			public readonly IntPtr Handle;
			int _refs = 1;

			protected RefObject()
			{
				lock (_objects)
				{
					Handle = new IntPtr(0x10000 + 16 * ++_lastHandle);
					_objects[Handle] = this;
				}
			}

			public int AddRef() { return Interlocked.Increment(ref _refs); }

			public int Release()
			{
				int refs = Interlocked.Decrement(ref _refs);
				if (refs == 0)
					lock (_objects)
						_objects.Remove(Handle);
				return refs;
			}
		}

		class Engine : RefObject
		{
			public IntPtr[] Callbacks, LogCallbacks;
			public string UserAgent;
			public object Channel;
			public bool Running;
		}

		class Frame : RefObject
		{
			public Browser Browser;
			public string Url = "";
			public IntPtr UrlText;
		}

		class Browser : RefObject
		{
			public int Id;
			public IntPtr HostWnd;
			public IntPtr[] Callbacks = new IntPtr[24];
			public Frame Main;
			public bool Valid = true, Created, Loading;
			public double Zoom = 100;
			public readonly List<string> History = new List<string>();
			public int Index = -1, Navigation;
		}

		static readonly Dictionary<IntPtr, RefObject> _objects = new Dictionary<IntPtr, RefObject>();
		static long _lastHandle;
		static int _lastBrowserId;
		static Engine _engine;
		static readonly List<Browser> _browsers = new List<Browser>();
		static SynchronizationContext _ui;
		static CookieContainer _cookies = new CookieContainer();

		static T Get<T>(IntPtr handle) where T : RefObject
		{
			lock (_objects)
				return _objects.TryGetValue(handle, out RefObject o) ? o as T : null;
		}

		static IntPtr[] ReadPointers(IntPtr array, int count)
		{
			var pointers = new IntPtr[count];
			if (array != IntPtr.Zero)
				Marshal.Copy(array, pointers, 0, count);
			return pointers;
		}

		/// <summary>Calls a function pointer that the client handed over.</summary>
		static object Call<T>(IntPtr fn, params object[] args) where T : class
		{
			return fn == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(fn, typeof(T)).DynamicInvoke(args);
		}

		static void Print(string line)
		{
			Console.WriteLine(line);
		}

		static void Post(Action action)
		{
			_ui.Post(_ => action(), null);
		}

		public static IntPtr Create_KioBrowserEngine(IntPtr logCallbacks, IntPtr engineLibPath, IntPtr callbacks, int len)
		{
			_ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
			_uiThread = Thread.CurrentThread;
			_engine = new Engine { Callbacks = ReadPointers(callbacks, len), LogCallbacks = ReadPointers(logCallbacks, 4) };

			var settings = new object[5];
			_revision = (int)Call<SettingsFn>(_engine.Callbacks[3], settings);
			_engine.UserAgent = Marshal.PtrToStringUni((IntPtr)settings[0]).TrimStart('|');
			Marshal.FreeHGlobal((IntPtr)settings[0]);
			Marshal.FreeHGlobal((IntPtr)settings[3]);

			// The renderer channel is created through the client's own create side, in its process,
			// before the client opens it.
			var client = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "DormeRo Client");
			Type channelType = client.GetType("BRIRONO.DormeRo.Client.Platform.Client.KioSharedMem", true);
			Type component = client.GetType("BRIRONO.DormeRo.Client.Platform.Client.DormeRoPlatformComponent", true);
			_engine.Channel = Activator.CreateInstance(channelType, true);
			channelType.GetMethod("Open").Invoke(_engine.Channel, new object[] { "KioChromeEngine.ProcComm", 4 << 20, true, Enum.Parse(component, "Renderer") });

			Call<LogFn>(_engine.LogCallbacks[0], "Engine", "Browser engine stand-in started, library " + Marshal.PtrToStringAuto(engineLibPath));
			return _engine.Handle;
		}

		public static int GetEngineVersion_KioBrowserEngine(IntPtr p) { return Get<Engine>(p) == null ? 0 : 49; }

		public static int Stop_KioBrowserEngine(IntPtr p)
		{
			if (_engine.Running)
				Application.ExitThread();
			return 1;
		}

		/// <summary>
		/// Runs WinForms' loop on this thread until the application exits, and calls the client's
		/// OnIdle from it, which polls the renderer channel.
		/// </summary>
		public static void RunMessageLoop_KioBrowserEngine(IntPtr p)
		{
			using (var idle = new System.Windows.Forms.Timer { Interval = 10 })
			{
				idle.Tick += (s, e) => Call<VoidFn>(_engine.Callbacks[1]);
				idle.Start();
				new Thread(ReadPageActions) { IsBackground = true }.Start();
				_engine.Running = true;
				Application.Run();
				_engine.Running = false;
			}
		}

		public static IntPtr CreateBrowser_KioBrowserEngine(IntPtr p, IntPtr hostWnd, IntPtr url, int transparent, int isPopup, int isKeyboard, IntPtr cacheDirName)
		{
			var browser = new Browser { Id = Interlocked.Increment(ref _lastBrowserId), HostWnd = hostWnd };
			browser.Main = new Frame { Browser = browser };
			if (_popupOpener != null)
				_popup = browser;
			lock (_browsers)
				_browsers.Add(browser);
			string start = Marshal.PtrToStringAuto(url);
			// The client sets the callbacks when CreateBrowser has returned; they run from the loop.
			Post(() =>
			{
				browser.Created = true;
				// A load that the client makes in the callback replaces the initial one.
				if (!string.IsNullOrEmpty(start))
					Navigate(browser, start, true, null);
				Call<VoidFn>(browser.Callbacks[BrowserCreated]);
			});
			return browser.Handle;
		}

		public static IntPtr FindBrowserById_KioBrowserEngine(IntPtr p, IntPtr id)
		{
			lock (_browsers)
				return _browsers.Where(b => b.Id == id.ToInt64()).Select(b => b.Handle).FirstOrDefault();
		}

		/// <summary>Cookies are the only session data the stand-in keeps.</summary>
		public static void ClearSessionData_KioBrowserEngine(IntPtr p, uint types)
		{
			_cookies = new CookieContainer();
		}

		static IntPtr _cacheDir;
		public static IntPtr GetCacheDir_KioBrowserEngine(IntPtr p)
		{
			if (_cacheDir == IntPtr.Zero)
			{
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DormeRo Client", "Cache") + Path.DirectorySeparatorChar;
				Directory.CreateDirectory(dir);
				_cacheDir = Marshal.StringToHGlobalAuto(dir);
			}
			return _cacheDir;
		}

		public static int _AddRef_KioRefObject(IntPtr p) { return Get<RefObject>(p)?.AddRef() ?? 0; }

		public static int _Release_KioRefObject(IntPtr p) { return Get<RefObject>(p)?.Release() ?? 0; }

		public static bool _SetAppPtrs_KioBrowser(IntPtr p, IntPtr callbacks, int len)
		{
			var browser = Get<Browser>(p);
			if (browser == null || len > browser.Callbacks.Length)
				return false;
			Marshal.Copy(callbacks, browser.Callbacks, 0, len);
			return true;
		}

		public static IntPtr GetMainFrame_KioBrowser(IntPtr p) { return Get<Browser>(p)?.Main.Handle ?? IntPtr.Zero; }

		public static IntPtr FindFrameById_KioBrowser(IntPtr p, long id)
		{
			var browser = Get<Browser>(p);
			return browser != null && browser.Id == id ? browser.Main.Handle : IntPtr.Zero;
		}

		/// <summary>The stand-in's browsers have one frame each, their main frame.</summary>
		public static IntPtr GetAllFrames_KioBrowser(IntPtr p, IntPtr count)
		{
			IntPtr frames = Marshal.AllocHGlobal(IntPtr.Size);
			Marshal.WriteIntPtr(frames, GetMainFrame_KioBrowser(p));
			Marshal.WriteInt32(count, 1);
			return frames;
		}

		/// <summary>
		/// Asks the client first (BeforeBrowserClose), unless forced; a browser the client lets go
		/// is no longer valid and is destroyed. When it was the last browser of its window, the
		/// window is sent WM_CLOSE, so that a window waiting for its browsers closes.
		/// </summary>
		public static void Close_KioBrowser(IntPtr p, int force)
		{
			var browser = Get<Browser>(p);
			if (browser == null)
				return;
			IntPtr window = Control.FromHandle(browser.HostWnd)?.FindForm()?.Handle ?? IntPtr.Zero;
			Post(() =>
			{
				if (!browser.Valid || (force == 0 && (bool)Call<BoolFn>(browser.Callbacks[BeforeBrowserClose])))
					return;
				browser.Valid = false;
				browser.Navigation++;
				lock (_browsers)
					_browsers.Remove(browser);
				Call<VoidFn>(browser.Callbacks[BrowserDestroy]);
				browser.Main.Release();
				browser.Release();
				bool last;
				lock (_browsers)
					last = !_browsers.Any(b => b.Valid && Control.FromHandle(b.HostWnd)?.FindForm()?.Handle == window);
				if (last)
					PostMessage(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
				Print("closed " + browser.Id);
			});
		}

		/// <summary>A browser is valid from its BrowserCreated until it is closed.</summary>
		public static bool IsValid_KioBrowser(IntPtr p)
		{
			var browser = Get<Browser>(p);
			return browser != null && browser.Valid && browser.Created;
		}

		public static void SetSize_KioBrowser(IntPtr p, int w, int h) { }

		/// <summary>The stand-in draws nothing of its own: the page's window is the host window.</summary>
		public static IntPtr GetMainFrameWnd_KioBrowser(IntPtr p) { return Get<Browser>(p)?.HostWnd ?? IntPtr.Zero; }

		public static void Reload_KioBrowser(IntPtr p, int ignoreCache)
		{
			var browser = Get<Browser>(p);
			if (browser != null && browser.Index >= 0)
				Navigate(browser, browser.History[browser.Index], false, null);
		}

		public static void StopLoad_KioBrowser(IntPtr p)
		{
			var browser = Get<Browser>(p);
			if (browser == null || !browser.Loading)
				return;
			browser.Navigation++;
			Post(() => EndLoad(browser));
		}

		public static void GoBack_KioBrowser(IntPtr p) { Go(Get<Browser>(p), -1); }

		public static void GoForward_KioBrowser(IntPtr p) { Go(Get<Browser>(p), 1); }

		static void Go(Browser browser, int step)
		{
			if (browser == null || browser.Index + step < 0 || browser.Index + step >= browser.History.Count)
				return;
			browser.Index += step;
			Navigate(browser, browser.History[browser.Index], false, null);
		}

		public static bool CanGoBack_KioBrowser(IntPtr p) { return Get<Browser>(p)?.Index > 0; }

		public static bool CanGoForward_KioBrowser(IntPtr p)
		{
			var browser = Get<Browser>(p);
			return browser != null && browser.Index + 1 < browser.History.Count;
		}

		public static double GetOpticZoom_KioBrowser(IntPtr p) { return Get<Browser>(p)?.Zoom ?? 100; }

		public static void SetOpticZoom_KioBrowser(IntPtr p, double zoom)
		{
			var browser = Get<Browser>(p);
			if (browser != null)
				browser.Zoom = zoom;
		}

		public static void Focus_KioBrowser(IntPtr p)
		{
			var browser = Get<Browser>(p);
			if (browser != null)
				Post(() => Control.FromHandle(browser.HostWnd)?.Focus());
		}

		public static bool IsMainFrame_KioBrowserFrame(IntPtr p) { return Get<Frame>(p) != null; }

		public static IntPtr GetBrowser_KioBrowserFrame(IntPtr p) { return Get<Frame>(p)?.Browser.Handle ?? IntPtr.Zero; }

		public static long GetFrameUid_KioBrowserFrame(IntPtr p) { return Get<Frame>(p)?.Browser.Id ?? 0; }

		/// <summary>The frame's URL as UTF-8, kept by the frame until it is asked again.</summary>
		public static IntPtr GetUrl_KioBrowserFrame(IntPtr p)
		{
			var frame = Get<Frame>(p);
			if (frame == null)
				return IntPtr.Zero;
			IntPtr previous = frame.UrlText;
			frame.UrlText = Marshal.StringToHGlobalAuto(frame.Url == "about:blank" ? "" : frame.Url);
			Marshal.FreeHGlobal(previous);
			return frame.UrlText;
		}

		public static void LoadUrl_KioBrowserFrame(IntPtr p, IntPtr url)
		{
			var frame = Get<Frame>(p);
			if (frame != null)
				Navigate(frame.Browser, Marshal.PtrToStringUni(url), true, null);
		}

		public static void LoadString_KioBrowserFrame(IntPtr p, IntPtr html, IntPtr url)
		{
			var frame = Get<Frame>(p);
			if (frame != null)
				Navigate(frame.Browser, Marshal.PtrToStringUni(url), true, Marshal.PtrToStringUni(html));
		}

		/// <summary>Scripts are taken and not run.</summary>
		public static void InjectJavaScript_KioBrowserFrame(IntPtr p, IntPtr script, IntPtr url) { }

		/// <summary>
		/// One navigation of the browser's main frame, with the callbacks in the engine's order:
		/// BeforeNav (which may cancel), LoadingStateChange, LoadStart, then, once the document is
		/// read, TitleChange, DocumentReady, LoadEnd and LoadingStateChange again, or LoadError. A
		/// scheme the stand-in cannot load goes to BeforeProtExec and ends in LoadError.
		/// </summary>
		static void Navigate(Browser browser, string url, bool newEntry, string html)
		{
			// A local path is loaded as its file: URL.
			if (html == null && Path.IsPathRooted(url))
				url = new Uri(url.Replace('\\', '/')).AbsoluteUri;
			int navigation = ++browser.Navigation;
			Post(() =>
			{
				if (!browser.Valid || navigation != browser.Navigation)
					return;
				IntPtr frame = browser.Main.Handle;
				if ((bool)Call<NavFn>(browser.Callbacks[BeforeNav], frame, url, 0u))
				{
					Print("cancelled " + browser.Id + " " + url);
					return;
				}
				string scheme = url.Contains(':') ? url.Substring(0, url.IndexOf(':')).ToLowerInvariant() : "";
				if (html == null && scheme != "file" && scheme != "http" && scheme != "https" && !BuiltIn(url))
				{
					Call<UrlFn>(browser.Callbacks[BeforeProtExec], frame, url);
					Fail(browser, url, ErrUnknownUrlScheme, "ERR_UNKNOWN_URL_SCHEME");
					return;
				}
				if (newEntry)
				{
					browser.History.RemoveRange(browser.Index + 1, browser.History.Count - browser.Index - 1);
					browser.History.Add(url);
					browser.Index = browser.History.Count - 1;
				}
				browser.Main.Url = url;
				browser.Loading = true;
				Print("navigate " + browser.Id + " " + url);
				Call<StateFn>(browser.Callbacks[LoadingStateChange], true, CanGoBack_KioBrowser(browser.Handle), CanGoForward_KioBrowser(browser.Handle));
				Call<PtrFn>(browser.Callbacks[LoadStart], frame);
				Task.Run(() => Read(url, html)).ContinueWith(read => Post(() =>
				{
					if (!browser.Valid || navigation != browser.Navigation)
						return;
					if (read.Result.Item2 != 0)
					{
						Fail(browser, url, read.Result.Item2, read.Result.Item1);
						return;
					}
					Match title = Regex.Match(read.Result.Item1, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					string text = title.Success ? HttpUtility.HtmlDecode(title.Groups[1].Value).Trim() : url;
					Print("title " + browser.Id + " " + text);
					Call<TextFn>(browser.Callbacks[TitleChange], text);
					Call<PtrFn>(browser.Callbacks[DocumentReady], frame);
					Call<PtrFn>(browser.Callbacks[LoadEnd], frame);
					Print("loaded " + browser.Id + " " + url);
					EndLoad(browser);
				}));
			});
		}

		static void Fail(Browser browser, string url, int code, string info)
		{
			Print("load error " + browser.Id + " " + code + " " + url);
			Call<ErrorFn>(browser.Callbacks[LoadError], browser.Main.Handle, url, code, info);
			EndLoad(browser);
		}

		static void EndLoad(Browser browser)
		{
			browser.Loading = false;
			Call<StateFn>(browser.Callbacks[LoadingStateChange], false, CanGoBack_KioBrowser(browser.Handle), CanGoForward_KioBrowser(browser.Handle));
		}

		/// <summary>
		/// The engine's own pages: about: pages, and the default toolbar, which the engine makes
		/// from the toolbar settings (its page is empty here, as nothing is drawn).
		/// </summary>
		static bool BuiltIn(string url)
		{
			return url.StartsWith("about:", StringComparison.OrdinalIgnoreCase) || url == "[Use Default Toolbar]";
		}

		/// <summary>The document, or the error's text and its Chromium error code.</summary>
		static Tuple<string, int> Read(string url, string html)
		{
			if (html != null || BuiltIn(url))
				return Tuple.Create(html ?? "", 0);
			var uri = new Uri(url);
			if (uri.IsFile)
				return File.Exists(uri.LocalPath) ? Tuple.Create(File.ReadAllText(uri.LocalPath), 0) : Tuple.Create("ERR_FILE_NOT_FOUND", ErrFileNotFound);
			var request = (HttpWebRequest)WebRequest.Create(uri);
			request.UserAgent = _engine.UserAgent;
			request.CookieContainer = _cookies;
			try
			{
				using (var response = request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
					return Tuple.Create(reader.ReadToEnd(), 0);
			}
			catch (WebException ex) when (ex.Response != null)
			{
				// An HTTP error status still has a page to show.
				using (var reader = new StreamReader(ex.Response.GetResponseStream()))
					return Tuple.Create(reader.ReadToEnd(), 0);
			}
			catch (WebException ex)
			{
				int code = ex.Status == WebExceptionStatus.NameResolutionFailure ? ErrNameNotResolved
					: ex.Status == WebExceptionStatus.ConnectFailure ? ErrConnectionRefused
					: ex.Status == WebExceptionStatus.Timeout ? ErrTimedOut : ErrFailed;
				return Tuple.Create(ex.Message, code);
			}
		}
	}
}
