using GongSolutions.Wpf.DragDrop;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Shared.Scheduling;
using BRIRONO.DormeRo.Client.Platform.Shared.WindowsSettings;


namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	internal partial class MainViewModel : PropertyNotifyBase, IDragSource, IDropTarget
	{
		/// <summary>
		/// Gets or sets the view window handle, used for import settings.
		/// </summary>
		/// <value>The view window handle.</value>
		public IntPtr ViewWindowHandle { get; set; }

		/// <summary>
		/// Gets the view callbacks, called by into the UI from our ViewModel.
		/// </summary>
		/// <value>The view callbacks.</value>
		public IMainViewCallbacks ViewCallbacks { get; internal set; }

		private CTHostUICallbacks HostCallbacks;

		#region Addin Support

		private AddinManager _addinManager;
		/// <summary>
		/// Gets or sets the AddinManager which is loading and handling events for CT addins
		/// </summary>
		/// <value>The add in manager.</value>
		public AddinManager addinManager
		{
			get { return _addinManager; }
			set { _addinManager = value; OnPropertyChanged("addinManager"); }
		}
		#endregion

		/// <summary>
		/// Gets the client copyright.
		/// </summary>
		/// <value>The client copyright.</value>
		public string ClientCopyright
		{ get { return "DormeRo® System Software "+ Utils.GetCopyrightFromFileVersionInfo(Globals.GetInstallDir() + "DormeRo Client.exe"); } }

		/// <summary>
		/// Gets the config tool copyright.
		/// </summary>
		/// <value>The config tool copyright.</value>
		public string ConfigToolCopyright
		{ get { return "DormeRo® Configuration Tool " + Utils.GetCopyrightFromFileVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location); } }

		/// <summary>
		/// Gets the formatted config tool version.
		/// </summary>
		/// <value>The formatted config tool version.</value>
		public string FormattedConfigToolVersion
		{
			get
			{
				string revision = string.Empty;
				Version version = null;
				Utils.GetVersionAndSVNRevisionFromFileVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location, out revision, out version);
				// ToString(3) shows major.minor.build, followed by the revision from the file
				// version info. For example, 5.2.1 (r1234).
				return string.Format("{0} (r{1})", version.ToString(3), revision);
			}
		}

		/// <summary>
		/// Is the OS we are running on Windows Vista.
		/// </summary>
		/// <value><c>true</c> if this instance is windows vista; otherwise, <c>false</c>.</value>
		public bool IsWindowsVista
		{
			get
			{
				// Major 6 with minor 0 matches only Vista-era versions. Later versions such as 6.1
				// report false.
				return ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor == 0));
			}
		}

		private string _chromeInstallPath;
		/// <summary>
		/// Gets or sets the chrome install path.
		/// </summary>
		/// <value>The chrome install path.</value>
		public string ChromeInstallPath
		{
			get { return _chromeInstallPath; }
			// IsChromeInstalled is derived from this path, so it is notified at the same time.
			set { _chromeInstallPath = value; OnPropertyChanged("ChromeInstallPath"); OnPropertyChanged("IsChromeInstalled"); }
		}

		/// <summary>
		/// Gets if chrome is installed.
		/// </summary>
		/// <value><c>true</c> if this instance is chrome installed; otherwise, <c>false</c>.</value>
		public bool IsChromeInstalled
		{
			get { return ChromeInstallPath.Length > 0; }
		}

		/// <summary>
		/// Gets if the installed driver version does not match the required version
		/// </summary>
		/// <value><c>true</c> if the ChipDNA Support Files are needed; otherwise, <c>false</c>.</value>
		public bool ChipDNASupportFilesNeeded
		{
			get
			{
				// Only major and minor are compared, so a difference in build number alone does
				// not count as needing the files. A 0.0.0 result from a missing install counts as
				// needed unless the required version is itself 0.0.
				return (ChipDNASupportFilesVersion.Major != KioSettings.Devices.InputDevice.CHIPDNA_REQUIRED_VERSION.Major ||
					ChipDNASupportFilesVersion.Minor != KioSettings.Devices.InputDevice.CHIPDNA_REQUIRED_VERSION.Minor);
			}
		}

		private Version _ChipDNASupportFilesVersion;
		/// <summary>
		/// Gets the ChipDNASupportFiles version. 0.0.0 if not installed, or an error occurred
		/// </summary>
		/// <value>The chip dna support files version.</value>
		public Version ChipDNASupportFilesVersion
		{
			get
			{
				// The result is cached after the first read, including 0.0.0, so the registry is
				// read only once per instance.
				if (_ChipDNASupportFilesVersion != null)
					return _ChipDNASupportFilesVersion;

				// 0.0.0 is set before the read, so a missing key, an exception or an unparsable
				// value all give 0.0.0. TryParse sets its out argument to null on failure, so the
				// value is set to 0.0.0 again below.
				_ChipDNASupportFilesVersion = new Version(0, 0, 0);

				try
				{
					using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\BRIRONO\\ChipDNA Support Files"))
					{
						if (key != null)
						{
							var strValue = Convert.ToString(key.GetValue("ChipDNA-Support-Version", string.Empty));
							if (!Version.TryParse(strValue, out _ChipDNASupportFilesVersion))
							{
								_ChipDNASupportFilesVersion = new Version(0, 0, 0);
							}
						}
					}
				}
				catch (Exception)
				{
					;
				}
				return _ChipDNASupportFilesVersion;
			}
		}

		private bool? _HasTouchInput = null;
		/// <summary>
		/// Returns true if the devices hosting the config tool are touch compatible
		/// </summary>
		/// <value><c>true</c> is this instance has touch input; otherwise, <c>false</c>.</value>
		public bool HasTouchInput
		{
			get
			{
				if (_HasTouchInput != null)
					return _HasTouchInput.Value;

				var bRetVal = false;
				foreach (var oDevice in Tablet.TabletDevices)
				{
					if (((TabletDevice)oDevice).Type == TabletDeviceType.Touch)
					{
						bRetVal = true;
						break;
					}
				}
				// The ToggleTouchMode render option inverts the detected result. For example, a
				// machine with a touch device reports false when that option is set. The value is
				// cached after the first call, so a change to the option takes effect only in a
				// new instance.
				_HasTouchInput = ConfigToolSettings.Default.RenderOptions.HasFlag(ConfigToolRenderOptions.ToggleTouchMode) ? !bRetVal : bRetVal;
				return _HasTouchInput.Value;
			}
		}

		/// <summary>
		/// Gets the KioClient formatted version information.
		/// </summary>
		/// <value>The formatted kio client version.</value>
		public string FormattedClientAppVersion
		{
			get
			{
				var revision = string.Empty;
				Version version = null;
				Utils.GetVersionAndSVNRevisionFromFileVersionInfo(Globals.GetInstallDir() + "DormeRo Client.exe", out revision, out version);
				return string.Format("{0} (r{1})", version.ToString(3), revision);
			}
		}

		/// <summary>
		/// The value -1 is kept as a "not yet queried" marker, so the driver status is queried only
		/// on first access. This relies on no real status using -1.
		/// </summary>
		private Utils.AltControlDelStatusTypes _AltControlDelStatus = (Utils.AltControlDelStatusTypes)(-1);
		/// <summary>
		/// Gets if the AltControlDel driver is installed and is the proper version
		/// </summary>
		/// <value>The alt control Delete driver satatus</value>
		public Utils.AltControlDelStatusTypes AltControlDelStatus
		{
			get
			{
				if (_AltControlDelStatus == (Utils.AltControlDelStatusTypes)(-1))
				{
					_AltControlDelStatus = Utils.GetAltControlDelDriverStatus();
				}
				return _AltControlDelStatus;
			}
		}

		private string _lastKwlsTestMessage = string.Empty;
		/// <summary>
		/// Gets or sets the message associated with the result from the last time the KWLS connection
		/// was tested.
		/// </summary>
		/// <value>The last kwls test message.</value>
		public string LastKwlsTestMessage
		{
			get { return _lastKwlsTestMessage; }
			set { _lastKwlsTestMessage = value; OnPropertyChanged("LastKwlsTestMessage"); }
		}

		private bool _lastKwlsTestResult = false;
		/// <summary>
		/// Gets or sets the result from the last time the KWLS connection was tested.
		/// </summary>
		/// <value><c>true</c> if [last kwls test result]; otherwise, <c>false</c>.</value>
		public bool LastKwlsTestResult
		{
			get { return _lastKwlsTestResult; }
			set { _lastKwlsTestResult = value; OnPropertyChanged("LastKwlsTestResult"); }
		}

		private BusyIndicatorState _busyState;
		/// <summary>
		/// Gets or sets the state of the indicators which roll over the entire application while a 
		/// long process is going on.
		/// </summary>
		/// <value>The state of the busy.</value>
		public BusyIndicatorState BusyState
		{
			get { return _busyState; }
			set { _busyState = value; OnPropertyChanged("BusyState"); }
		}

		#region General Page Properties

		private string szKwShell = Globals.GetInstallDir() + "DormeRo Client.exe -Shell -LogOffExit";

		#endregion

		#region Visibility Properties

		private bool _isMediaCaptureOptionsVisible;

		/// <summary>Gets or sets a value indicating whether the media capture options are visible.</summary>
		/// <value><c>true</c> if the media capture options are visible; otherwise, <c>false</c>.</value>
		public bool IsMediaCaptureOptionsVisible
		{
			get { return _isMediaCaptureOptionsVisible; }
			set { _isMediaCaptureOptionsVisible = value; OnPropertyChanged("IsMediaCaptureOptionsVisible"); }
		}

		private bool _isDriveBrowserOptionsVisible;

		/// <summary>Gets or sets a value indicating whether the drive browser options are visible.</summary>
		/// <value><c>true</c> if the drive browser options are visible; otherwise, <c>false</c>.</value>
		public bool IsDriveBrowserOptionsVisible
		{
			get { return _isDriveBrowserOptionsVisible; }
			set { _isDriveBrowserOptionsVisible = value; OnPropertyChanged("IsDriveBrowserOptionsVisible"); }
		}

		private bool _isDriveBrowserRootPathEditorVisible;

		/// <summary>Gets or sets a value indicating whether the drive browser root path editor is visible.</summary>
		/// <value><c>true</c> if the drive browser root path editor is visible; otherwise, <c>false</c>.</value>
		public bool IsDriveBrowserRootPathEditorVisible
		{
			get { return _isDriveBrowserRootPathEditorVisible; }
			set { _isDriveBrowserRootPathEditorVisible = value; OnPropertyChanged("IsDriveBrowserRootPathEditorVisible"); }
		}

		private bool _isVideoConfControlsSelectorVisible;

		/// <summary>Gets or sets a value indicating whether the video conferencing controls selector is visible.</summary>
		/// <value><c>true</c> if the video conferencing controls selector is visible; otherwise, <c>false</c>.</value>
		public bool IsVideoConfControlsSelectorVisible
		{
			get { return _isVideoConfControlsSelectorVisible; }
			set { _isVideoConfControlsSelectorVisible = value; OnPropertyChanged("IsVideoConfControlsSelectorVisible"); }
		}

		private bool _isVKLanguageSelectorVisible;

		/// <summary>Gets or sets a value indicating whether the virtual keyboard language selector is visible.</summary>
		/// <value><c>true</c> if the virtual keyboard language selector is visible; otherwise, <c>false</c>.</value>
		public bool IsVKLanguageSelectorVisible
		{
			get { return _isVKLanguageSelectorVisible; }
			set { _isVKLanguageSelectorVisible = value; OnPropertyChanged("IsVKLanguageSelectorVisible"); }
		}

		private bool _isBasicAuthListVisible;

		/// <summary>Gets or sets a value indicating whether the Basic Auth list is visible.</summary>
		/// <value><c>true</c> if the Basic Auth list is visible; otherwise, <c>false</c>.</value>
		public bool IsBasicAuthListVisible
		{
			get { return _isBasicAuthListVisible; }
			set { _isBasicAuthListVisible = value; OnPropertyChanged("IsBasicAuthListVisible"); }
		}

		private bool _isBasicAuthDetailsVisible;

		/// <summary>Gets or sets a value indicating whether the Basic Auth details are visible.</summary>
		/// <value><c>true</c> if the Basic Auth details are visible; otherwise, <c>false</c>.</value>
		public bool IsBasicAuthDetailsVisible
		{
			get { return _isBasicAuthDetailsVisible; }
			set { _isBasicAuthDetailsVisible = value; OnPropertyChanged("IsBasicAuthDetailsVisible"); }
		}

		private bool _isAutoStartAppsDetailsVisible;

		/// <summary>Gets or sets a value indicating whether the auto start apps details are visible.</summary>
		/// <value><c>true</c> if the auto start apps details are visible; otherwise, <c>false</c>.</value>
		public bool IsAutoStartAppsDetailsVisible
		{
			get { return _isAutoStartAppsDetailsVisible; }
			set { _isAutoStartAppsDetailsVisible = value; OnPropertyChanged("IsAutoStartAppsDetailsVisible"); }
		}

		#endregion

		#region Fields

		private bool _isExportDialogVisible;
		private bool _isNewToolbarPromptVisible;
		private bool _isEditDeviceVisible;
		private KioSettings.Devices.Device _selectedDevice;

		private string _windowsAutoLogonDomainWithUser;

		private WindowsSystemSpecificSettings _WindowsSystemSettings;

		private System.Windows.Media.Brush _lastAutoLoginTestResultBrush;

		private string _lastAutoLoginTestResult = string.Empty;

		private System.Windows.Media.Brush _lastChangeUserSettingTestResultBrush;

		private string _lastChangeUserSettingTestResult = string.Empty;

		private bool _isChangeUserSettingsDialogVisible;

		private WindowsUserSpecificSettings _currentUserSettings;

		private WindowsShellTypes _windowsShellType;

		private bool _userSpecificSettingsRunAtLogin = false;

		private string _changeUserSpecificSettingsUserWithDomain = string.Empty;

		private string _changeUserSpecificSettingsPassword = string.Empty;

		private string _userSpecificSettingsCustomShellPath = string.Empty;

		private string _PasscodeEntered = string.Empty;
		private string _PasscodeConfirm = string.Empty;
		private string _PasscodeInUseByDesc = string.Empty;

		private bool _isEditToolbarCtlVisible;
		private bool _isToolbarBodyStylesEditorVisible;
		private bool _isAboutDormeRoVisible;
		private bool _isExitHandlerEditorVisible;
		private bool _IsLicServClientCertVisible;
		private bool _IsKWSAdvSettingsVisible;
		private bool _IsMessageDialogStyleEditorVisible;
		private bool _IsTabStylesVisible;
		private bool _IsDownloadRulesVisible;
		private bool _IsDownloadRuleEditorVisible;
		private bool _isACLRestrictionDialogVisible;
		private bool _isProtocolACLVisible;
		private bool _isPopupACLVisible;
		private bool _isBrowsingACLVisible;
		private bool _isScriptingACLVisible;
		private bool _isDeviceACLVisible;
		private bool _isEditToolbarControlPanelVisible;

		private bool _isCustomTimeoutsVisible;

		private bool _isAddinPropertyPageVisible;

		private bool _isAddinFullWidthVisible;

		private BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI.IConfigUIAddin _selectedAddin;

		private KioSettings.UserSession.AttractDisplay _selectedAttractDisplay;

		private KioSettings.KioWareServer.Heartbeats.EventLogMonitor _selectedEventLogMonitor;

		private bool _IsEventLogMonitorEditorVisible;

		private KioSettings.Security.ExitHandler _selectedExitHandler;

		private bool _isCurrentHandlerNew;

		// the contents of the current exit handler dialog (quick or user password type)
		public ExitHandlerPasswordState _currentExitHandlerDialogState;

		private KioSettings.UserInterface.DriveBrowserSettings.RootPath _selectedDriveBrowserRootPath;

		private KeyValuePair<string, string> _selectedVKAddLanguage;

		private KioSettings.Communication.BrironoCF.ControlType _selectedVideoConfAddControl;

		private KioSettings.Communication.BrironoCF.ControlType _selectedVideoConfControl;

		private KioSettings.UserInterface.HtmlVKSettings.LangSetting _selectedVKLanguage;

		private KioSettings.General.AutoStartProcess _selectedAutoStartProcess;

		private KioSettings.Security.BasicAuthEntry _selectedBasicAuthEntry;

		private KioSettings.Browser.DownloadManager.DownloadRule _selectedDownloadRule;

		private ToolbarControl _selectedToolbarControl;

		private DockedUIElement _selectedDockedUIElement;

		private bool _isAdditionalDisplaysVisible;

		private bool _isScheduledTaskEditorVisible;

		private ScheduledTask _selectedScheduledTaskItem;

		private bool _isEditManagedDialogCtlVisible;

		private KioSettings.Security.HandledDialog _selectedManagedDialogItem;

		private KioSettings.Security.HandledDialog.ChildControl _selectedManagedDialogItemChild;

		private object[] _DockedUIElementControlTypeValues;

		private KioSettings.UserSession.AttractDisplay.AttractScreen.ExitActions _selectedExitAction;

		private object _selectedDomainItem = null;

		private object _selectedPageItem = null;

		private KioSettings.UserSession.AttractDisplay.AttractScreen _selectedAttractScreenItem;

		object[] _ToolbarButtonActionValues;

		object[] _ToolbarIndicatorActionValues;

		#endregion

		#region Command Fields

		private RelayCommand _testKWLSConnectionCommand;
		private RelayCommand _openDebuggerPortCommand;
		private RelayCommand<CancelEventArgs> _windowClosing;
		private RelayCommand<EventArgs> _windowDeactivated;
		private RelayCommand _openUserDataCommand;
		private RelayCommand _addExitHandlerCommand;
		private RelayCommand _removeExitHandlerCommand;
		private RelayCommand _addPageCommand;
		private RelayCommand _deletePageCommand;
		private RelayCommand _addDomainCommand;
		private RelayCommand _deleteDomainCommand;
		private RelayCommand _addAttractDisplayCommand;
		private RelayCommand _openAttractLooperDirCommand;
		private RelayCommand _downloadChipDNASupportFilesCommand;
		private RelayCommand _addAttractScreenCommand;
		private RelayCommand _changeAttractScreenModeCommand;
		private RelayCommand _removeAttractScreenCommand;
		private RelayCommand _toggleProtocolACLVisibleCommand;
		private RelayCommand _toggleACLVisibleCommand;
		private RelayCommand _toggleCustomTimeoutsVisibleCommand;
		private RelayCommand _addCustomTimeoutCommand;
		private RelayCommand _removeCustomTimeoutCommand;
		private RelayCommand _addNewProtocolACLEntryCommand;
		private RelayCommand _removeProtocolACLEntryCommand;
		private RelayCommand _browsingACLDomainChangedCommand;

		#endregion

		#region Constructors / Decons

		/// <summary>
		/// The order matters here. Settings are read from the default JSON file when it exists, and
		/// fresh defaults are used otherwise. Dirty is cleared last, so the property setters above
		/// do not leave the model marked as changed. Add-ins are not loaded here but when the first
		/// external command arrives.
		/// </summary>
		public MainViewModel(IMainViewCallbacks mainViewCallbacks)
		{
			if (mainViewCallbacks == null)
				throw new ArgumentNullException("mainViewCallbacks");

			ViewCallbacks = mainViewCallbacks;

			ChromeInstallPath = ConfigToolUtils.GetChromeInstallPath();

            var settingsPath = Globals.DefaultSettingsPath;

            Settings = File.Exists(settingsPath) ? KioSettings.FromJSONFile(settingsPath) : new KioSettings();
        
            WindowsSystemSettings = new WindowsSystemSpecificSettings();
			_windowsAutoLogonDomainWithUser = GetCurrentWindowsLogin();

			BusyState = new BusyIndicatorState().InitByPercent(0);
			
			Dirty = false;

            // The handlers are attached only after the state is ready, because either event may
            // save or import at once.
            GlobalEvents.ExternalCommandReceived += this.GlobalEvents_ExternalCommandReceived;
            GlobalEvents.WindowsSessionEnding += this.GlobalEvents_WindowsSessionEnding;
        }

		/// <summary>
		/// Add-ins are loaded and then asked to read the current settings. Both calls need Settings
		/// and BusyState, so this must run after the constructor has set them.
		/// </summary>
		private void initAddinManager()
		{
			HostCallbacks = new CTHostUICallbacks(ViewCallbacks, BusyState);
			addinManager = new AddinManager(HostCallbacks);

			// Load Addins
			addinManager.Load();            
            addinManager.RaiseLoadSettings();
		}

        /// <summary>
        /// Pending changes are saved, or the user is asked when auto-save is off, before the window
        /// is closed for the session end.
        /// </summary>
        private void GlobalEvents_WindowsSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            DoAutoSave(GlobalEvents.AutoSaveReason.SessionEnding);

            ViewCallbacks.Close(); 
        }

        private void GlobalEvents_ExternalCommandReceived(object sender, GlobalEvents.ExternalCommandReceivedArgs e)
        {
            var args = new CommandLineArgs(e.Args);
            if (!string.IsNullOrWhiteSpace(args.ImportPath))
            {
                Action showImportPrompt = () =>
                    {
                        // A first instance started with a WaitPID imports without asking. In every
                        // other case the user must confirm, and No is the default button. When the
                        // first instance declines, add-ins are still loaded, because that instance
                        // has not loaded them yet.
                        if ((e.IsFirstInstance && args.WaitPID != null) ||
                            ViewCallbacks.MessageBox("Would you like to import the package located at:\r\n" + args.ImportPath,
                                "Import Package?",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question,
                                MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            // On the first instance this call is passed true. Add-in loading is
                            // then expected to follow from the import path instead of from the
                            // else branch below.
                            ImportSettings(args.ImportPath, e.IsFirstInstance);
                        }
                        else if (e.IsFirstInstance)
                        {
                            initAddinManager();
                        }
                    };

                // With no dispatcher object, the prompt runs at once on the calling thread. With
                // one, it is queued at Loaded priority, so it shows only after the window has
                // finished loading.
                var dispatcher = Globals.MainThreadSyncObject as DispatcherObject;
                if (dispatcher == null)
                {
                    //We need to synchronously show this prompt to ensure that the second window is prevented from being shown
                    //(the argument given to imports from explorer isn't the same as the general case, since we won't copy the file
                    //the second time and we need to resolve the window ourselves).
                    showImportPrompt();
                }
                else
                {
                    dispatcher.Dispatcher.InvokeAsync(showImportPrompt, DispatcherPriority.Loaded);
                }
            }
            else if (e.IsFirstInstance)
            {
                this.initAddinManager();
            }
        }

        /// <summary>
        /// The method is synchronized on this instance. A session-ending event and a close or
        /// deactivation cannot then interleave prompts or writes to the same files.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DoAutoSave(GlobalEvents.AutoSaveReason reason)
        {
            // Listeners see the stores and the reason before any decision is made. They see them
            // even on a deactivation that then saves nothing.
            GlobalEvents.OnBeforeAutoSave(this.Settings, this.ConfigSettings, this.MachineConfig, reason, this);

            // A deactivation saves only while auto-save is on, and it then shares the close path
            // through goto. Closing and session end always run the save path. Any other reason
            // throws, so a new AutoSaveReason value must get a case here.
            switch (reason)
            {
                case GlobalEvents.AutoSaveReason.Deactivated:
                    if (!ConfigSettings.DisableAutoSave)
                        goto case GlobalEvents.AutoSaveReason.Closed;
                    break;
                case GlobalEvents.AutoSaveReason.Closed:
                case GlobalEvents.AutoSaveReason.SessionEnding:

                    // Add-ins push their values into the settings first, so that the Dirty checks
                    // below include add-in changes. The manager is null until initAddinManager has
                    // run.
                    if (this.addinManager != null)
                    {
                        this.addinManager.RaiseSaveSettings();
                    }

                    bool? shouldSave = null;

                    //// Write settings to default json file
                    if (this.Settings.Dirty)
                    {
                        shouldSave = this.ConfirmSave();
                        if (shouldSave == true)
                        {
                            this.Settings.ToJSONFile(Globals.DefaultSettingsPath, true);
                        }
                    }

                    //// Write config settings to disk
                    if (this.ConfigSettings.Dirty
                        && (shouldSave == true || (!shouldSave.HasValue && (shouldSave = this.ConfirmSave()) == true)))
                    {
                        this.ConfigSettings.ToDisk();
                    }

                    //// Write machine config to disk
                    if (this.MachineConfig.Dirty
                        && (shouldSave == true || (!shouldSave.HasValue && (shouldSave = this.ConfirmSave()) == true)))
                    {
                        this.MachineConfig.ToDisk();
                    }

                    // Dirty is cleared only when a save was agreed. When nothing was dirty,
                    // shouldSave stays null and Dirty is left as it was. It is also left as it was
                    // when the user declined.
                    if (shouldSave == true)
                    {
                        this.Dirty = false;
                    }
                    break;
                default:
                    throw new ArgumentException(string.Format("Unrecognized auto-save reason '{0}'.", reason), "reason");
            }
        }

        /// <summary>
        /// With auto-save on, this returns true without showing a prompt. Only when auto-save is
        /// disabled is the user asked, and Yes is the default button.
        /// </summary>
        private bool ConfirmSave()
        {
            if (!ConfigSettings.DisableAutoSave)
                return true;

            return
                MessageBoxResult.Yes == ViewCallbacks.MessageBox("Would you like to save your settings before exiting?",
                    "Would you like to save?", 
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question, 
                    MessageBoxResult.Yes);
        }

		/// <summary>
		/// The method is synchronized, so concurrent imports do not update the jump list at the
		/// same time.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void AddRecentPackageToJumpList(string packagePath)
		{
			// The extension decides the icon. A kwpkg file is a settings package and a kwconfig
			// file is a config file. Any other extension is logged and no entry is added.
			string type = Path.GetExtension(packagePath).TrimStart('.').ToLower();
			
			bool isSettingsPackage;
			switch (type)
			{
				case "kwconfig":
					isSettingsPackage = false;
					break;
				case "kwpkg":
					isSettingsPackage = true;
					break;
				default:
					Log.DiagErr("Invalid file type specified for recent jump task.", null);
					return;
			}

            var task = new JumpTask
            {
                Title = Path.GetFileName(packagePath),
                Description = packagePath,
                WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
            };

            // The jump task starts the helper from the entry assembly's folder and passes the path
            // as /import. Paths with spaces are kept together by the quotes.
            task.ApplicationPath = task.WorkingDirectory + "\\DormeRo_Client_Jump_List_Helper.exe";
            task.Arguments = "/import=\"" + packagePath + "\"";
            task.IconResourcePath = task.WorkingDirectory + "\\Assets\\" + (isSettingsPackage ? "SettingsPackage.ico" : "ConfigSettings.ico");
            task.CustomCategory = "Recent";

            JumpList.AddToRecentCategory(task);
        }
               	
		#endregion

        #region Drag Support

        public virtual void StartDrag(IDragInfo dragInfo)
        {
            var defaultHandler = new DefaultDragHandler();
            defaultHandler.StartDrag(dragInfo);
        }

        public bool CanStartDrag(IDragInfo dragInfo)
        {
            return true;
        }
        
        public virtual void Dropped(IDropInfo dropInfo)
        {
        }
        
        public virtual void DragCancelled()
        {
        }
	
		/// <summary>
		/// Return the value of the given enumerable, conditional on the fact 
		/// that the enumerable is an IList. If the enumerable does, in fact,
		/// implement the IList interface, the method returns that interface and
		/// is used for Drag/Drop.
		/// </summary>
		/// <remarks>
		/// This method is an extension point to allow user of the framework to 
		/// support other types of collections. A custom implementation of IDropTarget 
		/// could invoke this method for default IList processing
		/// </remarks>
		/// <param name="enumerable">The tested enumerable collection.</param>
		/// <returns>The IList implementation, if "enumerable" is an IList. Null otherwise.</returns>
		public IList TryGetList(IEnumerable enumerable)
		{
			// For a collection view, the underlying source list is returned, so that edits reach
			// the bound collection. For a plain enumerable that is not an IList, a new copy is
			// returned. Changes to that copy do not reach the original, and a null input gives
			// null.
			var view = enumerable as ICollectionView;
			if (view != null)
			{
				return view.SourceCollection as IList;
			}

			var list = enumerable as IList;

			if (list == null && enumerable != null)
			{
				list = new List<object>(enumerable.OfType<object>());
			}

			return list;
		}

		/// <summary>
		/// All dragged items are removed from the source first, then inserted in their drag order.
		/// When source and target are the same list, each removal before the insert point moves it
		/// down by one. For example, moving the item at index 1 to insert index 4 removes it, sets
		/// the index to 3, and inserts it there.
		/// </summary>
		private void DoMove(IDropInfo dropInfo)
		{
			// Just doing a move
			int insertIndex = dropInfo.InsertIndex;
			IList destinationList = TryGetList(dropInfo.TargetCollection);

			var data = DefaultDropHandler.ExtractData(dropInfo.Data).OfType<object>();
			IList sourceList = TryGetList(dropInfo.DragInfo.SourceCollection);

			foreach (var o in data)
			{
				// Items not found in the source are skipped on removal but are still inserted into
				// the destination.
				var index = sourceList.IndexOf(o);
				if (index != -1)
				{
					sourceList.RemoveAt(index);

					if (sourceList == destinationList && index < insertIndex)
					{
						// Adjust our target insert location if we've just removing an 
						// item fromthe same collectionbefore the target insert location.
						insertIndex--;
					}
				}
			}

			foreach (var o in data)
			{
				// The index is increased after each insert, so several dropped items keep their
				// relative order.
				destinationList.Insert(insertIndex++, o);
			}
		}

		public void DragOver(IDropInfo dropInfo)
		{
			// A toolbar control dragged into a different collection is handled here as a move with
			// an insert adorner. Drags within one collection fall back to the library's default
			// handler.
			if ((dropInfo.DragInfo.Data is ToolbarControl) && dropInfo.DragInfo.SourceCollection != dropInfo.TargetCollection)
			{
				dropInfo.Effects = DragDropEffects.Move;
				dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
			}
			else
			{
                var defaultHandler = new DefaultDropHandler();
                defaultHandler.DragOver(dropInfo);
			}
		}

		public void Drop(IDropInfo dropInfo)
		{

				// Only moving between templates
			if ((dropInfo.DragInfo.Data is ToolbarControl) && dropInfo.DragInfo.SourceCollection != dropInfo.TargetCollection)
			{
				DoMove(dropInfo);
			}
			else  // Moving an existing panel in the same Wrapper panel
			{
                var defaultHandler = new DefaultDropHandler();
                defaultHandler.Drop(dropInfo);
			}

		}
		#endregion
    }
}
