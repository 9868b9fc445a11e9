/*
 * Runs a per-session helper process that takes requests over a named pipe to start processes, kill
 * process trees, and move, close or find windows. Main lets only one copy run in each Windows
 * session, opens the log and constructs ServiceSessionApp. That constructor hosts the object
 * itself as the single WCF service instance and then blocks until a client calls
 * CloseServiceSessionApp. That call clears the shared _run flag, which ends the wait loop, closes
 * the host and lets Main return. Exceptions thrown inside request methods reach the client as
 * faults that carry the exception details.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using OS_Win = BRIRONO.DormeRo.Client.Platform.Shared.OS_Win;

namespace BRIRONO.DormeRo.Client.Platform.Service.ServiceSessionApp
{
    static class Program
    {
        private static EventWaitHandle _singleInstObj;
        private static ServiceSessionApp _sessApp;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool isNew;
            // The name carries the session id, so a second launch in the same session finds the
            // existing handle and exits, while each other session gets its own instance.
            _singleInstObj = new EventWaitHandle(false, EventResetMode.AutoReset, "KioWare_Client_Platform_Service_Session_App" + "-" + Process.GetCurrentProcess().SessionId, out isNew);
            if (!isNew)
            {
                return;
            }

            Log._Open("DormeRo Client Service Session App");

            try
            {
                _sessApp = new ServiceSessionApp();
            }
            catch (Exception e)
            {
                Log.Err("Could not initialize.  " + e);
            }
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    class ServiceSessionApp : SessionAppComm.ISessionAppChannel
    {
        private readonly ServiceHost _svcHost;
        private bool _run = true;

        public ServiceSessionApp()
        {
            var uri = new Uri(SessionAppComm.CommUrl);
            // Hosting this object directly requires InstanceContextMode.Single, so every pipe call
            // reaches the same instance that owns _run.
            _svcHost = new ServiceHost(this, uri);
            _svcHost.AddServiceEndpoint(typeof(SessionAppComm.ISessionAppChannel), new NetNamedPipeBinding(), uri);
            _svcHost.Open();

            // Keeps the constructor, and therefore Main, running until a client requests shutdown.
            while (_run)
            {
                Thread.Sleep(10);
            }

            try
            {
                _svcHost.Close();
            }
            catch (Exception)
            {
                // Abort releases the host when an orderly close throws.
                _svcHost.Abort();
            }
        }

        public void CloseServiceSessionApp()
        {
            _run = false;
        }

        public int Execute(string path, string args)
        {
            var psi = new ProcessStartInfo(path, args ?? string.Empty);
            var proc = Process.Start(psi);
            return proc.Id;
        }

        public void TerminateProcessTree(int pid, int exitCode = 0)
        {
            var proc = Process.GetProcessById(pid);
            if (proc != null)
            {
                OS_Win.TerminateProcessTree(proc, exitCode);
            }
        }

        public bool TerminateProcessTreeByName(string name, bool all, bool inAnySession, int exitCode)
        {
            // -1 means any session; for example, with inAnySession false in session 2, only
            // matching processes whose SessionId is 2 are killed.
            var sessionId = inAnySession ? -1 : Process.GetCurrentProcess().SessionId;
            bool success = true;
            foreach (var proc in Process.GetProcesses())
            {
                if (proc.ProcessName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (proc.SessionId == sessionId || sessionId == -1)
                    {
                        try
                        {
                            OS_Win.TerminateProcessTree(proc, exitCode);
                        }
                        catch (Exception)
                        {
                            // One failed kill makes the result false, but the remaining processes
                            // are still tried; if nothing matches at all, the result is true.
                            success = false;
                            // Continue
                        }
                        // With all false, only the first matching process in scope is handled,
                        // even if killing it failed.
                        if (!all)
                        {
                            break;
                        }
                    }
                }
            }
            return success;
        }

        public void SetWindowBounds(IntPtr wnd, int x, int y, int w, int h)
        {
            var kwnd = new KioNativeWnd(wnd);
            var success = kwnd.SetBounds(x, y, w, h);
            if (!success)
            {
                throw new Exception("Error " + Marshal.GetLastWin32Error());
            }
        }

        public void CloseWindow(IntPtr wnd, int timeoutMs)
        {
            IntPtr retVal;
            IntPtr retSet = OS_Win.SendMessageTimeout(wnd, 0x10, IntPtr.Zero, IntPtr.Zero, 0, timeoutMs, out retVal);
            // A zero result means the send failed or timed out.
            if (retSet == IntPtr.Zero)
            {
                throw new Exception("Error " + Marshal.GetLastWin32Error());
            }
        }

        public IntPtr FindWindow(string className, string title)
        {
            return OS_Win.FindWindow(className, title);
        }
    }
}
