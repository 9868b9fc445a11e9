// Stand-in for Windows itself (user32.dll, the host), managed half: what stubs/win32/user32.c
// forwards here reaches Mono's WinForms, where the client's windows live. Messages go through
// WinForms' own queues (XplatUI), so a posted message arrives in the window's WndProc on the
// window's thread; a thread that waits in GetMessage has a queue of its own here, as only the UI
// thread pumps Mono's X11 connection. Windows are the WinForms windows of this process. The keyboard and mouse hooks
// of the engine's library (InstallWindowsHooks) are a WinForms message filter: blocked keys and
// buttons do not reach the windows, and an Alt+F4 that is not blocked closes the focused form.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace StandIn
{
	public static partial class Native
	{
		[UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate bool EnumWindowsFn(IntPtr wnd, IntPtr lParam);

		const uint WM_CLOSE = 0x10, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_CHAR = 0x102, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
		const string WinFormsClass = "WindowsForms10.Window.8.app.0";

		static readonly Assembly Forms = typeof(Control).Assembly;
		static readonly Type XplatUI = Forms.GetType("System.Windows.Forms.XplatUI", true);
		static readonly Type MsgType = Forms.GetType("System.Windows.Forms.Msg", true);
		static readonly Type MsgStruct = Forms.GetType("System.Windows.Forms.MSG", true);
		static readonly Type HwndType = Forms.GetType("System.Windows.Forms.Hwnd", true);

		static FieldInfo Field(string name)
		{
			return MsgStruct.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		}

		static object X(string name, params object[] args)
		{
			return XplatUI.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
				.First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);
		}

		static bool IsWindowHandle(IntPtr wnd)
		{
			return wnd != IntPtr.Zero && HwndType.GetMethod("ObjectFromHandle").Invoke(null, new object[] { wnd }) != null;
		}

		/// <summary>Runs the action on the window's own thread.</summary>
		static T OnThread<T>(Control control, Func<T> action)
		{
			return control.InvokeRequired ? (T)control.Invoke(action) : action();
		}

		// System messages whose parameters point at the sender's memory, which Windows does not
		// post (ERROR_MESSAGE_SYNC_ONLY): the receiver would read it after the sender let it go.
		static readonly HashSet<uint> SyncOnly = new HashSet<uint> { 0x01, 0x0C, 0x0D, 0x24, 0x2B, 0x2C, 0x2D, 0x39, 0x46, 0x47, 0x4A, 0x7C, 0x7D, 0x81, 0x83 };

		public static bool PostMessage(IntPtr wnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			if (SyncOnly.Contains(msg))
				return false;
			BlockingCollection<IntPtr[]> queue = QueueOf(wnd);
			if (queue != null)
			{
				queue.Add(new[] { wnd, (IntPtr)msg, wParam, lParam });
				return true;
			}
			return IsWindowHandle(wnd) && (bool)X("PostMessage", wnd, Enum.ToObject(MsgType, msg), wParam, lParam);
		}

		/// <summary>
		/// The queues of the threads other than the UI thread (which runs WinForms' own loop), whose
		/// windows' messages are taken with GetMessage: what is posted to their windows waits here,
		/// as Mono's X11 connection is the UI thread's to pump.
		/// </summary>
		static readonly Dictionary<Thread, BlockingCollection<IntPtr[]>> _threadQueues = new Dictionary<Thread, BlockingCollection<IntPtr[]>>();
		static Thread _uiThread;

		static BlockingCollection<IntPtr[]> QueueOf(IntPtr wnd)
		{
			object hwnd = wnd == IntPtr.Zero ? null : HwndType.GetMethod("ObjectFromHandle").Invoke(null, new object[] { wnd });
			object events = hwnd == null ? null : HwndType.GetProperty("Queue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(hwnd);
			Thread owner = (Thread)events?.GetType().GetProperty("Thread", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(events);
			return owner == null || owner == _uiThread ? null : ThreadQueue(owner);
		}

		static BlockingCollection<IntPtr[]> ThreadQueue(Thread thread)
		{
			lock (_threadQueues)
			{
				if (!_threadQueues.TryGetValue(thread, out BlockingCollection<IntPtr[]> queue))
					_threadQueues[thread] = queue = new BlockingCollection<IntPtr[]>();
				return queue;
			}
		}

		public static IntPtr SendMessage(IntPtr wnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			return IsWindowHandle(wnd) ? (IntPtr)X("SendMessage", wnd, Enum.ToObject(MsgType, msg), wParam, lParam) : IntPtr.Zero;
		}

		/// <summary>Waits for the next message posted to this thread's windows; false for WM_QUIT.</summary>
		public static bool GetMessage(IntPtr msg, IntPtr wnd, uint filterMin, uint filterMax)
		{
			IntPtr[] m = ThreadQueue(Thread.CurrentThread).Take();
			Marshal.WriteIntPtr(msg, 0, m[0]);
			Marshal.WriteInt32(msg, 8, (int)m[1]);
			Marshal.WriteIntPtr(msg, 16, m[2]);
			Marshal.WriteIntPtr(msg, 24, m[3]);
			Marshal.WriteInt32(msg, 32, Environment.TickCount);
			return (int)m[1] != 0x12; // WM_QUIT
		}

		public static IntPtr DispatchMessage(IntPtr msg)
		{
			object m = Activator.CreateInstance(MsgStruct);
			Field("hwnd").SetValue(m, Marshal.ReadIntPtr(msg, 0));
			Field("message").SetValue(m, Enum.ToObject(MsgType, Marshal.ReadInt32(msg, 8)));
			Field("wParam").SetValue(m, Marshal.ReadIntPtr(msg, 16));
			Field("lParam").SetValue(m, Marshal.ReadIntPtr(msg, 24));
			return (IntPtr)X("DispatchMessage", new object[] { m });
		}

		static readonly Dictionary<IntPtr, WaitHandle> _waitHandles = new Dictionary<IntPtr, WaitHandle>();

		/// <summary>
		/// Takes the first of the handles (Mono's own) that is signalled and gives its index, or
		/// WAIT_TIMEOUT at once: the message loop that calls this keeps running.
		/// </summary>
		public static int MsgWaitForMultipleObjects(uint count, IntPtr handles, int waitAll, int ms, uint wakeMask)
		{
			for (int i = 0; i < count; i++)
			{
				IntPtr handle = Marshal.ReadIntPtr(handles, i * IntPtr.Size);
				WaitHandle wait;
				lock (_waitHandles)
					if (!_waitHandles.TryGetValue(handle, out wait))
						_waitHandles[handle] = wait = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle(handle, false) };
				if (wait.WaitOne(0))
					return i;
			}
			return 0x102;
		}

		static IEnumerable<Form> TopLevelForms()
		{
			return Application.OpenForms.Cast<Form>().ToArray().Where(f => f.IsHandleCreated && f.TopLevel);
		}

		public static bool EnumWindows(IntPtr callback, IntPtr lParam)
		{
			foreach (Form form in TopLevelForms())
				if (!(bool)Call<EnumWindowsFn>(callback, form.Handle, lParam))
					break;
			return true;
		}

		public static IntPtr FindWindow(IntPtr className, IntPtr title)
		{
			string cls = Marshal.PtrToStringUni(className), text = Marshal.PtrToStringUni(title);
			if (cls != null && cls != WinFormsClass)
				return IntPtr.Zero;
			return TopLevelForms().Where(f => text == null || f.Text == text).Select(f => f.Handle).FirstOrDefault();
		}

		static int CopyText(string text, IntPtr buffer, int max)
		{
			if (text == null || max <= 0)
				return 0;
			text = text.Length >= max ? text.Substring(0, max - 1) : text;
			Marshal.Copy((text + "\0").ToCharArray(), 0, buffer, text.Length + 1);
			return text.Length;
		}

		public static int GetWindowText(IntPtr wnd, IntPtr text, int max) { return CopyText(Control.FromHandle(wnd)?.Text, text, max); }

		public static int GetClassName(IntPtr wnd, IntPtr name, int max) { return CopyText(Control.FromHandle(wnd) != null ? WinFormsClass : null, name, max); }

		/// <summary>GW_HWNDNEXT (2), GW_OWNER (4) and GW_CHILD (5) of WinForms windows.</summary>
		public static IntPtr GetWindow(IntPtr wnd, uint cmd)
		{
			Control control = Control.FromHandle(wnd);
			if (control == null)
				return IntPtr.Zero;
			switch (cmd)
			{
				case 2:
					var siblings = control.Parent?.Controls.Cast<Control>().ToList();
					int next = siblings == null ? -1 : siblings.IndexOf(control) + 1;
					return next > 0 && next < siblings.Count ? siblings[next].Handle : IntPtr.Zero;
				case 4:
					return (control as Form)?.Owner?.Handle ?? IntPtr.Zero;
				case 5:
					return control.Controls.Count > 0 ? control.Controls[0].Handle : IntPtr.Zero;
			}
			return IntPtr.Zero;
		}

		public static int GetWindowThreadProcessId(IntPtr wnd, IntPtr processId)
		{
			if (!IsWindowHandle(wnd))
				return 0;
			if (processId != IntPtr.Zero)
				Marshal.WriteInt32(processId, Process.GetCurrentProcess().Id);
			object hwnd = HwndType.GetMethod("ObjectFromHandle").Invoke(null, new object[] { wnd });
			object queue = HwndType.GetProperty("Queue", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(hwnd);
			var thread = queue?.GetType().GetProperty("Thread", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(queue) as Thread;
			return thread?.ManagedThreadId ?? 0;
		}

		public static bool IsWindow(IntPtr wnd) { return IsWindowHandle(wnd); }

		public static bool IsWindowVisible(IntPtr wnd) { return Control.FromHandle(wnd)?.Visible ?? false; }

		public static bool IsIconic(IntPtr wnd) { return (Control.FromHandle(wnd) as Form)?.WindowState == FormWindowState.Minimized; }

		/// <summary>SW_HIDE, the SW_SHOW forms, minimize, maximize and restore; true when it was visible.</summary>
		public static bool ShowWindow(IntPtr wnd, int cmd)
		{
			Control control = Control.FromHandle(wnd);
			if (control == null)
				return false;
			return OnThread(control, () =>
			{
				bool wasVisible = control.Visible;
				var form = control as Form;
				if (form != null && (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11))
					form.WindowState = FormWindowState.Minimized;
				else if (form != null && cmd == 3)
					form.WindowState = FormWindowState.Maximized;
				else if (form != null && (cmd == 1 || cmd == 9))
					form.WindowState = FormWindowState.Normal;
				control.Visible = cmd != 0;
				return wasVisible;
			});
		}

		/// <summary>Position and size unless SWP_NOMOVE/SWP_NOSIZE, topmost, show and hide.</summary>
		public static bool SetWindowPos(IntPtr wnd, IntPtr after, int x, int y, int cx, int cy, uint flags)
		{
			Control control = Control.FromHandle(wnd);
			if (control == null)
				return false;
			return OnThread(control, () =>
			{
				if ((flags & 2) == 0)
					control.Location = new Point(x, y);
				if ((flags & 1) == 0)
					control.Size = new Size(cx, cy);
				if ((flags & 4) == 0 && control is Form form && (after == (IntPtr)(-1) || after == (IntPtr)(-2)))
					form.TopMost = after == (IntPtr)(-1);
				if ((flags & 0x40) != 0)
					control.Visible = true;
				if ((flags & 0x80) != 0)
					control.Visible = false;
				return true;
			});
		}

		/// <summary>The primary screen's bounds, as a RECT.</summary>
		public static void ScreenBounds(IntPtr rect)
		{
			Rectangle r = Screen.PrimaryScreen.Bounds;
			Marshal.Copy(new[] { r.Left, r.Top, r.Right, r.Bottom }, 0, rect, 4);
		}

		public static bool GetWindowRect(IntPtr wnd, IntPtr rect)
		{
			Control control = Control.FromHandle(wnd);
			if (control == null)
				return false;
			Rectangle r = control.Parent == null ? control.Bounds : control.Parent.RectangleToScreen(control.Bounds);
			Marshal.Copy(new[] { r.Left, r.Top, r.Right, r.Bottom }, 0, rect, 4);
			return true;
		}

		public static bool SetForegroundWindow(IntPtr wnd)
		{
			var form = Control.FromHandle(wnd) as Form;
			if (form == null)
				return false;
			return OnThread(form, () => { form.Activate(); return true; });
		}

		public static IntPtr GetForegroundWindow() { return (IntPtr)X("GetActive"); }

		public static IntPtr GetFocus() { return (IntPtr)X("GetFocus"); }

		static readonly bool[] _keysDown = new bool[256];
		static int _lastInputTicks = Environment.TickCount;

		/// <summary>Down (0x8000) as the hook saw the key; toggled (1) for the lock keys.</summary>
		public static int GetKeyState(int key)
		{
			Keys modifiers = Control.ModifierKeys;
			bool down = key == 0x10 ? (modifiers & Keys.Shift) != 0 : key == 0x11 ? (modifiers & Keys.Control) != 0
				: key == 0x12 ? (modifiers & Keys.Alt) != 0 : _keysDown[key & 0xFF];
			bool toggled = (key == 0x14 && Control.IsKeyLocked(Keys.CapsLock)) || (key == 0x90 && Control.IsKeyLocked(Keys.NumLock))
				|| (key == 0x91 && Control.IsKeyLocked(Keys.Scroll));
			return (down ? 0x8000 : 0) | (toggled ? 1 : 0);
		}

		public static bool GetLastInputInfo(IntPtr info)
		{
			Marshal.WriteInt32(info, 4, _lastInputTicks);
			return true;
		}

		/// <summary>
		/// Mouse moves move the pointer; keys go to the focused window as the keyboard would send
		/// them (KEYEVENTF_UNICODE as characters).
		/// </summary>
		public static int SendInput(int count, IntPtr inputs, int size)
		{
			for (int i = 0; i < count; i++)
			{
				IntPtr input = inputs + i * size;
				int type = Marshal.ReadInt32(input);
				if (type == 0)
				{
					int dx = Marshal.ReadInt32(input, 8), dy = Marshal.ReadInt32(input, 12), flags = Marshal.ReadInt32(input, 20);
					if ((flags & 0x8000) != 0)
						Cursor.Position = new Point(dx * Screen.PrimaryScreen.Bounds.Width / 65536, dy * Screen.PrimaryScreen.Bounds.Height / 65536);
					else if ((flags & 1) != 0)
						Cursor.Position = Cursor.Position + new Size(dx, dy);
				}
				else if (type == 1)
				{
					int vk = (ushort)Marshal.ReadInt16(input, 8), scan = (ushort)Marshal.ReadInt16(input, 10), flags = Marshal.ReadInt32(input, 12);
					uint msg = (flags & 4) != 0 ? WM_CHAR : (flags & 2) != 0 ? WM_KEYUP : WM_KEYDOWN;
					if (msg != WM_CHAR || (flags & 2) == 0)
						PostMessage(GetFocus(), msg, (IntPtr)((flags & 4) != 0 ? scan : vk), IntPtr.Zero);
				}
				_lastInputTicks = Environment.TickCount;
			}
			return count;
		}

		/// <summary>The windows this process has (GR_USEROBJECTS; each holds its GDI objects too).</summary>
		public static int GetGuiResources(IntPtr process, int flags)
		{
			return ((Hashtable)HwndType.GetField("windows", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Count;
		}

		static bool _cursorHidden;
		public static void ShowCursor(int count)
		{
			if (count < 0 && !_cursorHidden)
				Cursor.Hide();
			else if (count >= 0 && _cursorHidden)
				Cursor.Show();
			_cursorHidden = count < 0;
		}

		static HookFilter _hooks;

		public static void InstallWindowsHooks(IntPtr msgWnd, uint pointsExitMsg, uint kbdSecurityDeviceMsg, ulong keyBlock, IntPtr customKeys,
			int customKeysLen, uint mouseBlock, int dumpKeys, int allowUnsafeAltGr)
		{
			var keys = new int[customKeysLen];
			if (customKeys != IntPtr.Zero)
			{
				Marshal.Copy(customKeys, keys, 0, customKeysLen);
				Marshal.FreeHGlobal(customKeys);
			}
			if (_hooks == null)
				Application.AddMessageFilter(_hooks = new HookFilter());
			_hooks.KeyBlock = keyBlock;
			_hooks.CustomKeys = keys;
			_hooks.MouseBlock = mouseBlock;
		}

		public static void UninstallWindowsHooks(int disableKbdFlt)
		{
			if (_hooks != null)
				Application.RemoveMessageFilter(_hooks);
			_hooks = null;
		}

		[DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
		static extern IntPtr WindowLongPtr(IntPtr wnd, int index);
		[DllImport("user32.dll", EntryPoint = "CallWindowProc")]
		static extern IntPtr CallWindowProcedure(IntPtr proc, IntPtr wnd, uint msg, IntPtr wParam, IntPtr lParam);

		class HookFilter : IMessageFilter
		{
			public ulong KeyBlock;
			public int[] CustomKeys;
			public uint MouseBlock;

			// The KeyBlock bits of single keys, by virtual key.
			static readonly Dictionary<int, ulong> KeyBits = new Dictionary<int, ulong>
			{
				{ 0x11, 1 }, { 0x12, 2 }, { 0x28, 4 }, { 0x25, 8 }, { 0x27, 16 }, { 0x26, 32 }, { 0x2E, 64 }, { 0x23, 128 }, { 0x1B, 256 },
				{ 0x24, 1UL << 21 }, { 0x2D, 1UL << 22 }, { 0x5D, 1UL << 23 }, { 0x22, 1UL << 24 }, { 0x21, 1UL << 25 }, { 0x13, 1UL << 26 },
				{ 0x2C, 1UL << 27 }, { 0x5B, 1UL << 28 }, { 0x5C, 1UL << 28 }, { 0x09, 1UL << 29 },
			};

			bool Blocked(int vk, Keys modifiers)
			{
				ulong bits = KeyBits.TryGetValue(vk, out ulong bit) ? bit : 0;
				if (vk >= 0x70 && vk <= 0x7B)
					bits |= 512UL << (vk - 0x70);
				if (vk >= 0xA6 && vk <= 0xAC)
					bits |= 1UL << 30;
				if (vk >= 0xAD && vk <= 0xB3)
					bits |= 1UL << 31;
				if (vk >= 0xB4 && vk <= 0xB7)
					bits |= 1UL << 32;
				bool ctrl = (modifiers & Keys.Control) != 0, alt = (modifiers & Keys.Alt) != 0;
				if (ctrl && (vk == 'C' || vk == 'V' || vk == 'X'))
					bits |= 1UL << 33;
				if (alt && vk == 0x73)
					bits |= 1UL << 35;
				if (alt && vk == 0x09)
					bits |= 1UL << 37;
				if (ctrl && vk == 'A')
					bits |= 1UL << 38;
				if (alt && (vk == 0x25 || vk == 0x27))
					bits |= 1UL << 39;
				return (KeyBlock & bits) != 0 || CustomKeys.Any(k => (k & 0xFF) == vk);
			}

			public bool PreFilterMessage(ref Message m)
			{
				uint msg = (uint)m.Msg;
				if (msg >= WM_KEYDOWN && msg <= WM_SYSKEYUP && msg != WM_CHAR && msg != 0x103)
				{
					_lastInputTicks = Environment.TickCount;
					int vk = (int)m.WParam & 0xFF;
					bool down = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
					_keysDown[vk] = down;
					Keys modifiers = Control.ModifierKeys | (msg == WM_SYSKEYDOWN || msg == WM_SYSKEYUP ? Keys.Alt : Keys.None);
					if (Blocked(vk, modifiers))
						return true;
					if (down && vk == 0x73 && (modifiers & Keys.Alt) != 0)
					{
						// A key whose window is gone (Mono then gives hwnd 0) closes the active form.
						Form form = m.HWnd == IntPtr.Zero ? Form.ActiveForm : Control.FromChildHandle(m.HWnd)?.FindForm();
						if (form != null)
							PostMessage(form.Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
						return true;
					}
					// A window given a procedure of its own (SetWindowLongPtr, GWL_WNDPROC) takes
					// its keys through it, as on Windows.
					IntPtr proc = WindowLongPtr(m.HWnd, -4);
					if (proc != IntPtr.Zero)
					{
						CallWindowProcedure(proc, m.HWnd, msg, m.WParam, m.LParam);
						return true;
					}
				}
				else if (msg >= 0x200 && msg <= 0x20E)
				{
					_lastInputTicks = Environment.TickCount;
					// MouseBlock.Right: the right button's down, up and double-click.
					if ((MouseBlock & 2) != 0 && msg >= 0x204 && msg <= 0x206)
						return true;
				}
				return false;
			}
		}
	}
}
