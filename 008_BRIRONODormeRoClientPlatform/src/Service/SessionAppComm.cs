/*
 * Starts a helper process in the caller's Windows session and forwards process and window commands
 * to it over a WCF named-pipe channel. RunServiceSessionApp launches the executable through the
 * supplied ClientServiceHelper. It then waits until a per-session named event shows the helper is
 * up. Poll repeats that launch when the event is gone, reusing the helper object stored by the
 * last launch. Each command wrapper takes _lockObj, lets _Open reuse or rebuild the one shared
 * channel, makes a single call, and logs a failure instead of throwing. The pipe address and the
 * event name both end in the session id, so each session talks only to its own helper.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceModel;
using System.Security.Principal;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Shared;
using Newtonsoft.Json;
using System.Printing;
using System.Timers;
using System.Threading;
using System.ServiceModel.Channels;





namespace BRIRONO.DormeRo.Client.Platform.Service
{
	internal static class SessionAppComm
	{
		/// <summary>
		/// Built on first read and cached in _commUrl; the trailing session id keeps this address
		/// apart from the helpers of other sessions.
		/// </summary>
		internal static string CommUrl
		{
			get
			{
				if (_commUrl != null)
					return _commUrl;

				_commUrl = @"net.pipe://localhost/BRIRONO/KioWare/Client/Platform/Service/Session/App/" + Process.GetCurrentProcess().SessionId;

				return _commUrl;
			}
		}
		private static string _commUrl = null;

		/// <summary>
		/// A null pid ends the call before _svcHelper is stored, so Poll keeps whatever helper an
		/// earlier launch saved. After launch, the loop checks up to 202 times with 201 sleeps of
		/// 10 ms, about two seconds, before throwing. That exception and any launch error are
		/// caught and logged here, not passed to the caller.
		/// </summary>
		public static void RunServiceSessionApp(ClientServiceHelper svcHelper)
		{
			try
			{
				int? pid = svcHelper.ExecuteCommandLine(@"KioWare_Client_Platform_Service_Session_App.exe", true);
				if (pid == null)
					return;

				_svcHelper = svcHelper;

				int tries = 0;
				while (!IsServiceSessionAppRunning())
				{
					if (tries > 200)
						throw new Exception("The process is not running");
					tries++;
					System.Threading.Thread.Sleep(10);
				}
			}
			catch (Exception ex)
			{
				Log.Err("Could not manage service session app.  " + ex, _logThrottle);
			}
		}

		/// <summary>
		/// Opening the named event reports created == false when a handle with that name already
		/// exists, and that is read as the helper running. The handle made here is disposed at
		/// once, so this process does not itself keep the name alive and make later checks come out
		/// true.
		/// </summary>
		public static bool IsServiceSessionAppRunning()
		{
			bool created;

			using (var eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, _procMutexName, out created))
			{
			}

			return !created;
		}

		/// <summary>
		/// Meant to be called repeatedly. A relaunch uses the helper saved by the last
		/// RunServiceSessionApp that got a pid.
		/// </summary>
		public static void Poll()
		{
			try
			{
				if (!IsServiceSessionAppRunning())
				{
					Log.Diag("Service session app is no longer running; re-running", _logThrottle);
					RunServiceSessionApp(_svcHelper);
				}
			}
			catch (Exception ex)
			{
				Log.Err("SessionAppComm.Poll failed.  " + ex, _logThrottle);
			}
		}

		/// <summary>
		/// Unlike the other wrappers, this one closes the channel after the call, so the next
		/// command builds a fresh one.
		/// </summary>
		public static void CloseServiceSessionApp()
		{
			lock (_lockObj)
			{
				try
				{
					_Open();
					_commChannel.CloseServiceSessionApp();
					_Close();
				}
				catch (Exception ex)
				{
					Log.Err("Error calling SessionAppComm.CloseServiceSessionApp.  " + ex, _logThrottle);
				}
			}
		}

		/// <summary>
		/// Returns 0 when the channel cannot be opened or the call throws, so a 0 from the helper
		/// itself looks the same as a failure.
		/// </summary>
		public static int Execute(string path, string args = null)
		{
			lock (_lockObj)
			{
				try
				{
					_Open();
					return _commChannel.Execute(path, args);
				}
				catch (Exception ex)
				{
					Log.Err("Error calling SessionAppComm.Execute.  " + ex, _logThrottle);
					return 0;
				}
			}
		}

		/// <summary>
		/// After a success the channel stays open for the next call; false only means an exception
		/// was caught and logged.
		/// </summary>
		public static bool TerminateProcessTree(int pid, int exitCode = 0)
		{
			lock (_lockObj)
			{
				try
				{
					_Open();
					_commChannel.TerminateProcessTree(pid, exitCode);
					return true;
				}
				catch (Exception ex)
				{
					Log.Err("Error calling SessionAppComm.TerminateProcessTree.  " + ex, _logThrottle);
				}

				return false;
			}
		}

		/// <summary>
		/// A false result can be the helper's own answer or the result of a caught exception.
		/// </summary>
		public static bool TerminateProcessTreeByName(string name, bool all = true, bool inAnySession = false, int exitCode = 0)
		{
			lock (_lockObj)
			{
				try
				{
					_Open();
					return _commChannel.TerminateProcessTreeByName(name, all, inAnySession, exitCode);
				}
				catch (Exception ex)
				{
					Log.Err("Error calling SessionAppComm.TerminateProcessTreeByName.  " + ex, _logThrottle);
				}

				return false;
			}
		}

		public static bool SetWindowBounds(IntPtr wnd, int x, int y, int w, int h)
		{
			lock (_lockObj)
			{
				try
				{
					_Open();
					_commChannel.SetWindowBounds(wnd, x, y, w, h);
					return true;
				}
				catch (Exception ex)
				{
					Log.Err("Error calling SessionAppComm.SetWindowBounds.  " + ex, _logThrottle);
					return false;
				}
			}
		}

		public static bool CloseWindow(IntPtr wnd, int timeoutMs)
		{
			lock(_lockObj)
			{
				try
				{
					_Open();
					_commChannel.CloseWindow(wnd, timeoutMs);
					return true;
				}
				catch (Exception ex)
				{
					Log.Err("Error calling SessionAppComm.CloseWindow.  " + ex, _logThrottle);
					return false;
				}
			}
		}

		/// <summary>
		/// IntPtr.Zero is returned when opening the channel or the call fails.
		/// </summary>
		public static IntPtr FindWindow(string className, string title)
		{
			lock(_lockObj)
			{
				try
				{
					_Open();
					return _commChannel.FindWindow(className, title);
				}
				catch (Exception ex)
				{
					Log.Err("Error calling SessionAppComm.FindWindow.  " + ex, _logThrottle);
					return IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Callers already hold _lockObj; the inner lock re-enters the same monitor. A channel in
		/// Opened or Opening state is reused, and any other state is torn down and replaced.
		/// Validate.VC runs only when a new channel is about to be built. On failure the partial
		/// channel is discarded and a wrapped exception is thrown, which every caller's catch turns
		/// into a logged error and a default result.
		/// </summary>
		private static void _Open()
		{
			if (_commChannel != null)
			{
				IContextChannel commChan = _commChannel as IContextChannel;
				if (commChan.State != CommunicationState.Opened && commChan.State != CommunicationState.Opening)
					_Close();
				else
					return;
			}

			Validate.VC();

			lock (_lockObj)
			{
				IContextChannel commChan = null;

				try
				{
					Uri uri = new Uri(CommUrl);
					EndpointAddress endpoint = new EndpointAddress(uri);
					
					NetNamedPipeBinding binding = new NetNamedPipeBinding();
					_commChannel = ChannelFactory<ISessionAppChannel>.CreateChannel(binding, endpoint);

					commChan = _commChannel as IContextChannel;
					if (commChan.State != CommunicationState.Opened)
					{
						// Bounds each call at 30 seconds; a helper that hangs holds _lockObj that
						// long and blocks every other wrapper.
						commChan.OperationTimeout = TimeSpan.FromSeconds(30);
						commChan.Open();
					}
				}
				catch (Exception ex)
				{
					_Close();
					throw new Exception("Could not open communication with the service session app.  " + ex);
				}
			}
		}

		/// <summary>
		/// Close is tried first, and if it throws, as on a faulted channel, Abort releases the
		/// channel without the closing handshake. The field is then cleared so _Open builds a new
		/// channel.
		/// </summary>
		private static void _Close()
		{
			if (_commChannel == null)
				return;

			IContextChannel commChan = _commChannel as IContextChannel;

			try
			{
				commChan.Close();
			}
			catch (Exception)
			{
				commChan.Abort();
			}

			_commChannel = null;
		}

		private static ISessionAppChannel _commChannel;
		private static object _lockObj = new object();
		/// <summary>
		/// One SimpleThrottle with its 300-second default is shared by every log call in this
		/// class. After one entry is written, all further entries from here are dropped for five
		/// minutes, whatever their message.
		/// </summary>
		private static Log.SimpleThrottle _logThrottle = new Log.SimpleThrottle();
		private static ClientServiceHelper _svcHelper;
		/// <summary>
		/// Name checked by IsServiceSessionAppRunning; it ends in this process's session id, like
		/// CommUrl.
		/// </summary>
		private static string _procMutexName = "KioWare_Client_Platform_Service_Session_App-" + Process.GetCurrentProcess().SessionId;





		/// <summary>
		/// Operations the helper serves at CommUrl; any change here must match the helper's
		/// contract or calls fail.
		/// </summary>
		[ServiceContract(Namespace = "http://www.vendor.example/BRIRONO/KioWare/Client/Platform/Service/Session/App")]
		public interface ISessionAppChannel
		{
			[OperationContract]
			void CloseServiceSessionApp();
			[OperationContract]
			int Execute(string path, string args);
			[OperationContract]
			void TerminateProcessTree(int pid, int exitCode);
			[OperationContract]
			bool TerminateProcessTreeByName(string name, bool all, bool inAnySession, int exitCode);
			[OperationContract]
			void SetWindowBounds(IntPtr wnd, int x, int y, int w, int h);
			[OperationContract]
			void CloseWindow(IntPtr wnd, int timeoutMs);
			[OperationContract]
			IntPtr FindWindow(string className, string title);
		}
	}
}
