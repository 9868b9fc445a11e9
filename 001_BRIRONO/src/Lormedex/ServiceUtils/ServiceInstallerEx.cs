using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Lormedex.ServiceUtils
{
	/// <summary>
	/// A ServiceInstaller that, once the service is installed, also tells the service control
	/// manager what to do when the service fails: the actions in order, one for each failure, and
	/// after how many seconds without failure the count starts again.
	/// </summary>
	internal class ServiceInstallerEx : ServiceInstaller
	{
		private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
		private const uint SERVICE_ALL_ACCESS = 0xF01FF;
		private const uint SERVICE_CONFIG_FAILURE_ACTIONS = 2;

		[StructLayout(LayoutKind.Sequential)]
		private struct SC_ACTION
		{
			public int Type;
			public int Delay;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct SERVICE_FAILURE_ACTIONS
		{
			public int dwResetPeriod;
			public string lpRebootMsg;
			public string lpCommand;
			public int cActions;
			public IntPtr lpsaActions;
		}

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_FAILURE_ACTIONS info);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool CloseServiceHandle(IntPtr handle);

		/// <summary>Seconds without failure after which the failure count is reset.</summary>
		public int FailCountResetTime { get; set; }

		public List<FailureAction> FailureActions { get; } = new List<FailureAction>();

		protected override void OnAfterInstall(IDictionary savedState)
		{
			base.OnAfterInstall(savedState);

			IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
			if (scm == IntPtr.Zero)
				throw new Win32Exception();
			IntPtr service = IntPtr.Zero;
			IntPtr actions = IntPtr.Zero;
			try
			{
				service = OpenService(scm, ServiceName, SERVICE_ALL_ACCESS);
				if (service == IntPtr.Zero)
					throw new Win32Exception();

				int size = Marshal.SizeOf(typeof(SC_ACTION));
				actions = Marshal.AllocHGlobal(size * FailureActions.Count);
				for (int i = 0; i < FailureActions.Count; i++)
					Marshal.StructureToPtr(new SC_ACTION { Type = (int)FailureActions[i].Type, Delay = FailureActions[i].Delay }, actions + i * size, false);

				var info = new SERVICE_FAILURE_ACTIONS
				{
					dwResetPeriod = FailCountResetTime,
					cActions = FailureActions.Count,
					lpsaActions = actions
				};
				if (!ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref info))
					throw new Win32Exception();
			}
			finally
			{
				if (actions != IntPtr.Zero) Marshal.FreeHGlobal(actions);
				if (service != IntPtr.Zero) CloseServiceHandle(service);
				CloseServiceHandle(scm);
			}
		}
	}
}
