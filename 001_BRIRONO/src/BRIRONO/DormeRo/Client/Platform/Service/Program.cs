/*
 * Parses command-line switches to install, uninstall, start or stop the KWCPSvc service and to
 * create or remove its event log sources. When no recognised switch is given, it runs the service
 * itself. Steps run in a fixed order whatever the argument order: event log creation, stop,
 * uninstall, install, start, then event log removal. So "/ss /u /i /s" stops, reinstalls and
 * restarts the service. A failing step ends the process with its own non-zero exit code and skips
 * the later steps.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.Reflection;
using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Service
{
	static class Program
	{
		static void Main(string[] Args)
		{
			bool bError = false;
			bool bInstall = false;
			bool bUninstall = false;
			bool bCreateEventLogs = false;
			bool bRemoveEventLogs = false;
			bool bStart = false;
			bool bStop = false;

            foreach (string CurrArg in Args)
			{
				// Only the text before the first '=' names the switch, and it is lowercased so
				// matching ignores case.
				string[] splArg = CurrArg.Split('=');
				string sArg = splArg[0].ToLower();
				int iIdx = CurrArg.IndexOf('=');
				string sVals = string.Empty;
				if (iIdx != -1 && CurrArg.Length > iIdx+1)
				{
					sVals = CurrArg.Substring(iIdx+1);
				}

				// One leading '/' or '-' is dropped, so "/Install", "-install" and "install" all
				// match; a bare "/" becomes empty and counts as unknown.
				if (sArg.StartsWith(@"/") || sArg.StartsWith(@"-"))
				{
					sArg = sArg.Length > 1 ? sArg.Substring(1) : string.Empty;
				}
				
				bool bKnown = true;
				switch (sArg)
				{
					case "i":
					case "install":
					    // Install also turns on event log creation, which runs before the install
					    // itself.
					    bInstall = true;
                        bCreateEventLogs = true;
						break;

        		    case "u":
			        case "uninstall":
                        bUninstall = true;
						break;

                    case "cel":
                    case "createeventlog":
					    bCreateEventLogs = true;
					    break;

                    case "rel":
                    case "removeeventlog":
					    bRemoveEventLogs = true;
					    break;

                    case "s":
                    case "start":
                        bStart = true;
                        break;

                    case "ss":
                    case "stop":
					    bStop = true;
                        break;

				    default:
                        bKnown = false;
					    break;
				}
				// bError becomes true once any recognised switch appears, and unknown switches
				// neither fail nor clear it: "/s /foo" starts the service and exits with 0, while
				// "/foo" alone falls through to running the service.
				bError |= bKnown;
			}

            // Runs before every other step, so a failure here exits before the service is touched.
            if (bCreateEventLogs)
            {
                if (!CreateEventLogs())
                {
                    Environment.Exit(6514028);
                    return;
                }
            }

            Globals.LogDebug("Running exe:\r\n" + Environment.CommandLine);

            // Stop runs before uninstall, so "/ss /u" stops a running service before removing it.
            if (bStop)
            {
				if (!TryStop())
				{
					Environment.Exit(29555);
					return;
				}
            }

            if (bUninstall)
            {
                try
                {
                    Globals.LogDebug("Attempting to uninstall.");
                    TransactedInstaller ti = new TransactedInstaller();
                    // Built with the same name, texts and EventLog dependency as the install path,
                    // so the uninstall targets the same service.
                    SvcInstaller mi = new SvcInstaller("KWCPSvc", "DormeRo Client Service", "Provides support for the DormeRo client platform.", new string[] { "eventlog" });
                    ti.Installers.Add(mi);

                    // Strips every EventLogInstaller from the tree so uninstalling leaves event
                    // log sources alone; only the rel switch removes them.
                    RemoveEventLogInstallers(ti);

                    String path = Assembly.GetExecutingAssembly().Location;
                    InstallContext ctx = new InstallContext();
                    // The service installer reads "assemblypath" from the context as the
                    // executable the service runs, here this process's own assembly.
                    ctx.Parameters.Add("assemblypath", path);
                    ti.Context = ctx;
                    ti.Uninstall(null);
                    ti.Dispose();

                    Globals.LogInfo("Uninstall successful.");
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    Globals.LogError("Uninstall failed. Details:\r\n" + ex.ToString());
                    Console.WriteLine("Uninstall failed: " + ex.Message);
					Environment.Exit(117);
					return;
                }
            }
            if (bInstall)
            {
                try
                {
                    Globals.LogDebug("Attempting to install.");
                    TransactedInstaller ti = new TransactedInstaller();
                    SvcInstaller mi = new SvcInstaller("KWCPSvc", "DormeRo Client Service", "Provides support for the DormeRo client platform.", new string[] { "eventlog" });
                    ti.Installers.Add(mi);

                    RemoveEventLogInstallers(ti);

					string path = Assembly.GetExecutingAssembly().Location;
                    InstallContext ctx = new InstallContext();
                    ctx.Parameters.Add("assemblypath", path);
                    ti.Context = ctx;
                    // Install takes an empty state table; the transacted installer rolls back the
                    // parts already done if any installer throws.
                    ti.Install(new System.Collections.Hashtable());
                    ti.Dispose();

                    Globals.LogInfo("Install successful.");
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    Globals.LogError("Install failed. Details:\r\n" + ex.ToString());
                    Console.WriteLine("Install failed: " + ex.Message);
					Environment.Exit(105);
					return;
				}
			}

			// Start runs after install, so "/i /s" installs and then starts the new service.
			if (bStart)
			{
				if (!TryStart())
				{
					Environment.Exit(115);
					return;
				}
            }

            if (bRemoveEventLogs)
			{
				if (!RemoveEventLogs())
				{
					Environment.Exit(7497068);
					return;
				}
			}

			// Reaching here with bError set means at least one switch was handled, so the process
			// ends with 0 instead of entering the service loop.
			if (bError)
			{
				Environment.Exit(0);
				return;
			}

			// NOTE: Service will crash if no arguments are supplied and it is in not running as a service.

			// Persist Services.
			ServiceBase[] ServicesToRun = new ServiceBase[] 
			{
				new ClientService()
			};

			// Blocks until the service stops, and only works when the Service Control Manager
			// launched the process.
			ServiceBase.Run(ServicesToRun);
		}

		static private bool TryStart()
		{
            try
            {
                Globals.LogDebug("TryStart called.");
                // Reading Status throws if no service named KWCPSvc exists, and the catch turns
                // that into false.
                using (ServiceController sc = new ServiceController("KWCPSvc"))
                {
                    if (sc != null)
                    {
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            sc.Start();
                            // WaitForStatus throws once 30 seconds pass without reaching Running,
                            // which is also reported as failure.
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError("TryStart failed. Details:\r\n" + ex.ToString());
                Console.WriteLine("TryStart failed: " + ex.Message);
                return false;
            }
		}

		/// <summary>
		/// Mirrors TryStart: an already stopped service counts as success, and a stop that takes
		/// over 30 seconds counts as failure.
		/// </summary>
		static private bool TryStop()
		{
            try
            {
                Globals.LogDebug("TryStop called.");
                using (ServiceController sc = new ServiceController("KWCPSvc"))
                {
                    if (sc != null)
                    {
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError("TryStop failed. Details:\r\n" + ex.ToString());
				Console.WriteLine("TryStop failed: " + ex.Message);
                return false;
            }
		}

		static private bool TryRestart()
		{
            Globals.LogDebug("TryRestart called.");
			// Short-circuits, so a failed stop skips the start.
			return TryStop() && TryStart();
		}

		static private void RemoveEventLogInstallers(Installer Instr)
		{
			// Walks backward so RemoveAt does not shift entries not yet visited; other children
			// are searched recursively, so nested event log installers are found too.
			for (int i = Instr.Installers.Count - 1; i >= 0; --i)
			{
				if (Instr.Installers[i] is EventLogInstaller)
				{
					Instr.Installers.RemoveAt(i);
					continue;
				}

				RemoveEventLogInstallers(Instr.Installers[i]);
			}
		}

		static private bool RemoveEventLogs()
		{
			bool bRes = true;

			// Each source is tried on its own; a failure is printed and remembered but does not
			// stop the rest.
			foreach(string CurrLog in Globals.EventLogSources)
			{
				try
				{
					if (EventLog.SourceExists(CurrLog))
					{
						EventLog.DeleteEventSource(CurrLog);
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(string.Format(@"Failed to remove event log source '{0}': {1}", CurrLog, ex.Message));
                    bRes = false;
				}
			}

			// The log itself is deleted only after its sources have been tried.
			try
			{
				const string sLogName = @"KW Platform"; // In regedit, the "log" is a folder.
				if (EventLog.Exists(sLogName))
				{
					EventLog.Delete(sLogName);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(string.Format(@"Failed to remove event log '{0}': {1}", @"KW Platform", ex.Message));
                bRes = false;
			}

			return bRes;
		}

		static private bool CreateEventLogs()
		{
			bool bRes = true;

			// Every source is attempted even after one fails; the result is false if any failed.
			foreach(string CurrLog in Globals.EventLogSources)
			{
				if (!CreateEventLog(CurrLog))
				{
					bRes = false;
				}
			}

			return bRes;
		}

		static private bool CreateEventLog(string SourceName)
		{
			try
			{
				// If it previously existed under a different log, re-create it.
				if (EventLog.SourceExists(SourceName))
				{
					// A source already bound to the KW Platform log on the local machine (".") is
					// left as it is.
					if (EventLog.LogNameFromSourceName(SourceName, @".") == @"KW Platform")
					{
						return true;
					}

					// A source bound to another log is deleted first, since a source belongs to
					// one log at a time.
					EventLog.DeleteEventSource(SourceName);
				}

				// Source does not exist yet; register it with the platform log.
				EventLog el = new EventLog(@"KW Platform");
				el.Source = SourceName;
				// Writing the first entry with Source set registers the source under the KW
				// Platform log.
				el.WriteEntry(string.Format(@"Event log source created: {0}.", SourceName), EventLogEntryType.Information);
				// The size limit and overwrite policy apply to the whole KW Platform log and are
				// set again each time a source is created; with OverwriteAsNeeded the retention
				// days argument is 0.
				el.MaximumKilobytes = 4096L;
				el.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
				el.Close();

				return true;
			}
			catch (Exception ex)
			{
				Console.WriteLine(string.Format(@"Failed to create event log source '{0}': {1}", SourceName, ex.Message));
                return false;
			}
		}
	}
}
