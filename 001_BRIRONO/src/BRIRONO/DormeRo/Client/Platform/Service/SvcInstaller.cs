using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;
using Lormedex.ServiceUtils;

namespace BRIRONO.DormeRo.Client.Platform.Service
{
	/// <summary>
	/// Describes the service for installation as two child installers: a process installer that
	/// runs it as LocalSystem, and a ServiceInstallerEx that sets automatic start, names,
	/// description, dependencies and recovery. Program wraps one instance in a TransactedInstaller
	/// for both install and uninstall.
	/// </summary>
	[RunInstaller(true)]
	internal class SvcInstaller : Installer
	{
		private IContainer components = null; // Required for off-shelf controls, such as an event log.
		/// <summary>
		/// Installs the service with no dependencies.
		/// </summary>
		public SvcInstaller(string SvcName, string DispName, string Desc)
			: this(SvcName, DispName, Desc, new string[] { })
		{
		}

		public SvcInstaller(string SvcName, string DispName, string Desc, string[] DependsOn)
		{
			ServiceProcessInstaller spi = new System.ServiceProcess.ServiceProcessInstaller();
			spi.Account = ServiceAccount.LocalSystem;

			ServiceInstallerEx mi = new ServiceInstallerEx();
			mi.ServiceName = SvcName;
			mi.StartType = ServiceStartMode.Automatic;
			mi.DisplayName = DispName;
			mi.Description = Desc;
			mi.ServicesDependedOn = DependsOn;
			mi.FailCountResetTime = 86400;
			// Three identical restart actions, each with a delay of 60000, so the first failures
			// each lead to a restart after the same wait.
			mi.FailureActions.Add(new FailureAction(RecoverAction.Restart, 60000));
			mi.FailureActions.Add(new FailureAction(RecoverAction.Restart, 60000));
			mi.FailureActions.Add(new FailureAction(RecoverAction.Restart, 60000));

			Installers.Add(spi);
			Installers.Add(mi);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
		}
	}
}
