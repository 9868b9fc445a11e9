// Stand-in for the engine's renderer (the host renderer), managed half: it runs no JavaScript and
// draws nothing, so what a page's user or script does comes as one line on the client's standard
// input, "<browser id> <action> <arguments>", and goes the way the renderer and the engine would
// take it: requests through the renderer channel (KioChromeEngine.ProcComm) or the browser
// callbacks. What comes back is printed, one line each. The actions:
//   call Handler.Method(<JSON values>)    request 2 (KioApp.GetRev is answered here)
//   link <url>                            request 5, then the navigation
//   popup <url>                           BeforePopup, then the browser the client made for it (tab or window)
//   alert|confirm|prompt|beforeunload <message>   JSDialog
//   auth <host> <port> <realm>            GetAuthCredentials (basic)
//   file <accept>                         FileOpenDialog
//   download <url>                        FileDownload, the file fetched to where the client says
//   focus <tag> <type>                    request 6
//   error <line> <message>                request 4
//   close                                 window.close: the browser's close, asking the client first
//   key <virtual key>                     a key pressed in the page (down and up to the browser's window)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace StandIn
{
	public static partial class Native
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
		delegate void PopupFn(IntPtr frame, string name, string url, int x, int y, int w, int h, uint flags, ref IntPtr window);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
		delegate bool DialogFn(IntPtr browser, string url, string lang, int type, string msg, string prompt, IntPtr callback);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
		delegate bool FileFn(IntPtr browser, string accept, IntPtr callback);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
		delegate bool DownloadFn(int id, string url, string originalUrl, string mime, string disposition, int state, long done, long total, ref IntPtr path, IntPtr progress);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
		delegate bool AuthFn(IntPtr frame, bool proxy, string host, int port, string realm, string scheme, IntPtr callback);

		const int BeforePopup = 4, JSDialog = 18, FileOpenDialog = 20, FileDownload = 21, GetAuthCredentials = 22;
		const long ScriptErrorMark = 36928576239414;
		static readonly string[] DialogTypes = { "alert", "confirm", "prompt", "beforeunload" };
		static readonly string[] TextInputTypes = { "", "text", "password", "email", "search", "tel", "url", "number" };

		// Each handler's methods with the number of parameters the client declares for them.
		static Dictionary<string, Dictionary<string, int>> _handlers;
		// A script function's parameter that the caller left out: undefined (KioJsValType.Invalid).
		static readonly object Undefined = new object();
		static int _revision, _lastDownload, _lastCallback;
		static Browser _popupOpener, _popup;
		static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

		/// <summary>Reads the page actions from standard input until it closes.</summary>
		static void ReadPageActions()
		{
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				try
				{
					string[] parts = line.Trim().Split(new[] { ' ' }, 3);
					Browser browser;
					lock (_browsers)
						browser = parts.Length < 2 ? null : _browsers.FirstOrDefault(b => b.Id.ToString() == parts[0] && b.Created);
					if (browser == null)
						Print("no browser " + line);
					else
						PageAction(browser, parts[1], parts.Length > 2 ? parts[2] : "");
				}
				catch (Exception ex)
				{
					Print("failed " + line + ": " + ex.Message);
				}
			}
		}

		static void PageAction(Browser browser, string action, string rest)
		{
			IntPtr frame = browser.Main.Handle;
			string[] words = rest.Split(new[] { ' ' }, 3);
			switch (action)
			{
				case "call":
					Call(browser, rest);
					break;
				case "link":
					if (Convert.ToInt32(Request(5, browser.Id, (long)browser.Id, 0, rest)) == 1)
						Print("cancelled " + browser.Id + " " + rest);
					else
						Navigate(browser, rest, true, null);
					break;
				case "popup":
					var args = new object[] { frame, "", rest, -1, -1, 0, 0, 3u, IntPtr.Zero };
					_ui.Send(_ =>
					{
						_popupOpener = browser;
						_popup = null;
						Call<PopupFn>(browser.Callbacks[BeforePopup], args);
						_popupOpener = null;
					}, null);
					if ((IntPtr)args[8] == IntPtr.Zero || _popup == null)
					{
						Print("popup refused " + browser.Id + " " + rest);
						break;
					}
					// A host window in the opener's window is a tab; a window of its own is a popup.
					_popup.HostWnd = (IntPtr)args[8];
					bool tab = Control.FromHandle(_popup.HostWnd)?.FindForm() == Control.FromHandle(browser.HostWnd)?.FindForm();
					Print("popup " + browser.Id + " " + _popup.Id + (tab ? " tab " : " window ") + rest);
					break;
				case "alert":
				case "confirm":
				case "prompt":
				case "beforeunload":
					bool handled = false;
					_ui.Send(_ => handled = (bool)Call<DialogFn>(browser.Callbacks[JSDialog], browser.Handle, browser.Main.Url, "en",
						Array.IndexOf(DialogTypes, action), rest, "", (IntPtr)Interlocked.Increment(ref _lastCallback)), null);
					if (!handled)
						Print("dialog " + browser.Id + " default");
					break;
				case "auth":
					bool asked = false;
					_ui.Send(_ => asked = (bool)Call<AuthFn>(browser.Callbacks[GetAuthCredentials], frame, false, words[0], int.Parse(words[1]),
						words.Length > 2 ? words[2] : "", "basic", (IntPtr)Interlocked.Increment(ref _lastCallback)), null);
					if (!asked)
						Print("auth " + browser.Id + " cancelled");
					break;
				case "file":
					bool shown = false;
					_ui.Send(_ => shown = (bool)Call<FileFn>(browser.Callbacks[FileOpenDialog], browser.Handle, rest, (IntPtr)Interlocked.Increment(ref _lastCallback)), null);
					if (!shown)
						Print("file " + browser.Id + " default");
					break;
				case "download":
					Download(browser, rest);
					break;
				case "focus":
					// Node flags: 2 editable, with 4 for a text input or 8 for a textarea.
					string type = words.Length > 1 ? words[1] : "";
					int flags = words[0].ToUpperInvariant() == "TEXTAREA" ? 2 | 8
						: words[0].ToUpperInvariant() == "INPUT" && TextInputTypes.Contains(type.ToLowerInvariant()) ? 2 | 4 : 0;
					Print("focus " + browser.Id + " " + Json.Serialize(Request(6, browser.Id, (long)browser.Id, flags, (long)browser.Id, words[0], "", "", type)));
					break;
				case "error":
					Request(4, browser.Id, (long)browser.Id, int.Parse(words[0]), 0, browser.Main.Url, words.Length > 1 ? rest.Substring(words[0].Length + 1) : "");
					Print("error reported " + browser.Id);
					break;
				case "key":
					// A key pressed in the page reaches the browser's window.
					PostMessage(browser.HostWnd, WM_KEYDOWN, (IntPtr)int.Parse(rest), IntPtr.Zero);
					PostMessage(browser.HostWnd, WM_KEYUP, (IntPtr)int.Parse(rest), IntPtr.Zero);
					break;
				case "close":
					Close_KioBrowser(browser.Handle, 0);
					break;
				default:
					Print("unknown action " + action);
					break;
			}
		}

		/// <summary>
		/// A script call: the renderer knows the handlers and methods from its start (request 3);
		/// anything else is a script error, which the renderer reports (request 4).
		/// </summary>
		static void Call(Browser browser, string call)
		{
			int open = call.IndexOf('(');
			string[] name = call.Substring(0, open).Split('.');
			object[] args = ((object[])Json.DeserializeObject("[" + call.Substring(open + 1, call.LastIndexOf(')') - open - 1) + "]")).Select(Typed).ToArray();
			if (_handlers == null)
				StartRenderer();
			if (name.Length != 2 || !_handlers.TryGetValue(name[0], out Dictionary<string, int> methods) || !methods.TryGetValue(name[1], out int declared))
			{
				string error = "TypeError: " + call.Substring(0, open) + " is not a function";
				Request(4, browser.Id, (long)browser.Id, 1, 0, browser.Main.Url, error);
				Print("script error " + browser.Id + " " + error);
				return;
			}
			if (call.StartsWith("KioApp.GetRev("))
			{
				Print("result " + browser.Id + " " + _revision);
				return;
			}
			object reply = Request(2, browser.Id, (long)browser.Id, name[0], name[1], args.Concat(Enumerable.Repeat(Undefined, Math.Max(0, declared - args.Length))).ToArray());
			var values = reply as object[];
			if (values != null && values.Length == 3 && values[0] is long mark && mark == ScriptErrorMark)
				Print("script error " + browser.Id + " " + values[2]);
			else
				Print("result " + browser.Id + " " + Json.Serialize(reply));
		}

		/// <summary>A JSON array of numbers is the typed array the client's KioJsVal reads for it.</summary>
		static object Typed(object value)
		{
			var items = value as object[];
			if (items == null || items.Length == 0 || !items.All(i => i is int || i is long || i is decimal))
				return value;
			return items.All(i => i is int) ? (object)items.Cast<int>().ToArray() : items.Select(Convert.ToDouble).ToArray();
		}

		/// <summary>
		/// Request 3: the renderer starts; the reply lists the handlers, each with its methods and
		/// their parameter names ("a,b", or none), as the function's parameters are made. It runs
		/// in the client's process, so it has no process of its own to give: 0.
		/// </summary>
		static void StartRenderer()
		{
			var reply = (object[])Request(3, 0);
			_handlers = new Dictionary<string, Dictionary<string, int>>();
			foreach (object[] handler in ((object[])reply[0]).Cast<object[]>())
			{
				string[] pairs = handler.Skip(1).SelectMany(m => m as string[] ?? new[] { m as string }).ToArray();
				_handlers[(string)handler[0]] = Enumerable.Range(0, pairs.Length / 2).ToDictionary(i => pairs[2 * i], i => pairs[2 * i + 1]?.Split(',').Length ?? 0);
			}
			Print("renderer " + _handlers.Count + " handlers");
		}

		static void Download(Browser browser, string url)
		{
			int id = Interlocked.Increment(ref _lastDownload);
			IntPtr progress = (IntPtr)Interlocked.Increment(ref _lastCallback);
			var request = WebRequest.Create(url);
			if (request is HttpWebRequest http)
				http.UserAgent = _engine.UserAgent;
			byte[] body;
			string mime, disposition;
			using (var response = request.GetResponse())
			using (var stream = new MemoryStream())
			{
				response.GetResponseStream().CopyTo(stream);
				body = stream.ToArray();
				// Without a Content-Type the engine takes the type the name gives.
				mime = string.IsNullOrEmpty(response.ContentType) ? System.Web.MimeMapping.GetMimeMapping(response.ResponseUri.AbsolutePath) : response.ContentType;
				disposition = response.Headers["Content-Disposition"] ?? "";
			}
			var args = new object[] { id, url, url, mime, disposition, 0, 0L, (long)body.Length, IntPtr.Zero, progress };
			bool taken = false;
			_ui.Send(_ => taken = (bool)Call<DownloadFn>(browser.Callbacks[FileDownload], args), null);
			if (!taken || (IntPtr)args[8] == IntPtr.Zero)
			{
				Print("download " + browser.Id + " refused " + url);
				return;
			}
			// The client writes the path as UTF-16; after this the engine gives it in the platform's
			// strings (UTF-8), as it gives every string.
			string path = Marshal.PtrToStringUni((IntPtr)args[8]);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, body);
			IntPtr text = Marshal.StringToHGlobalAuto(path);
			foreach (int state in new[] { 1, 3 })
			{
				var update = new object[] { id, url, url, mime, disposition, state, state == 3 ? (long)body.Length : 0L, (long)body.Length, text, progress };
				_ui.Send(_ => Call<DownloadFn>(browser.Callbacks[FileDownload], update), null);
			}
			Marshal.FreeHGlobal(text);
			Print("download " + browser.Id + " " + path + " " + body.Length);
		}

		public static void JSDialogResult_KioBrowser(IntPtr p, int type, int success, IntPtr input, IntPtr callback)
		{
			Print("dialog " + Get<Browser>(p)?.Id + " " + success + " " + Marshal.PtrToStringAuto(input));
		}

		public static void FileOpenDialogResult_KioBrowser(IntPtr p, IntPtr path, IntPtr callback)
		{
			Print("file " + Get<Browser>(p)?.Id + " " + (Marshal.PtrToStringAuto(path) ?? "none"));
		}

		public static void FileDownloadResult_KioBrowser(IntPtr p, IntPtr callback, int result)
		{
			Print("download result " + result);
		}

		public static void AuthCredentialsResult_KioBrowserFrame(IntPtr p, int success, IntPtr user, IntPtr password, IntPtr callback)
		{
			Print("auth " + Get<Frame>(p)?.Browser.Id + " " + success + " " + Marshal.PtrToStringUni(user));
		}

		/// <summary>
		/// One request through the renderer channel: the value (a KioJsVal array of the arguments)
		/// is written under the channel's mutex with state 1, the client is signalled and its reply
		/// (state 2) read back.
		/// </summary>
		static object Request(params object[] values)
		{
			const string name = "KioChromeEngine.ProcComm";
			var bytes = new MemoryStream();
			using (var writer = new BinaryWriter(bytes, Encoding.Unicode, true))
				Write(writer, values);
			using (var map = MemoryMappedFile.OpenExisting(name))
			using (var view = map.CreateViewAccessor())
			using (var mutex = Mutex.OpenExisting(name + "_Mutex"))
			using (var read = Semaphore.OpenExisting(name + "_ReadSema"))
			using (var written = Semaphore.OpenExisting(name + "_WriteSema"))
			{
				mutex.WaitOne();
				view.Write(0, 1);
				view.Write(4, (int)bytes.Length);
				view.WriteArray(8, bytes.ToArray(), 0, (int)bytes.Length);
				mutex.ReleaseMutex();
				read.Release();
				if (!written.WaitOne(60000))
					throw new TimeoutException("The client did not answer.");
				mutex.WaitOne();
				try
				{
					var reply = new byte[view.ReadInt32(4)];
					view.ReadArray(8, reply, 0, reply.Length);
					view.Write(0, 0);
					using (var reader = new BinaryReader(new MemoryStream(reply), Encoding.Unicode))
						return Read(reader);
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}

		// A value: its type (KioJsValType), its length, then the value; strings are UTF-16.
		static void Write(BinaryWriter writer, object value)
		{
			switch (value)
			{
				case null: writer.Write(4); writer.Write(-1); break; // a script's null is a null string
				case object u when u == Undefined: writer.Write(0); writer.Write(0); break;
				case bool b: writer.Write(1); writer.Write(0); writer.Write(b ? 1 : 0); break;
				case int i: writer.Write(1); writer.Write(0); writer.Write(i); break;
				case long l: writer.Write(2); writer.Write(0); writer.Write(l); break;
				case decimal d: writer.Write(3); writer.Write(0); writer.Write((double)d); break;
				case double d: writer.Write(3); writer.Write(0); writer.Write(d); break;
				case string s: writer.Write(4); writer.Write(s.Length); writer.Write(s.ToCharArray()); break;
				case int[] ints:
					writer.Write(5);
					writer.Write(ints.Length);
					foreach (int i in ints)
						writer.Write(i);
					break;
				case double[] doubles:
					writer.Write(7);
					writer.Write(doubles.Length);
					foreach (double d in doubles)
						writer.Write(d);
					break;
				case object[] items:
					writer.Write(9);
					writer.Write(items.Length);
					foreach (object item in items)
						Write(writer, item);
					break;
				default: Write(writer, Json.Serialize(value)); break;
			}
		}

		static object Read(BinaryReader reader)
		{
			int type = reader.ReadInt32(), len = reader.ReadInt32();
			switch (type)
			{
				case 1: return reader.ReadInt32();
				case 2: return reader.ReadInt64();
				case 3: return reader.ReadDouble();
				case 4: return len < 0 ? null : new string(reader.ReadChars(len));
				case 5: return Enumerable.Range(0, len).Select(_ => reader.ReadInt32()).ToArray();
				case 6: return Enumerable.Range(0, len).Select(_ => reader.ReadInt64()).ToArray();
				case 7: return Enumerable.Range(0, len).Select(_ => reader.ReadDouble()).ToArray();
				case 8: return Enumerable.Range(0, len).Select(_ => { int n = reader.ReadInt32(); return n < 0 ? null : new string(reader.ReadChars(n)); }).ToArray();
				case 9: return Enumerable.Range(0, len).Select(_ => Read(reader)).ToArray();
				default: return null;
			}
		}
	}
}
