/*
 * Exposes bindable properties for the configuration tool's main WPF view model, each setter
 * raising PropertyChanged through the base class so bound controls refresh. Most members are
 * dialog visibility flags or the item currently selected in a list, held in private fields. The
 * rest front the shared settings objects (Settings, MachineConfig, ConfigSettings,
 * WindowsSystemSettings) and convert values as they pass: keyboard size units, temperature units,
 * colour types, a two-bit client certificate mode and package option flags. When a value changes
 * that other properties are computed from, the setter also announces those properties. The exit
 * handler members together work out whether the passcode dialog may close.
 */
using  System;
using  System.ComponentModel;
using  System.Runtime.CompilerServices;
using  Microsoft.Win32;
using  WinForms = System.Windows.Forms;
using  System.Windows;
using  System.Windows.Media;
using  System.Linq;
using  System.Xml.Serialization;
using  System.Text;
using  System.Collections.Generic;
using  System.Web;

using  BRIRONO.DormeRo.Client.Platform.Shared;
using static  BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
using static  BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings;
using static  BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security;
using static  BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.KioWareServer.Heartbeats;
using static  BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using static  BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser.DownloadManager;
using static  BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings.LicenseInfo;
using static  BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;
using static  BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface;
using  BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;
using  BRIRONO.DormeRo.Client.Platform.Shared.WindowsSettings;
using static  BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Communication.BrironoCF;
using  Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    partial class MainViewModel : Shared.PropertyNotifyBase, GongSolutions.Wpf.DragDrop.IDragSource, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        #region Exporting

        /// <summary>
        /// Raises the change notification on every assignment, even when the new value equals the
        /// old one, so a binding that sets it again still gets a refresh.
        /// </summary>
        public bool IsExportDialogVisible
        {
            get { return _isExportDialogVisible; }
            set
            {
                _isExportDialogVisible = value;
                OnPropertyChanged(nameof(IsExportDialogVisible));
            }
        }

        /// <summary>
        /// Derived from SelectedExportFile, whose setter announces this property. A path ending in
        /// the package extension string counts as a package, and the view can use this to show the
        /// package options.
        /// </summary>
        public bool IsSelectedFileAPackage
        {
            get { return SelectedExportFile.EndsWith("kwpkg"); }
        }
        /// <summary>
        /// A path that is empty or only whitespace is not valid; the getter of SelectedExportFile
        /// never returns null, so Trim cannot fail here.
        /// </summary>
        public bool IsSelectedFileValid
        {
            get { return SelectedExportFile.Trim().Length > 0; }
        }

        /// <summary>
        /// Persists through ConfigSettings.LastExportPath rather than a field of its own, so the
        /// chosen path is what the export settings remember between uses.
        /// </summary>
        public  string  SelectedExportFile
        {
            get { return ConfigSettings.LastExportPath ?? ""; }
            set {
                // A null assignment is stored as an empty string. This keeps the two derived
                // properties, which call string methods on the path, from seeing null through this
                // setter.
                ConfigSettings.LastExportPath = value ?? "";
                OnPropertyChanged(nameof(SelectedExportFile));
                // Both derived properties read the path, so they are announced with it; without
                // this, bindings on them would keep showing the old result.
                OnPropertyChanged(nameof(IsSelectedFileAPackage));
                OnPropertyChanged(nameof(IsSelectedFileValid));
            }
        }

        #region export package options

        /// <summary>
        /// Reads and writes the IncludeAssets bit of ConfigSettings.LastExportOptions, leaving the
        /// other option bits untouched.
        /// </summary>
        public bool   exportPackageIncludeAssets
        {
            get { return selectedExportPackageOptions.HasFlag(Shared.KioSettings.PackageOptions.IncludeAssets); }
            set {
                // OR sets the bit and AND with the complement clears it. For example, with options
                // IncludeAssets|MergePackage, clearing gives MergePackage alone.
                if (value) ConfigSettings.LastExportOptions |= Shared.KioSettings.PackageOptions.IncludeAssets; else ConfigSettings.LastExportOptions &= ~Shared.KioSettings.PackageOptions.IncludeAssets;
                OnPropertyChanged(nameof(exportPackageIncludeAssets));
                // selectedExportPackageOptions returns the same stored flags, so it is announced
                // as well.
                OnPropertyChanged(nameof(selectedExportPackageOptions));
            }
        }

        /// <summary>
        /// Exposed as the string "True" or "False" rather than a bool, so it can bind to
        /// string-valued controls. The setter turns the text back into the MergePackage bit.
        /// </summary>
        public  string  exportPackageIsMerge
        {
            get { return selectedExportPackageOptions.HasFlag(Shared.KioSettings.PackageOptions.MergePackage).ToString(); }
            set
            {
                // Convert.ToBoolean accepts "True" or "False" in any letter case and turns null
                // into false; any other text throws FormatException before the flags change.
                bool on = Convert.ToBoolean(value);
                if (on) ConfigSettings.LastExportOptions |= Shared.KioSettings.PackageOptions.MergePackage; else ConfigSettings.LastExportOptions &= ~Shared.KioSettings.PackageOptions.MergePackage;
                OnPropertyChanged(nameof(exportPackageIsMerge));
                OnPropertyChanged(nameof(selectedExportPackageOptions));
            }
        }

        /// <summary>
        /// Read-only view of the stored option flags. Both option setters announce it after
        /// changing a bit.
        /// </summary>
        public  Shared.KioSettings.PackageOptions  selectedExportPackageOptions
        {
            get { return ConfigSettings.LastExportOptions; }
        }

        #endregion // export package options

        /// <summary>
        /// Packs two independent switches into one integer: bit 0 is
        /// MachineConfig.kwsClientCert.enabled and bit 1 is
        /// Settings.kwServer.kwsClientCert.enabled. The possible values run from 0 to 3.
        /// </summary>
        public  int     SendClientCertMode
        {
            // For example, with the machine switch on and the server switch off, (0 << 1) | 1
            // gives 1; with both on, (1 << 1) | 1 gives 3.
            get { return (Convert.ToInt32(Settings.kwServer.kwsClientCert.enabled) << 1) | (Convert.ToInt32(MachineConfig.kwsClientCert.enabled)); }
            set {
                // The setter splits the value back into the two switches and ignores higher bits.
                // Assigning 2 turns the machine switch off and the server switch on; assigning 4
                // turns both off.
                MachineConfig.kwsClientCert.enabled = (value & 1) > 0;
                Settings.kwServer.kwsClientCert.enabled = (value & 2) > 0;
                OnPropertyChanged(nameof(SendClientCertMode));
            }
        }
        #endregion

        #region User Interface

        // Height and width units
        public Utils.SizeUnit.UnitType VirtualKeyboardWidthUnits
        {
            get { return Settings.userInterface.vkWidthUnitMeasureType; }
            set
            {
                // The conversion runs only when the unit really changes. Choosing the current unit
                // again leaves the stored width alone instead of converting it a second time.
                if (Settings.userInterface.vkWidthUnitMeasureType != value)
                {
                    // The new unit is stored first. The branches below then rewrite
                    // virtualKeyboardWidth, which still holds the number in the old unit, into the
                    // new one.
                    Settings.userInterface.vkWidthUnitMeasureType = value;
                    // Convert from one to the other
                    if (value == Utils.SizeUnit.UnitType.Percentage)
                    {
                        // Skips the pixel-to-percent conversion when the reported screen width is
                        // not positive, since dividing by it gives no usable percentage; the unit
                        // still changes.
                        if (SystemParameters.PrimaryScreenWidth > 0)
                        {
                            // Pixels become a percentage of the primary screen width, rounded to
                            // two decimals. For example, 960 px on a 1920 px screen gives 50.0.
                            double percentWidth = Math.Round(((double)Settings.userInterface.virtualKeyboardWidth / SystemParameters.PrimaryScreenWidth) * 100.0, 2);
                            if (percentWidth > 100.0) percentWidth = 100.0;
                            // The percentage is kept within 10 to 100. A 150 px keyboard on a 1920
                            // px screen works out to 7.81 and is raised to 10.
                            if (percentWidth < 10.0) percentWidth = 10.0;
                            Settings.userInterface.virtualKeyboardWidth = percentWidth;
                        }

                    }
                    else if (value == Utils.SizeUnit.UnitType.Pixels)
                    {
                        // The percentage becomes pixels of the primary screen width, rounded to a
                        // whole number. For example, 25 percent of 1920 gives 480.
                        double pixWidth = Math.Round(((double)Settings.userInterface.virtualKeyboardWidth / 100.0) * SystemParameters.PrimaryScreenWidth, 0);
                        if (pixWidth > SystemParameters.PrimaryScreenWidth) pixWidth = SystemParameters.PrimaryScreenWidth;
                        // Pixels are capped at the screen width and raised to at least 100. The
                        // floor check comes second, so it wins on a screen narrower than 100 px.
                        if (pixWidth < 100.0) pixWidth = 100.0;
                        Settings.userInterface.virtualKeyboardWidth = pixWidth;
                    }
                    // Only the unit is announced here; the converted keyboard width is not
                    // announced by this setter.
                    OnPropertyChanged(nameof(VirtualKeyboardWidthUnits));
                }
            }
        }
        /// <summary>
        /// Mirrors VirtualKeyboardWidthUnits for the keyboard height, using the primary screen
        /// height and the same limits: 10 to 100 percent, and 100 px up to the screen height.
        /// </summary>
        public Utils.SizeUnit.UnitType VirtualKeyboardHeightUnits
        {
            get { return Settings.userInterface.vkHeightUnitMeasureType; }
            set
            {
                if (Settings.userInterface.vkHeightUnitMeasureType != value)
                {
                    Settings.userInterface.vkHeightUnitMeasureType = value;
                    // Convert from one to the other
                    if (value == Utils.SizeUnit.UnitType.Percentage)
                    {
                        if (SystemParameters.PrimaryScreenHeight > 0)
                        {
                            // For example, 540 px on a 1080 px screen gives 50.0 percent. Despite
                            // the local name, the value is the height.
                            double percentWidth = Math.Round(((double)Settings.userInterface.virtualKeyboardHeight / SystemParameters.PrimaryScreenHeight) * 100.0, 2);
                            if (percentWidth > 100.0) percentWidth = 100.0;
                            if (percentWidth < 10.0) percentWidth = 10.0;
                            Settings.userInterface.virtualKeyboardHeight = percentWidth;
                        }

                    }
                    else if (value == Utils.SizeUnit.UnitType.Pixels)
                    {
                        // For example, 50 percent of 1080 gives 540 px, which is then kept between
                        // 100 and the screen height.
                        double pixWidth = Math.Round(((double)Settings.userInterface.virtualKeyboardHeight / 100.0) * SystemParameters.PrimaryScreenHeight, 0);
                        if (pixWidth > SystemParameters.PrimaryScreenHeight) pixWidth = SystemParameters.PrimaryScreenHeight;
                        if (pixWidth < 100.0) pixWidth = 100.0;
                        Settings.userInterface.virtualKeyboardHeight = pixWidth;
                    }
                    OnPropertyChanged(nameof(VirtualKeyboardHeightUnits));
                }
            }
        }

        #endregion

        #region Toolbar

        /// <summary>
        /// Plain visibility flag; the setter does nothing else.
        /// </summary>
        public  bool    IsNewToolbarPromptVisible
        {
            get { return _isNewToolbarPromptVisible; }
            set
            {
                _isNewToolbarPromptVisible = value;
                OnPropertyChanged(nameof(IsNewToolbarPromptVisible));
            }
        }
        #endregion

        #region ////// ON-SCREEN ACL /////

        #region dialog visibility flags

        /// <summary>
        /// Plain visibility flag for the device editor; the setter does nothing else.
        /// </summary>
        public  bool    IsEditDeviceVisible
        {
            get { return _isEditDeviceVisible; }
            set
            {
                _isEditDeviceVisible = value;
                OnPropertyChanged(nameof(IsEditDeviceVisible));
            }
        }
        #endregion

        #region Device Access Lists

        /// <summary>
        /// Several properties below are computed from the selected device, so the setter announces
        /// all of them and bindings re-read the device type, access list and temperature unit for
        /// the new selection.
        /// </summary>
        public      Shared.KioSettings.Devices.Device    SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                _selectedDevice = value;
                OnPropertyChanged(nameof(SelectedDevice));
                OnPropertyChanged(nameof(SelectedMonitoredDeviceType));
                OnPropertyChanged(nameof(SelectedInputDeviceAccessList));
                OnPropertyChanged(nameof(SelectedWatchportTHTempUnits));
            }
        }

        /// <summary>
        /// Reports None when nothing is selected or the selected device is not a MonitoredDevice.
        /// </summary>
        public  Shared.KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes  SelectedMonitoredDeviceType
        {
            get {
                MonitoredDevice monitoredDevice = SelectedDevice as MonitoredDevice;
                if (monitoredDevice == null) return MonitoredDevice.MonitoredDeviceTypes.None;
                return monitoredDevice.type;
            }
            set
            {
                MonitoredDevice currentMonitoredDevice = SelectedDevice as MonitoredDevice;
                // Nothing happens when the selection is not a monitored device or already has this
                // type, so rebinding the same value does not rebuild the object.
                if ((currentMonitoredDevice == null) || (currentMonitoredDevice.type == value)) return;
                int currentIndex = Settings.devices.deviceList.IndexOf(currentMonitoredDevice);
                // The device must be found in the configured list, because its entry is replaced
                // below. If it is missing, the setter returns before changing anything.
                if (currentIndex < 0) return;
                // The type is written into the current object first, so the JSON produced next
                // carries the new type.
                currentMonitoredDevice.type = value;
                string currentJSON = JsonConvert.SerializeObject(currentMonitoredDevice, Utils.GetJSONSerializerSettings());
                // Round-trips the device through JSON with the shared serializer settings,
                // deserialising as the base Device type, so the entry is rebuilt from its
                // serialized form, new type included. The `as` cast yields null if the result is
                // not a MonitoredDevice.
                MonitoredDevice newMonitoredDevice = JsonConvert.DeserializeObject<Device>(currentJSON, Utils.GetJSONSerializerSettings()) as MonitoredDevice;
                // The rebuilt object replaces the old one at the same position, keeping the list
                // order.
                Settings.devices.deviceList[currentIndex] = newMonitoredDevice;
                SelectedDevice = newMonitoredDevice;    // this will cause "SelectedMonitoredDeviceType" to be changed
                OnPropertyChanged(nameof(SelectedMonitoredDeviceType));
            }
        }

        /// <summary>
        /// Read-only; returns null when no device is selected or the selection is not an
        /// InputDevice. It is announced whenever SelectedDevice changes.
        /// </summary>
        public      KioDeviceUrlACL        SelectedInputDeviceAccessList
        {
            get {
                InputDevice inputDevice = SelectedDevice as InputDevice;
                if (inputDevice == null) return null;
                return inputDevice.accessList;
            }
        }

        /// <summary>
        /// Exposes the temperature unit of the selected temperature/humidity device. It reports
        /// Celsius when the selection is not such a device, and the setter ignores that case.
        /// </summary>
        public  Shared.KioSettings.Devices.WatchportT_H.TempUnit   SelectedWatchportTHTempUnits
        {
            get {
                WatchportT_H tempHumidityDev = SelectedDevice as Shared.KioSettings.Devices.WatchportT_H;
                if (tempHumidityDev == null) return WatchportT_H.TempUnit.Celsius;
                return tempHumidityDev.tempUnit;
            }
            set
            {
                WatchportT_H tempHumidityDev = SelectedDevice as Shared.KioSettings.Devices.WatchportT_H;
                if (tempHumidityDev == null) return;
                // Converting only on a real change keeps the thresholds from being converted twice
                // when the same unit is chosen again.
                if (tempHumidityDev.tempUnit != value)
                {
                    tempHumidityDev.tempUnit = value;
                    // convert the current values to the appropriate unit
                    if (value == WatchportT_H.TempUnit.Celsius)
                    {
                        // The stored minimum and maximum are rewritten in the newly chosen unit,
                        // so the thresholds stay in step with the unit label.
                        tempHumidityDev.minTemp = Utils.ConvertFahrenheitToCelsius(tempHumidityDev.minTemp);
                        tempHumidityDev.maxTemp = Utils.ConvertFahrenheitToCelsius(tempHumidityDev.maxTemp);
                    }
                    else if (value == WatchportT_H.TempUnit.Fahrenheit)
                    {
                        // Same rewrite in the other direction, applied to both thresholds.
                        tempHumidityDev.minTemp = Utils.ConvertCelsiusToFahrenheit(tempHumidityDev.minTemp);
                        tempHumidityDev.maxTemp = Utils.ConvertCelsiusToFahrenheit(tempHumidityDev.maxTemp);
                    }
                    OnPropertyChanged(nameof(SelectedWatchportTHTempUnits));
                }
            }
        }
        #endregion

        #endregion

        #region Windows Timeout Settings for Kiosk Users

        #region Current Windows User

        string  GetCurrentWindowsLogin()
        {
            string strLogin = WindowsSystemSettings.AutoLogonSettings.DefaultDomainName ?? "";
            string strPassword = WindowsSystemSettings.AutoLogonSettings.DefaultUserName ?? "";
            StringBuilder  sb = new StringBuilder(strLogin);
            // The backslash goes in only when both parts are present, so an empty part never
            // leaves a stray separator.
            if ((sb.Length > 0) && (strPassword.Length > 0)) sb.Append(@"\");
            sb.Append(strPassword);
            return sb.ToString();
        }

        /// <summary>
        /// Accepts a combined domain and user string and splits it into the auto-logon settings.
        /// Its getter returns the text last accepted, not a value rebuilt from the settings.
        /// </summary>
        public  string  WindowsAutoLogonDomainWithUser
        {
            get { return _windowsAutoLogonDomainWithUser; }
            set
            {
                string      strDomain = string.Empty;
                string      strUser   = string.Empty;
                // When Utils.ParseDomainUser reports failure, the setter returns at once: the
                // settings and the stored text stay as they were and no change is announced.
                if (!Utils.ParseDomainUser(value.ToString(), null, ref strDomain, ref strUser)) return;
                WindowsSystemSettings.AutoLogonSettings.DefaultDomainName = strDomain;
                WindowsSystemSettings.AutoLogonSettings.DefaultUserName = strUser;
                // The text is stored only after both settings parts are written, so the displayed
                // value matches what was parsed.
                _windowsAutoLogonDomainWithUser = value;
                OnPropertyChanged(nameof(WindowsAutoLogonDomainWithUser));
            }
        }

        #endregion // Current Windows User

        #region Windows System Settings

        /// <summary>
        /// Replacing the whole settings object also announces WindowsAutoLogonDomainWithUser, so
        /// views bound to it re-read it.
        /// </summary>
        public WindowsSystemSpecificSettings WindowsSystemSettings
        {
            get { return _WindowsSystemSettings; }
            set
            {
                _WindowsSystemSettings = value;
                OnPropertyChanged(nameof(WindowsSystemSettings));
                OnPropertyChanged(nameof(WindowsAutoLogonDomainWithUser));

            }
        }

        /// <summary>
        /// Holds the text shown for the last auto-logon test. It is set together with
        /// LastAutoLoginTestResultBrush, which gives the colour for that text.
        /// </summary>
        public  string  LastAutoLoginTestResult
        {
            get { return _lastAutoLoginTestResult; }
            set
            {
                _lastAutoLoginTestResult = value;
                OnPropertyChanged(nameof(LastAutoLoginTestResult));
            }
        }
        public Brush LastAutoLoginTestResultBrush
        {
            get { return _lastAutoLoginTestResultBrush; }
            set
            {
                _lastAutoLoginTestResultBrush = value;
                OnPropertyChanged(nameof(LastAutoLoginTestResultBrush));
            }
        }
        /// <summary>
        /// Text and brush pair for the result of the last user-specific settings change, set like
        /// the auto-logon test result above.
        /// </summary>
        public string LastChangeUserSettingTestResult
        {
            get { return _lastChangeUserSettingTestResult; }
            set
            {
                _lastChangeUserSettingTestResult = value;
                OnPropertyChanged(nameof(LastChangeUserSettingTestResult));
            }
        }
        public Brush LastChangeUserSettingTestResultBrush
        {
            get { return _lastChangeUserSettingTestResultBrush; }
            set
            {
                _lastChangeUserSettingTestResultBrush = value;
                OnPropertyChanged(nameof(LastChangeUserSettingTestResultBrush));
            }
        }
        /// <summary>
        /// Stores the domain-qualified user name entered in the change-user-settings dialog; the
        /// setter does no parsing or validation.
        /// </summary>
        public string ChangeUserSpecificSettingsUserWithDomain
        {
            get { return _changeUserSpecificSettingsUserWithDomain; }
            set
            {
                _changeUserSpecificSettingsUserWithDomain = value;
                OnPropertyChanged(nameof(ChangeUserSpecificSettingsUserWithDomain));
            }
        }

        /// <summary>
        /// Holds the password typed into the same dialog; the setter stores it unchanged and
        /// announces it.
        /// </summary>
        public string ChangeUserSpecificSettingsPassword
        {
            get { return _changeUserSpecificSettingsPassword; }
            set
            {
                _changeUserSpecificSettingsPassword = value;
                OnPropertyChanged(nameof(ChangeUserSpecificSettingsPassword));
            }
        }

        public  bool    IsChangeUserSettingsDialogVisible
        {
            get { return _isChangeUserSettingsDialogVisible; }
            set
            {
                _isChangeUserSettingsDialogVisible = value;
                OnPropertyChanged(nameof(IsChangeUserSettingsDialogVisible));
            }
        }

        /// <summary>
        /// Holds the per-user Windows settings object being edited; the setter replaces the
        /// reference and announces it, nothing more.
        /// </summary>
        public WindowsUserSpecificSettings CurrentUserSettings
        {
            get { return _currentUserSettings; }
            set
            {
                _currentUserSettings = value;
                OnPropertyChanged(nameof(CurrentUserSettings));
            }
        }

        /// <summary>
        /// Shell type selected for the kiosk user; stored and announced with no further checks.
        /// </summary>
        public WindowsShellTypes WindowsShellType
        {
            get { return _windowsShellType; }
            set
            {
                _windowsShellType = value;
                OnPropertyChanged(nameof(WindowsShellType));
            }
        }

        /// <summary>
        /// Run-at-login choice for the user-specific settings; stored and announced with no further
        /// checks.
        /// </summary>
        public bool UserSpecificSettingsRunAtLogin
        {
            get { return _userSpecificSettingsRunAtLogin; }
            set
            {
                _userSpecificSettingsRunAtLogin = value;
                OnPropertyChanged(nameof(UserSpecificSettingsRunAtLogin));
            }
        }

        /// <summary>
        /// Custom shell path entered by the user; the setter does not check that the path exists.
        /// </summary>
        public string UserSpecificSettingsCustomShellPath
        {
            get { return _userSpecificSettingsCustomShellPath; }
            set
            {
                _userSpecificSettingsCustomShellPath = value;
                OnPropertyChanged(nameof(UserSpecificSettingsCustomShellPath));
            }
        }
        #endregion // Windows System Settings
        #endregion

        #region Toolbar Editors

        /// <summary>
        /// Plain visibility flag for the toolbar control editor.
        /// </summary>
        public  bool    IsEditToolbarCtlVisible
        {
            get { return _isEditToolbarCtlVisible; }
            set
            {
                _isEditToolbarCtlVisible = value;
                OnPropertyChanged(nameof(IsEditToolbarCtlVisible));
            }
        }

        #endregion

        #region Notify Message Editors

        /// <summary>
        /// Plain visibility flag for the toolbar body styles editor.
        /// </summary>
        public  bool    IsToolbarBodyStylesEditorVisible
        {
            get { return _isToolbarBodyStylesEditorVisible; }
            set
            {
                _isToolbarBodyStylesEditorVisible = value;
                OnPropertyChanged(nameof(IsToolbarBodyStylesEditorVisible));
            }
        }

        #endregion

        #region Current License Model

        public      Model   CurrentModel
        {
            // Falls back to Model.Lite while MachineConfig or its licenseInfo is null, so bindings
            // can read this before configuration is loaded.
            get { if ((MachineConfig == null) || (MachineConfig.licenseInfo == null)) return Model.Lite; return MachineConfig.licenseInfo.model; }
            set
            {
                // Unlike the getter, the setter needs MachineConfig and licenseInfo to be
                // non-null, or the assignment throws NullReferenceException.
                MachineConfig.licenseInfo.model = value;
                OnPropertyChanged(nameof(CurrentModel));
                OnPropertyChanged(""); // this causes a refresh of all data because we're making it look like this class was newly created
            }
        }

        #endregion // Current License Model

        #region About KioWare

        /// <summary>
        /// Plain visibility flag for the About panel.
        /// </summary>
        public  bool    IsAboutDormeRoVisible
        {
            get { return _isAboutDormeRoVisible; }
            set
            {
                _isAboutDormeRoVisible = value;
                OnPropertyChanged(nameof(IsAboutDormeRoVisible));
            }
        }

        #endregion // About KioWare
        #region Exit Handler Editors

        /// <summary>
        /// Plain visibility flag for the exit handler editor.
        /// </summary>
        public  bool    IsExitHandlerEditorVisible
        {
            get { return _isExitHandlerEditorVisible; }
            set
            {
                _isExitHandlerEditorVisible = value;
                OnPropertyChanged(nameof(IsExitHandlerEditorVisible));
            }
        }

        #endregion

        #region Web Browser Properties

        /// <summary>
        /// Plain visibility flag for the licence server client certificate section.
        /// </summary>
        public  bool    IsLicServClientCertVisible
        {
            get { return _IsLicServClientCertVisible; }
            set
            {
                _IsLicServClientCertVisible = value;
                OnPropertyChanged(nameof(IsLicServClientCertVisible));
            }
        }

        /// <summary>
        /// Plain visibility flag for the advanced server settings section.
        /// </summary>
        public  bool    IsKWSAdvSettingsVisible
        {
            get { return _IsKWSAdvSettingsVisible; }
            set
            {
                _IsKWSAdvSettingsVisible = value;
                OnPropertyChanged(nameof(IsKWSAdvSettingsVisible));
            }
        }

        #endregion

        #region UserInterface

        /// <summary>
        /// Visibility flag for the message dialog style editor; the setter only stores the value
        /// and announces it.
        /// </summary>
        public  bool    IsMessageDialogStyleEditorVisible
        {
            get { return _IsMessageDialogStyleEditorVisible; }
            set
            {
                _IsMessageDialogStyleEditorVisible = value;
                OnPropertyChanged(nameof(IsMessageDialogStyleEditorVisible));
            }
        }

        /// <summary>
        /// Visibility flag for the tab styles editor; the setter only stores the value and
        /// announces it.
        /// </summary>
        public  bool    IsTabStylesVisible
        {
            get { return _IsTabStylesVisible; }
            set
            {
                _IsTabStylesVisible = value;
                OnPropertyChanged(nameof(IsTabStylesVisible));
            }
        }

        #endregion

        #region Download Manager

        /// <summary>
        /// Visibility flag for the download rules list.
        /// </summary>
        public  bool    IsDownloadRulesVisible
        {
            get { return _IsDownloadRulesVisible; }
            set
            {
                _IsDownloadRulesVisible = value;
                OnPropertyChanged(nameof(IsDownloadRulesVisible));
            }
        }

        /// <summary>
        /// Visibility flag for the download rule editor, separate from the rules list flag, so each
        /// can be shown or hidden on its own.
        /// </summary>
        public  bool    IsDownloadRuleEditorVisible
        {
            get { return _IsDownloadRuleEditorVisible; }
            set
            {
                _IsDownloadRuleEditorVisible = value;
                OnPropertyChanged(nameof(IsDownloadRuleEditorVisible));
            }
        }

        #endregion

        #region ACL restriction Editors

        /// <summary>
        /// Plain visibility flag for the ACL restriction dialog.
        /// </summary>
        public  bool    IsACLRestrictionDialogVisible
        {
            get { return _isACLRestrictionDialogVisible; }
            set
            {
                _isACLRestrictionDialogVisible = value;
                OnPropertyChanged(nameof(IsACLRestrictionDialogVisible));
            }
        }
		#endregion

		#region ACL Editors

		/// <summary>
		/// Each ACL editor has its own flag, so this property and the four below can each be shown
		/// or hidden independently.
		/// </summary>
		public  bool    IsProtocolACLVisible
        {
            get { return _isProtocolACLVisible; }
            set
            {
                _isProtocolACLVisible = value;
                OnPropertyChanged(nameof(IsProtocolACLVisible));
            }
        }

        public  bool    IsPopupACLVisible
        {
            get { return _isPopupACLVisible; }
            set
            {
                _isPopupACLVisible = value;
                OnPropertyChanged(nameof(IsPopupACLVisible));
            }
        }

        public  bool    IsBrowsingACLVisible
        {
            get { return _isBrowsingACLVisible; }
            set
            {
                _isBrowsingACLVisible = value;
                OnPropertyChanged(nameof(IsBrowsingACLVisible));
            }
        }

        public  bool    IsScriptingACLVisible
        {
            get { return _isScriptingACLVisible; }
            set
            {
                _isScriptingACLVisible = value;
                OnPropertyChanged(nameof(IsScriptingACLVisible));
            }
        }

        /// <summary>
        /// Visibility flag for the device ACL editor; whatever the editor shows is read from
        /// SelectedInputDeviceAccessList.
        /// </summary>
        public  bool    IsDeviceACLVisible
        {
            get { return _isDeviceACLVisible; }
            set
            {
                _isDeviceACLVisible = value;
                OnPropertyChanged(nameof(IsDeviceACLVisible));
            }
        }

        #endregion

        #region toolbar control panel

        /// <summary>
        /// Plain visibility flag for the toolbar control panel editor.
        /// </summary>
        public  bool    IsEditToolbarControlPanelVisible
        {
            get { return _isEditToolbarControlPanelVisible; }
            set
            {
                _isEditToolbarControlPanelVisible = value;
                OnPropertyChanged(nameof(IsEditToolbarControlPanelVisible));
            }
        }

        #endregion

        #region kws timeout settings

        /// <summary>
        /// Plain visibility flag for the custom timeouts section.
        /// </summary>
        public  bool    IsCustomTimeoutsVisible
        {
            get { return _isCustomTimeoutsVisible; }
            set
            {
                _isCustomTimeoutsVisible = value;
                OnPropertyChanged(nameof(IsCustomTimeoutsVisible));
            }
        }

        #endregion
        #region Addins

        /// <summary>
        /// Two flags cover the two ways an addin's page can be shown, a property page and a
        /// full-width layout; setting one leaves the other unchanged.
        /// </summary>
        public  bool    IsAddinPropertyPageVisible
        {
            get { return _isAddinPropertyPageVisible; }
            set
            {
                _isAddinPropertyPageVisible = value;
                OnPropertyChanged(nameof(IsAddinPropertyPageVisible));
            }
        }
        public  bool    IsAddinFullWidthVisible
        {
            get { return _isAddinFullWidthVisible; }
            set
            {
                _isAddinFullWidthVisible = value;
                OnPropertyChanged(nameof(IsAddinFullWidthVisible));
            }
        }

        /// <summary>
        /// The addin whose configuration UI is active. The setter announces only this property and
        /// does not touch the visibility flags above.
        /// </summary>
        public  IConfigUIAddin  SelectedAddin
        {
            get { return _selectedAddin; }
            set
            {
                _selectedAddin = value;
                OnPropertyChanged(nameof(SelectedAddin));
            }
        }
        #endregion
        #region Attract Mode

        /// <summary>
        /// Currently selected attract display; the setter stores it and announces it, nothing more.
        /// </summary>
        public  AttractDisplay  SelectedAttractDisplay
        {
            get { return _selectedAttractDisplay; }
            set
            {
                _selectedAttractDisplay = value;
                OnPropertyChanged(nameof(SelectedAttractDisplay));
            }
        }

        #endregion

        #region Event Log Monitors

        /// <summary>
        /// Selected event log monitor, paired with the editor visibility flag below.
        /// </summary>
        public  EventLogMonitor SelectedEventLogMonitor
        {
            get { return _selectedEventLogMonitor; }
            set
            {
                _selectedEventLogMonitor = value;
                OnPropertyChanged(nameof(SelectedEventLogMonitor));
            }
        }

        public  bool    IsEventLogMonitorEditorVisible
        {
            get { return _IsEventLogMonitorEditorVisible; }
            set
            {
                _IsEventLogMonitorEditorVisible = value;
                OnPropertyChanged(nameof(IsEventLogMonitorEditorVisible));
            }
        }
        #endregion // Event Log Monitors

        #region ExitHandlers

        /// <summary>
        /// Also announces SelectedExitHanderRequiresPasscode, because that property reads the newly
        /// selected handler.
        /// </summary>
        public  ExitHandler SelectedExitHandler
        {
            get { return _selectedExitHandler; }
            set
            {
                _selectedExitHandler = value;
                OnPropertyChanged(nameof(SelectedExitHandler));
                // CurrentExitHandlerDialogState is not announced here, so bindings on it refresh
                // only when one of the passcode-related properties changes.
                OnPropertyChanged(nameof(SelectedExitHanderRequiresPasscode));
            }
        }

        /// <summary>
        /// Whether the handler being edited is new. A new handler that needs a passcode may not
        /// keep an empty one, which CurrentExitHandlerDialogState checks.
        /// </summary>
        public  bool    IsCurrentHandlerNew
        {
            get { return _isCurrentHandlerNew; }
            set
            {
                _isCurrentHandlerNew = value;
                OnPropertyChanged(nameof(IsCurrentHandlerNew));
                OnPropertyChanged(nameof(CurrentExitHandlerDialogState));
                OnPropertyChanged(nameof(ExitHandlerCanClose));
            }
        }

        /// <summary>
        /// Each edit to the passcode re-announces the dialog state, the close permission and the
        /// character check, so the dialog re-validates on every change.
        /// </summary>
        public  string  PasscodeEntered
        {
            get { return _PasscodeEntered; }
            set
            {
                _PasscodeEntered = value;
                OnPropertyChanged(nameof(PasscodeEntered));
                OnPropertyChanged(nameof(CurrentExitHandlerDialogState));
                OnPropertyChanged(nameof(ExitHandlerCanClose));
                OnPropertyChanged(nameof(ExitHandlerHasNonEnglishChars));
            }
        }

        /// <summary>
        /// Confirmation text for the passcode; changes re-announce the dialog state and the close
        /// permission, but not the character check, which reads only PasscodeEntered.
        /// </summary>
        public  string  PasscodeConfirm
        {
            get { return _PasscodeConfirm; }
            set
            {
                _PasscodeConfirm = value;
                OnPropertyChanged(nameof(PasscodeConfirm));
                OnPropertyChanged(nameof(CurrentExitHandlerDialogState));
                OnPropertyChanged(nameof(ExitHandlerCanClose));
            }
        }

        /// <summary>
        /// Reports false while no handler is selected. The setter writes to SelectedExitHandler
        /// directly, so it throws NullReferenceException when nothing is selected.
        /// </summary>
        public  bool    SelectedExitHanderRequiresPasscode
        {
            get { if (SelectedExitHandler == null) return false; return SelectedExitHandler.requirePasscode; }
            set
            {
                SelectedExitHandler.requirePasscode = value;
                OnPropertyChanged(nameof(SelectedExitHanderRequiresPasscode));
                OnPropertyChanged(nameof(CurrentExitHandlerDialogState));
                OnPropertyChanged(nameof(ExitHandlerCanClose));
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins: no passcode needed, missing
        /// passcode, mismatch, then passcode already in use. Reading it can also set
        /// PasscodeInUseByDesc as a side effect.
        /// </summary>
        public  ExitHandlerPasswordState CurrentExitHandlerDialogState
        {
            get {
                // Without a selected handler, or with one that needs no passcode, the dialog may
                // always close.
                if (SelectedExitHandler == null) return ExitHandlerPasswordState.CanClose;
                if (!SelectedExitHandler.requirePasscode) return ExitHandlerPasswordState.CanClose;
                // A new handler needing a passcode must have one typed; existing handlers may
                // leave both fields empty. The Length checks here and below expect both passcode
                // strings to be non-null.
                if (IsCurrentHandlerNew && (PasscodeEntered.Length == 0)) return ExitHandlerPasswordState.PasswordEmptyButRequired;
                if (PasscodeEntered.Length > 0 || PasscodeConfirm.Length > 0)
                {
                    // at least one of them has something in it
                    if (String.Compare(PasscodeEntered, PasscodeConfirm) != 0)
                    {
                        // Reached when either field has text and the two differ. String.Compare
                        // here is case-sensitive, so "1234" against "1243", or "abc" against
                        // "ABC", counts as a mismatch.
                        return ExitHandlerPasswordState.PasswordsMismatched;
                    }
                }
                // if we get here, the password is OK
                // check to see if the password is in use by another ExitHandler
                ExitHandler exitHandlerWithCode = Settings.security.PassCodeInUse(PasscodeEntered);
                // Settings.security.PassCodeInUse is asked with the entered text, including an
                // empty one for an existing handler left unchanged; a non-null result means some
                // handler already has it.
                if (exitHandlerWithCode != null)
                {
                    // it is in use
                    // see if it is this exit handler
                    if (exitHandlerWithCode.Equals(SelectedExitHandler))
                    {
                        // When the match is the handler being edited, the message says the code is
                        // unchanged, but the state is still PassCodeInUse, so the dialog cannot
                        // close.
                        PasscodeInUseByDesc = "The passcode that you have entered is the same one already set for this entry.";
                    }
                    else
                    {
                        // For a different handler, the message names it by its userDesc on a
                        // second line.
                        PasscodeInUseByDesc = $"This code is already in use by:\n{exitHandlerWithCode.userDesc}";
                    }
                    return ExitHandlerPasswordState.PassCodeInUse;
                }

                // everthing is initialized correctly
                return ExitHandlerPasswordState.CanClose;
            }
        }

        /// <summary>
        /// Message describing the passcode conflict. CurrentExitHandlerDialogState's getter writes
        /// it, so it refreshes whenever that state is evaluated.
        /// </summary>
        public  string  PasscodeInUseByDesc
        {
            get { return _PasscodeInUseByDesc; }
            set
            {
                _PasscodeInUseByDesc = value;
                OnPropertyChanged(nameof(PasscodeInUseByDesc));
            }
        }

        public  bool ExitHandlerHasNonEnglishChars
        {
            // Flags any character below 32 or above 127. "12é4" is flagged (é is 233), as is a tab
            // (9); plain digits and letters are not.
            get { string s = PasscodeEntered; foreach (char c in s) if (c < 32 || c > 127) return true; return false; }
        }

        /// <summary>
        /// True only in the CanClose state, so it gives the dialog a single bool for its close
        /// action.
        /// </summary>
        public  bool ExitHandlerCanClose
        {
            get { return CurrentExitHandlerDialogState == ExitHandlerPasswordState.CanClose; }
        }

        #endregion // ExitHandlers

        #region Remote Drive Browser

        /// <summary>
        /// Selected root path for the remote drive browser; stored and announced with no checks.
        /// </summary>
        public  DriveBrowserSettings.RootPath    SelectedDriveBrowserRootPath
        {
            get { return _selectedDriveBrowserRootPath; }
            set
            {
                _selectedDriveBrowserRootPath = value;
                OnPropertyChanged(nameof(SelectedDriveBrowserRootPath));
            }
        }

        #endregion // Remote Drive Browser

        #region Virtual Keyboard

        /// <summary>
        /// Language pair chosen for adding to the virtual keyboard. A KeyValuePair is a struct, so
        /// the default selection is a pair with null key and value.
        /// </summary>
        public KeyValuePair<string, string> SelectedVKAddLanguage
        {
            get { return  _selectedVKAddLanguage; }
            set
            {
                _selectedVKAddLanguage = value;
                OnPropertyChanged(nameof(SelectedVKAddLanguage));
            }
        }

        #endregion // Virtual Keyboard

        #region Image Quality Feature
        /// <summary>
        /// Two separate selections: the control type chosen to add, and the control type selected
        /// among those already configured.
        /// </summary>
        public ControlType SelectedVideoConfAddControl
        {
            get { return _selectedVideoConfAddControl; }
            set
            {
                _selectedVideoConfAddControl = value;
                OnPropertyChanged(nameof(SelectedVideoConfAddControl));
            }
        }

        public ControlType SelectedVideoConfControl
        {
            get { return _selectedVideoConfControl; }
            set
            {
                _selectedVideoConfControl = value;
                OnPropertyChanged(nameof(SelectedVideoConfControl));
            }
        }
        #endregion

        #region VK Keyboards

        /// <summary>
        /// Selected virtual keyboard language setting; stored and announced with no checks.
        /// </summary>
        public  HtmlVKSettings.LangSetting      SelectedVKLanguage
        {
            get { return _selectedVKLanguage; }
            set
            {
                _selectedVKLanguage = value;
                OnPropertyChanged(nameof(SelectedVKLanguage));
            }
        }

        #endregion

        #region General - Auto Start Process

        /// <summary>
        /// Selected auto-start process entry; the setter stores it and announces it, nothing more.
        /// </summary>
        public  Shared.KioSettings.General.AutoStartProcess    SelectedAutoStartProcess
        {
            get { return _selectedAutoStartProcess; }
            set { _selectedAutoStartProcess = value; OnPropertyChanged(nameof(SelectedAutoStartProcess)); }
        }

        #endregion

        #region Security

        /// <summary>
        /// Selected basic authentication entry; stored and announced with no checks.
        /// </summary>
        public  BasicAuthEntry  SelectedBasicAuthEntry    // Basic Security
        {
            get { return _selectedBasicAuthEntry; }
            set { _selectedBasicAuthEntry = value; OnPropertyChanged(nameof(SelectedBasicAuthEntry)); }
        }
        #endregion

        #region Browser - Downloads

        /// <summary>
        /// Selected download rule, edited through the download rule editor whose flag is defined
        /// above.
        /// </summary>
        public  DownloadRule    SelectedDownloadRule
        {
            get { return _selectedDownloadRule; }
            set { _selectedDownloadRule = value; OnPropertyChanged(nameof(SelectedDownloadRule)); }
        }

        #endregion

        #region SelectedToolbarControl

        /// <summary>
        /// Selected toolbar control; stored and announced with no checks.
        /// </summary>
        public  ToolbarControl      SelectedToolbarControl
        {
            get { return _selectedToolbarControl; }
            set { _selectedToolbarControl = value; OnPropertyChanged(nameof(SelectedToolbarControl)); }
        }

        #endregion

        #region SelectedClearingArea

        public  DockedUIElement     SelectedDockedUIElement
        {
            get { return _selectedDockedUIElement; }
            // SelectedSpacerColor is computed from this selection, so both are announced together.
            set { _selectedDockedUIElement = value; OnPropertyChanged(nameof(SelectedDockedUIElement)); OnPropertyChanged(nameof(SelectedSpacerColor)); }
        }

        // used with the above clearing area property... we don't store the color like that
        // the settings store a System.Drawing.Color, and we have to convert to the System.Windows.Media.Color to show it
        public  System.Windows.Media.Color SelectedSpacerColor
        {
            get {
                DockedUISpacer spacer = SelectedDockedUIElement as DockedUISpacer;
                // When the selection is not a spacer, the getter shows opaque black (FromRgb sets
                // alpha to 255), and the setter ignores the change.
                if (spacer == null) return System.Windows.Media.Color.FromRgb(0, 0, 0);
                System.Drawing.Color clr = spacer.backgroundColor;
                // Copies alpha, red, green and blue one by one, so a half-transparent stored
                // colour (A = 128) stays half-transparent in the picker.
                return System.Windows.Media.Color.FromArgb(clr.A, spacer.backgroundColor.R, spacer.backgroundColor.G, spacer.backgroundColor.B);
            }
            set {
                DockedUISpacer spacer = SelectedDockedUIElement as DockedUISpacer;
                if (spacer == null) return;
                // Writes the picked colour back as a System.Drawing.Color with all four channels,
                // alpha included.
                spacer.backgroundColor = System.Drawing.Color.FromArgb(((int)value.A), ((int)value.R), ((int)value.G), ((int)value.B));
                OnPropertyChanged(nameof(SelectedSpacerColor));
            }
        }

        #endregion

        #region Experimental

        /// <summary>
        /// Plain visibility flag for the additional displays section.
        /// </summary>
        public  bool    IsAdditionalDisplaysVisible
        {
            get { return _isAdditionalDisplaysVisible; }
            set { _isAdditionalDisplaysVisible = value; OnPropertyChanged(nameof(IsAdditionalDisplaysVisible)); }
        }

        #endregion

        #region Scheduled Tasks

        /// <summary>
        /// Visibility flag for the scheduled task editor, paired with SelectedScheduledTaskItem
        /// below; each setter announces only its own property.
        /// </summary>
        public  bool    IsScheduledTaskEditorVisible
        {
            get { return _isScheduledTaskEditorVisible; }
            set { _isScheduledTaskEditorVisible = value; OnPropertyChanged(nameof(IsScheduledTaskEditorVisible)); }
        }
        public  Shared.Scheduling.ScheduledTask   SelectedScheduledTaskItem
        {
            get { return _selectedScheduledTaskItem; }
            set { _selectedScheduledTaskItem = value; OnPropertyChanged(nameof(SelectedScheduledTaskItem)); }
        }

        #endregion

        #region Admin UI Stuff

        /// <summary>
        /// Plain visibility flag for the managed dialog control editor; the setter only stores and
        /// announces it.
        /// </summary>
        public  bool    IsEditManagedDialogCtlVisible
        {
            get { return _isEditManagedDialogCtlVisible; }
            set { _isEditManagedDialogCtlVisible = value; OnPropertyChanged(nameof(IsEditManagedDialogCtlVisible)); }
        }

        #endregion
    }
}
