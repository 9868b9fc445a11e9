namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using BRIRONO.DormeRo.Client.Platform.Shared;
    using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
    using Microsoft.Shell;

    /// <summary>
    /// Startup class of the DormeRo Client configuration tool application.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the client config tool application
        /// </summary>
        /// <param name="args">The command-line arguments</param>
        [STAThread]
        public static void Main(string[] args)
        {
            // Open the log file
            Log._Open("DormeRo Client Config");

            // Setup event handler for unhandled exceptions which occur in the AppDomain (this should catch all unhandled exceptions)
            System.AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    UnhandledException(e.ExceptionObject as Exception);
                };

            // Setup event handler for unhandled exceptions which occur in a task
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                UnhandledException(e.Exception);
            };

            // Setup event handler for unhandled exceptions which occur in the windows forms UI thread
            System.Windows.Forms.Application.ThreadException += (s, e) =>
            {
                UnhandledException(e.Exception);
            };

            // Setup event handler for unhandled exceptions which occur in the WPF app UI thread
            // Note, this must be setup after the App class is created.  Will be set below.

            // Log command line args
            Log.Info("Starting config tool with command line: " + GetLoggableCommandLine());

            // If the command line includes the 'waitpid' parameter, we want to carefully wait for the other process to exit before continuing (tiemout after 15 seconds)
            try
            {
                // A wait PID equal to this process's own id is skipped, because waiting on
                // ourselves would always run out the full 15 seconds and then fail.
                if (CommandLineArgs.CurrentProcess.WaitPID.HasValue &&
                    CommandLineArgs.CurrentProcess.WaitPID.Value != Process.GetCurrentProcess().Id)
                {
                    // GetProcessById throws if the process has already gone; that lands in the
                    // catch below, so a vanished process is logged as an error but start-up still
                    // continues.
                    Process waitProcess = Process.GetProcessById(CommandLineArgs.CurrentProcess.WaitPID.Value);
                    if (!waitProcess.HasExited)
                    {
                        // The wait is 15 * 1000 = 15000 ms. A timeout is logged only, and start-up
                        // still goes on to the single-instance check.
                        if (!waitProcess.WaitForExit(15 * 1000))
                        {
                            throw new TimeoutException("Wait PID did not exit before the timeout.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Err("An occurred while attempting to check for wait PID:\r\n\r\n" + ex.ToString());
            }

            // Only the first instance runs the tool; a later launch falls through, skips all
            // command-line processing and returns from Main without an explicit exit code. The id
            // string is the single-instance key, so changing it lets a new build run beside an old
            // one.
            if (SingleInstance<App>.InitializeAsFirstInstance("BRIRONO.DormeRo.Client.Platform.ConfigTool"))
            {
                // Create the WPF application
                App app = new App();
                // This handler can only be attached once the App object exists, which is why it is
                // set here and not with the other handlers at the top of Main.
                app.DispatcherUnhandledException += (s, e) =>
                    {
                        UnhandledException(e.Exception);
                    };

                // Setup the application depending upon the test rendering options
                ConfigToolRenderOptions rendOpts = ConfigToolSettings.Default.RenderOptions;
                // Render mode and frame rate are set before InitializeComponent so that they take
                // effect before any XAML resources or windows are created.
                if (rendOpts.HasFlag(ConfigToolRenderOptions.ForceSoftwareRendering))
                {
                    RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                }

                if (rendOpts.HasFlag(ConfigToolRenderOptions.FrameRate30))
                {
                    // This overrides the default frame rate for every Timeline in the process.
                    // OverrideMetadata may be called only once per type, so this block must not
                    // run twice.
                    Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = 30 });
                }

                app.InitializeComponent();

                // Setup the sync object, so that code outside of the WPF app can invoke directly into the UI thread
                Globals.MainThreadSyncObject = app;
                // The sync object is cleared on exit so that code outside the app stops invoking
                // into a dispatcher that is shutting down.
                app.Exit += (s, e) =>
                    {
                        Globals.MainThreadSyncObject = null;
                    };

                // Parse command line arguments, take appropriate actions
                int exitCode = SetupCommandLineArgs();

                // Startup the WPF app
                if (!CommandLineArgs.CurrentProcess.Silent)
                {
                    app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                    MainWindow window = new MainWindow(null);
                    app.Run(window);
                }
                else
                {
                    // In silent mode no window is created, so the app stays in Run until something
                    // calls Shutdown explicitly.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    app.Run();
                }

                // When we reach here, the WPF app has exited
                // Cleanup
                SingleInstance<App>.Cleanup();

                // Erm, it is not clear what this does, but its called in quite a few other places, so we are calling it here as well
                app.Shutdown(exitCode);

                // Closes the process immediately, in a friendly manner (doesn't abort use threads)
                Environment.Exit(exitCode);
            }
        }

        /// <summary>
        /// Gets the process command line with the license server password masked out
        /// </summary>
        /// <returns>The command line, safe for logging</returns>
        private static string GetLoggableCommandLine()
        {
            string commandLine = Environment.CommandLine;

            try
            {
                string password = CommandLineArgs.CurrentProcess.LicenseServerPassword;
                if (!string.IsNullOrEmpty(password) && commandLine != null)
                {
                    // Every occurrence of the password text is masked, including any that happen
                    // to appear inside other arguments. A short password can therefore hide
                    // unrelated parts of the logged line.
                    commandLine = commandLine.Replace(password, "********");
                }
            }
            catch (Exception)
            {
                // If reading the arguments throws here, the command line is not logged at all
                // rather than risking an unmasked password.
                commandLine = "(unavailable)";
            }

            return commandLine;
        }

        /// <summary>
        /// Processes the command-line arguments,
        /// Returns the precalculated application exit code that should be returned by the WPF Application.
        /// </summary>
        /// <returns>The calculated application exit code</returns>
        private static int SetupCommandLineArgs()
        {
            int exitCode = 0;

            // If the config name is set, we need to run this code before accessing other properties of the globals
            // class (ie, specifically the parts that access the DefaultDataDirectory property)
            SetupConfigName(CommandLineArgs.CurrentProcess.ConfigName);

            // License type
            if (CommandLineArgs.CurrentProcess.LicenseType != null)
            {
                MachineSettings.Current.licenseInfo.licenseType = CommandLineArgs.CurrentProcess.LicenseType.Value;
            }

            // License trans number
            if (CommandLineArgs.CurrentProcess.LicenseTransaction != null)
            {
                MachineSettings.Current.licenseInfo.transactionNum = CommandLineArgs.CurrentProcess.LicenseTransaction;
            }

            // License auth number
            if (CommandLineArgs.CurrentProcess.LicenseAuthorization != null)
            {
                MachineSettings.Current.licenseInfo.authorizationCode = CommandLineArgs.CurrentProcess.LicenseAuthorization;
            }

            // License model
            if (CommandLineArgs.CurrentProcess.LicenseModel != null)
            {
                MachineSettings.Current.licenseInfo.model = CommandLineArgs.CurrentProcess.LicenseModel.Value;
            }

            // License expiration
            if (CommandLineArgs.CurrentProcess.LicenseExpiration != null)
            {
                MachineSettings.Current.licenseInfo.ElectronicLicensingExpires = true;
                MachineSettings.Current.licenseInfo.ElectronicLicensingExpireDate = CommandLineArgs.CurrentProcess.LicenseExpiration.Value;
            }

            // License system id
            if (CommandLineArgs.CurrentProcess.LicenseSystemId != null)
            {
                MachineSettings.Current.licenseInfo.systemId = CommandLineArgs.CurrentProcess.LicenseSystemId;
            }

            // License server url
            if (CommandLineArgs.CurrentProcess.LicenseServerUrl != null)
            {
                MachineSettings.Current.licenseInfo.KWLSUrl = CommandLineArgs.CurrentProcess.LicenseServerUrl;
            }

            // License server password
            if (CommandLineArgs.CurrentProcess.LicenseServerPassword != null)
            {
                MachineSettings.Current.licenseInfo.KWLSPassword = CommandLineArgs.CurrentProcess.LicenseServerPassword;
            }

            // License server client certificate
            if (CommandLineArgs.CurrentProcess.LicenseServerClientCertLoc != null && !string.IsNullOrWhiteSpace(CommandLineArgs.CurrentProcess.LicenseServerClientCertThumb))
            {
                MachineSettings.Current.licenseInfo.kwlsClientCert.location = CommandLineArgs.CurrentProcess.LicenseServerClientCertLoc.Value;
                MachineSettings.Current.licenseInfo.kwlsClientCert.thumbprint = CommandLineArgs.CurrentProcess.LicenseServerClientCertThumb;
                MachineSettings.Current.licenseInfo.kwlsClientCert.enabled = true;
            }

            // Kiosk name
            if (CommandLineArgs.CurrentProcess.KioskName != null)
            {
                MachineSettings.Current.kioskName = CommandLineArgs.CurrentProcess.KioskName;
            }

            // Unit name
            if (CommandLineArgs.CurrentProcess.UnitName != null)
            {
                MachineSettings.Current.unitName = CommandLineArgs.CurrentProcess.UnitName;
            }

            // DormeRo Server client certificate
            if (CommandLineArgs.CurrentProcess.DormeRoServerClientCertLoc != null && !string.IsNullOrWhiteSpace(CommandLineArgs.CurrentProcess.DormeRoServerClientCertThumb))
            {
                MachineSettings.Current.kwsClientCert.location = CommandLineArgs.CurrentProcess.DormeRoServerClientCertLoc.Value;
                MachineSettings.Current.kwsClientCert.thumbprint = CommandLineArgs.CurrentProcess.DormeRoServerClientCertThumb;
                MachineSettings.Current.kwsClientCert.enabled = true;
            }

            // Get license
            if (CommandLineArgs.CurrentProcess.GetLicense)
            {
                string errors = null;
                if (!MachineSettings.Current.licenseInfo.GetElectronicLicense(out errors))
                {
                    // Exit code bits: 1 means the electronic licence fetch failed, and 2 means the
                    // settings import failed. For example, both failing returns 3.
                    exitCode |= 1;
                }
            }

            // Ensure settings are on the disk
            if (MachineSettings.Current.Dirty)
            {
                MachineSettings.Current.ToDisk();
            }

            // Settings import
            if (CommandLineArgs.CurrentProcess.Silent && !string.IsNullOrWhiteSpace(CommandLineArgs.CurrentProcess.ImportPath))
            {
                string downloadFile = null;
                bool? fileFetched = null;

                try
                {
                    // Get the current settings
                    Globals.Settings = !File.Exists(Globals.DefaultSettingsPath) ? new KioSettings() : KioSettings.FromJSONFile(Globals.DefaultSettingsPath);

                    // Downlaod and process the settings file
                    FileInfo fileDownload = RemoteSettingsDownloadHelper.DownloadRemoteSettings(CommandLineArgs.CurrentProcess.ImportPath, null, out downloadFile, out fileFetched);
                    // A fetched file is treated as a plain JSON settings file and overwrites the
                    // settings path. Otherwise the path is handed to ImportPackage as a package.
                    if (fileFetched.HasValue && fileFetched.Value)
                    {
                        KioSettings newSettings = KioSettings.FromJSONFile(fileDownload.FullName);
                        newSettings.ToJSONFile(Globals.DefaultSettingsPath, false);
                    }
                    else
                    {
                        KioSettings.ImportPackage(fileDownload.FullName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Err(string.Format("Failed to download and install remote settings file from '{0}'.\r\n\r\n{1}", CommandLineArgs.CurrentProcess.ImportPath, ex));
                    exitCode |= 2;
                }
                finally
                {
                    Globals.Settings = null;

                    // Cleanup the temp file
                    if (!string.IsNullOrWhiteSpace(downloadFile) && File.Exists(downloadFile))
                    {
                        Utils.DeleteFileSafe(downloadFile);
                    }
                }
            }

            return exitCode;
        }

        /// <summary>
        /// Sets up the config name
        /// </summary>
        /// <param name="configName">
        /// The name of the configuration.  This name will determine which settings file the application uses (if not specified the default settings file path is used).  This
        /// parameter accepts simple characters (0-9, A-z and -).  Use of other characters may result in unpredictable behavior (like saving to a different location).
        /// Because this replaces the default settings path, user specific sub folders will also be set up based upon this (all under the same parent folder).  This parameter can be 
        /// useful to use a different set of settings from what is normally used (think storing a backup of important settings).
        /// </param>
        private static void SetupConfigName(string configName)
        {
            // A null or blank name leaves every default path untouched.
            if (string.IsNullOrWhiteSpace(configName))
            {
                return;
            }

            try
            {
                // Settings filename
                string settingsFilename = Path.GetFileNameWithoutExtension(Globals.DefaultSettingsFilename) + "-" + configName + Path.GetExtension(Globals.DefaultSettingsFilename);

                // Settings Path
                string settingsPath = Globals.DefaultDataDirectory + settingsFilename;

                // Settings user data directory
                string dataDir = Globals.DefaultUserDataDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar) + "-" + configName;
                dataDir = dataDir.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;

                // Save our changes
                Globals.DefaultSettingsFilename = settingsFilename;
                // The three values are assigned only after all of them are computed, so an
                // exception above leaves the defaults consistent.
                Globals.DefaultSettingsPath = settingsPath;
                Globals.DefaultUserDataDirectory = dataDir;
            }
            catch (Exception ex)
            {
                Log.Err(string.Format("Error while processing 'configname' parameter with value '{0}'.\r\n\r\n{1}", configName, ex));
            }
        }

        /// <summary>
        /// Handles unhandled exceptions
        /// </summary>
        /// <param name="exc">The unhandled exception</param>
        private static void UnhandledException(Exception exc)
        {
            // This only logs the exception; the process still goes down as the runtime decides for
            // each source.
            Log.Err("An unhandled exception occurred in the DormeRo Client Config Tool:\r\n\r\n" + exc);
        }
    }
}
