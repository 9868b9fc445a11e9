/*
 * This partial view model feeds a WPF configuration window. It exposes enum value-and-description
 * lists for combo boxes, selection properties that raise change notification, and file-system
 * scans for toolbar pages, keyboard pages and keyboard languages. It also has wrappers that turn
 * values kept in Globals.Settings into forms the UI can bind to, such as WPF colours, a three-way
 * clear-data choice and a debugging port switch. Most lists are rebuilt on each read, three
 * toolbar lists are cached in fields after the first read, and commands are created lazily, with
 * window closing and deactivation leading to an auto-save.
 */
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser.DownloadManager;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser.GeoLocation;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Communication.BrironoCF;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Communication.BrironoCF.VidyoEngine;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.InputDevice;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.OutputDevice;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.SecurityDevice;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.WatchportT_H;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.KioWareServer.Heartbeats.EventLogMonitor;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security.HandledDialog;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession.AttractDisplay;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession.AttractDisplay.AttractScreen;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings.LicenseInfo;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings.LicenseInfo.ProxyInfo;
using static BRIRONO.DormeRo.Client.Platform.Shared.Utils;
using BRIRONO.Shared.UtilityLib;
using GongSolutions.Wpf.DragDrop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	internal partial class MainViewModel : PropertyNotifyBase, IDragSource, IDropTarget
	{
		/// <summary>
		/// Holds the handled-dialog entry picked in the UI. The setter stores the value and
		/// notifies only this property, so nothing else is refreshed.
		/// </summary>
		public HandledDialog SelectedManagedDialogItem
		{
			get { return _selectedManagedDialogItem; }
			set
			{
				_selectedManagedDialogItem = value;
				OnPropertyChanged("SelectedManagedDialogItem");
			}
		}

		public HandledDialog.ChildControl SelectedManagedDialogItemChild
		{
			get { return _selectedManagedDialogItemChild; }
			set
			{
				_selectedManagedDialogItemChild = value;
				OnPropertyChanged("SelectedManagedDialogItemChild");
			}
		}

		/// <summary>
		/// Each of these lists is built by Utils.GetValuesAndDescriptions for the given enum type
		/// and is computed again on every read. Some calls pass true as a second argument, and its
		/// effect lies inside Utils.
		/// </summary>
		public object[] LicenseProxyModeItems { get { return Utils.GetValuesAndDescriptions(typeof(ProxyModes)); } }
		public object[] ScriptingACLActionItems { get { return Utils.GetValuesAndDescriptions(typeof(KioScriptingUrlACL.AclActions), true); } }
		public object[] PopupACLActionItems { get { return Utils.GetValuesAndDescriptions(typeof(KioPopupUrlACL.AclActions), true); } }
		public object[] ManagedDialogActionValues { get { return Utils.GetValuesAndDescriptions(typeof(HandledDialog.HandledDialogActions), true); } }

		public object[] BasicAuthModesValues { get { return Utils.GetValuesAndDescriptions(typeof(BasicAuthEntry.BasicAuthModes)); } }
		public object[] WindowSizeUnitValues { get { return Utils.GetValuesAndDescriptions(typeof(Utils.SizeUnit.UnitType)); } }
		public object[] TempUnitValues { get { return Utils.GetValuesAndDescriptions(typeof(TempUnit)); } }

		/// <summary>
		/// The serial port names are queried on every read, so ports attached after start appear
		/// the next time a binding reads this property. The array is sorted in place with
		/// AlphanumComparatorFast before it is returned.
		/// </summary>
		public string[] AvailableComPorts
		{
			get
			{
				var comPorts = System.IO.Ports.SerialPort.GetPortNames();

				Array.Sort(comPorts, new BRIRONO.Shared.UtilityLib.AlphanumComparatorFast());

				return comPorts;
			}
		}

		/// <summary>
		/// Folds two stored settings into one of three UI choices. Private browsing takes
		/// precedence over the Cookies bit. For example, privateBrowsingMode false with the Cookies
		/// bit set reads as CookiesOnly, and the same bit with privateBrowsingMode true reads as
		/// Everything.
		/// </summary>
		public UserSessionClearDataTypes SelectedClearDataType
		{
			get
			{
				// Because this test comes first, the Cookies bit is not inspected while private
				// browsing is on, even if the bit is still set.
				if (Settings.userSession.privateBrowsingMode)
					return UserSessionClearDataTypes.Everything;
				else if (((uint)Settings.userSession.clearSessionDataTypes & (uint)KioSessionDataType.Cookies) > 0)
					return UserSessionClearDataTypes.CookiesOnly;
				else
					return UserSessionClearDataTypes.None;
			}
			set
			{
				UserSessionClearDataTypes selVal = value;

				switch (selVal)
				{
					// Only the private mode flag changes here. clearSessionDataTypes is left as it
					// was, so the stored Cookies bit survives, and turning private mode off later
					// shows CookiesOnly or None depending on that bit.
					case UserSessionClearDataTypes.Everything:
						Settings.userSession.privateBrowsingMode = true;
						break;

					case UserSessionClearDataTypes.CookiesOnly:
						Settings.userSession.privateBrowsingMode = false;
						// OR-ing the Cookies bit sets that one flag and leaves every other
						// data-type bit as it was.
						Settings.userSession.clearSessionDataTypes = new KioSessionDataType((uint)Settings.userSession.clearSessionDataTypes | (uint)KioSessionDataType.Cookies);
						break;

					case UserSessionClearDataTypes.None:
						Settings.userSession.privateBrowsingMode = false;
						// AND-ing with the complement clears only the Cookies bit. Other selected
						// data types stay set, so None in the UI does not mean the flag set is
						// empty.
						Settings.userSession.clearSessionDataTypes = new KioSessionDataType((uint)Settings.userSession.clearSessionDataTypes & ~(uint)KioSessionDataType.Cookies);
						break;

					// Any value outside the three known choices changes no setting, but the
					// notification below is still raised.
					default:
						break;
				}

				// Raised on every set, even when nothing changed, so the bound control re-reads
				// the getter and shows the choice the stored flags actually give.
				OnPropertyChanged("SelectedClearDataType");
			}
		}
		public object[] UserSessionClearDataTypeValues
		{
			get { return Utils.GetValuesAndDescriptions(typeof(UserSessionClearDataTypes)); }
		}
		public object[] PopupModesValues { get { return Utils.GetValuesAndDescriptions(typeof(PopupModes)); } }
		public object[] ToolbarDockedStatesValues { get { return Utils.GetValuesAndDescriptions(typeof(DockedUIElement.DockedStates), true); } }
		public object[] DockedUIElementTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(DockedUIElement.ElementTypes), true); } }

		public object[] DockedUIElementControlTypeValues
		{
			get
			{
				if (_DockedUIElementControlTypeValues != null)
					return _DockedUIElementControlTypeValues;

				// The result is cached in a field because the filter runs on every enum member.
				// Any later change to IsIndicatorAction is not seen until a new view model is
				// created.
				return _DockedUIElementControlTypeValues = Utils.GetValuesAndDescriptions(typeof(ToolbarControlTypes), true, (desc, val, parDesc, parVal) =>
				{
					if (val is ToolbarAction)
					{
						// A ToolbarAction whose parent value is the Indicator control type is kept
						// only if it is an indicator action. Every other ToolbarAction and every
						// non-action value is kept.
						return (parVal != null && parVal is ToolbarControlTypes && (ToolbarControlTypes)parVal == ToolbarControlTypes.Indicator) ? ToolbarActionControlAttribute.IsIndicatorAction((ToolbarAction)val) : true;
					}
					else
						return true;
				});
			}
		}

		public object[] ScheduledTaskActionValues { get { return Utils.GetValuesAndDescriptions(typeof(Shared.Scheduling.Tasks)); } }
		public object[] EventLogFilterTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(EventLogFilterAction)); } }
		public object[] ExitHandlerActionValues { get { return Utils.GetValuesAndDescriptions(typeof(ExitHandler.ExitActions)); } }
		public KWObservableCollection<string> AllWindowsUsers { get { return OS_Win.GetWindowsUserList(true); } }
		public KWObservableCollection<string> AllWindowsUsersExceptCurrentUser { get { return OS_Win.GetWindowsUserList(false); } }

		public object[] GeoLocationModeValues { get { return Utils.GetValuesAndDescriptions(typeof(GeoLocationMode)); } }

		public object[] LicenseTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(KWLicenseTypes)); } }
		public object[] LicenseModelValues { get { return Utils.GetValuesAndDescriptions(typeof(Model)); } }

		public object[] InputDeviceTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(InputDevice.InputDeviceTypes), true); } }
		public object[] OuputDeviceTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(OutputDevice.OutputDeviceTypes), true); } }
		public object[] SecurityDeviceTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(SecurityDevice.SecurityDeviceTypes), true); } }
		public object[] MonitoredDeviceTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(MonitoredDevice.MonitoredDeviceTypes), true); } }

		public object[] DownloadRuleActionValues { get { return Utils.GetValuesAndDescriptions(typeof(DownloadRule.Action), true); } }
		public object[] ShowGuiTimingValues { get { return Utils.GetValuesAndDescriptions(typeof(DownloadRule.ShowGuiTiming), true); } }

		public object[] VideoConfControlTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(Client.Platform.Shared.KioSettings.Communication.BrironoCF.ControlType), true); } }

		/// <summary>
		/// A new array is built on each read from the fixed list. Changes a caller makes to the
		/// returned array do not carry over to later reads.
		/// </summary>
		public string[] CommonMimeTypes
		{
			get { return new List<string>() {
				"application/font-woff", "application/gzip", "application/javascript", "application/json", "application/octet-stream", "application/ogg",
				"application/pdf", "application/xml", "application/x-zip-compressed", "application/zip", "audio/mp4", "audio/mpeg", "audio/ogg", "audio/opus", "audio/webm",
				"image/gif", "image/jpeg", "image/pjpeg", "image/png", "image/svg+xml", "text/css", "text/csv", "text/html", "text/javascript",
				"text/plain", "text/xml", "video/mp4", "video/mpeg", "video/ogg", "video/quicktime", "video/webm", "video/x-flv"
				}.ToArray(); }
		}

		/// <summary>
		/// The built-in default toolbar entry always comes first. If the folder exists, each file
		/// matching *.htm* follows it, which covers both .htm and .html.
		/// </summary>
		public string[] HtmlFilesInDataAndUserDataToolbars
		{
			get
			{
				List<string> fileList = new List<string>();
				fileList.Add(Globals.DefaultToolbarItemString);

				if (Directory.Exists(Globals.DefaultUserDataDirectory + "Toolbars"))
				{
					var userToolbarFiles = Directory.GetFiles(Globals.DefaultUserDataToolbarsDirectory, "*.htm*");

					for (int i = 0; i < userToolbarFiles.Length; i++)
					{
						// The folder path is swapped for the UserToolbarsDirectory replacement
						// constant, so stored values do not hold the machine's absolute path. For
						// example, the folder path plus nav.html becomes that constant plus
						// nav.html. Replace removes every occurrence of the folder string, not
						// only a leading one.
						userToolbarFiles[i] = Globals.UrlReplacement.UserToolbarsDirectory.Constant + userToolbarFiles[i].Replace(Globals.DefaultUserDataToolbarsDirectory, string.Empty);
					}

					fileList.AddRange(userToolbarFiles);
				}

				return fileList.ToArray();
			}
		}

		/// <summary>
		/// Two built-in keyboard entries come first. Only files ending in .keyboard.htm or
		/// .keyboard.html from the user keyboards folder are added, each rewritten to the
		/// UserKeyboardsDirectory constant in the same way as the toolbar list.
		/// </summary>
		public string[] HtmlFilesInUserDataKeyboards
		{
			get
			{
				List<string> fileList = new List<string>();
				fileList.Add(Globals.DefaultKeyboardItemString);
				fileList.Add(Globals.MaterialKeyboardItemString);

				if (Directory.Exists(Globals.DefaultUserDataDirectory + "Keyboards"))
				{
					var userKeyboardFiles = Directory.GetFiles(Globals.DefaultUserDataKeyboardDirectory, "*.keyboard.htm*");

					for (int i = 0; i < userKeyboardFiles.Length; i++)
					{
						userKeyboardFiles[i] = Globals.UrlReplacement.UserKeyboardsDirectory.Constant + userKeyboardFiles[i].Replace(Globals.DefaultUserDataKeyboardDirectory, string.Empty);
					}

					fileList.AddRange(userKeyboardFiles);
				}

				return fileList.ToArray();
			}
		}

		/// <summary>
		/// Reads and writes the shared Globals.Settings, so other code that reads Globals.Settings
		/// sees a replacement at once. The setter also notifies every wrapper property computed
		/// from Settings, because those have no backing field of their own. A new derived wrapper
		/// must be added to this list, or its control keeps showing values from the old settings
		/// object.
		/// </summary>
		public KioSettings Settings
		{
			get { return Globals.Settings; }
			set
			{
				Globals.Settings = value;

				OnPropertyChanged("Settings");

				OnPropertyChanged("SelectedVKTextColor");
				OnPropertyChanged("SelectedVKBackgroundColor");

				OnPropertyChanged("SelectedVKThemeTextColor");
				OnPropertyChanged("SelectedVKThemeColor");

				OnPropertyChanged("SelectedVKActionTextColor");
				OnPropertyChanged("SelectedVKSpacebarColor");

				OnPropertyChanged("VirtualKeyboardWidthUnits");
				OnPropertyChanged("VirtualKeyboardHeightUnits");

				OnPropertyChanged("SendClientCertMode");

				OnPropertyChanged("DebuggingPort");
				OnPropertyChanged("DebuggingPortEnabled");
				
				OnPropertyChanged("SelectedClearDataType");
			}
		}

		/// <summary>
		/// Both return shared static instances on each access, so edits made through them are seen
		/// by all users of those instances.
		/// </summary>
		public ConfigToolSettings ConfigSettings { get { return ConfigToolSettings.Default; } }
		public MachineSettings MachineConfig { get { return MachineSettings.Current; } }

		public ExitActions SelectedExitAction
		{
			get { return _selectedExitAction; }
			set
			{
				_selectedExitAction = value;
				OnPropertyChanged("SelectedExitAction");
			}
		}

		
		
		/// <summary>
		/// Typed as object, so the bound list can hold items of any type. The setter notifies only
		/// this property.
		/// </summary>
		public object SelectedDomainItem
		{
			get { return _selectedDomainItem; }
			set
			{
				_selectedDomainItem = value;
				OnPropertyChanged("SelectedDomainItem");
			}
		}

		public object SelectedPageItem
		{
			get { return _selectedPageItem; }
			set
			{
				_selectedPageItem = value;
				OnPropertyChanged("SelectedPageItem");
			}
		}

		public AttractScreen SelectedAttractScreenItem
		{
			get { return _selectedAttractScreenItem; }
			set
			{
				_selectedAttractScreenItem = value;
				OnPropertyChanged("SelectedAttractScreenItem");
			}
		}

		/// <summary>
		/// The settings store a System.Drawing colour while WPF binds a System.Windows.Media
		/// colour, so ConfigToolUtils converts each way on every get and set. Writes go straight
		/// into the current Settings object, and there is no local copy to keep in step.
		/// </summary>
		public System.Windows.Media.Color SelectedVKTextColor
		{
			get { return ConfigToolUtils.ToMediaColor(this.Settings.userInterface.HtmlVirtKBSettings.TextColor); }
			set
			{
				this.Settings.userInterface.HtmlVirtKBSettings.TextColor = ConfigToolUtils.ToDrawingColor(value);
				OnPropertyChanged("SelectedVKTextColor");
			}
		}

		public System.Windows.Media.Color SelectedVKBackgroundColor
		{
			get { return ConfigToolUtils.ToMediaColor(this.Settings.userInterface.HtmlVirtKBSettings.BackgroundColor); }
			set
			{
				this.Settings.userInterface.HtmlVirtKBSettings.BackgroundColor = ConfigToolUtils.ToDrawingColor(value);
				OnPropertyChanged("SelectedVKBackgroundColor");
			}
		}
		
		public System.Windows.Media.Color SelectedVKThemeTextColor
		{
			get { return ConfigToolUtils.ToMediaColor(this.Settings.userInterface.HtmlVirtKBSettings.ThemeTextColor); }
			set
			{
				this.Settings.userInterface.HtmlVirtKBSettings.ThemeTextColor = ConfigToolUtils.ToDrawingColor(value);
				OnPropertyChanged("SelectedVKThemeTextColor");
			}
		}
		
		public System.Windows.Media.Color SelectedVKThemeColor
		{
			get { return ConfigToolUtils.ToMediaColor(this.Settings.userInterface.HtmlVirtKBSettings.ThemeColor); }
			set
			{
				this.Settings.userInterface.HtmlVirtKBSettings.ThemeColor = ConfigToolUtils.ToDrawingColor(value);
				OnPropertyChanged("SelectedVKThemeColor");
			}
		}

		public System.Windows.Media.Color SelectedVKActionTextColor
		{
			get { return ConfigToolUtils.ToMediaColor(this.Settings.userInterface.HtmlVirtKBSettings.ActionTextColor); }
			set
			{
				this.Settings.userInterface.HtmlVirtKBSettings.ActionTextColor = ConfigToolUtils.ToDrawingColor(value);
				OnPropertyChanged("SelectedVKActionTextColor");
			}
		}
		
		public System.Windows.Media.Color SelectedVKSpacebarColor
		{
			get { return ConfigToolUtils.ToMediaColor(this.Settings.userInterface.HtmlVirtKBSettings.SpacebarColor); }
			set
			{
				this.Settings.userInterface.HtmlVirtKBSettings.SpacebarColor = ConfigToolUtils.ToDrawingColor(value);
				OnPropertyChanged("SelectedVKSpacebarColor");
			}
		}
		
		public object[] ExitActionValues { get { return Utils.GetValuesAndDescriptions(typeof(ExitActions), true); } }
		public object[] ImageStretchModeValues { get { return Utils.GetValuesAndDescriptions(typeof(DockedUISpacer.ImageStretchMode), true); } }
		public object[] UIElementUnitTypeValues { get { return Utils.GetValuesAndDescriptions(typeof(Utils.SizeUnit.UnitType), true); } }

		/// <summary>
		/// Built once and then returned from the field. The filter keeps a ToolbarAction only when
		/// IsButtonAction accepts it, and any value that is not a ToolbarAction is kept as it is.
		/// </summary>
		public object[] ToolbarButtonActionValues
		{
			get
			{
				if (_ToolbarButtonActionValues != null)
					return _ToolbarButtonActionValues;

				return _ToolbarButtonActionValues = Utils.GetValuesAndDescriptions(typeof(ToolbarAction), true, (desc, val, parDesc, parVal) =>
				{
					if(val is ToolbarAction)
					{
						return ToolbarActionControlAttribute.IsButtonAction((ToolbarAction)val);
					}
					else
						return true;
				});
			}
		}
		/// <summary>
		/// Same caching and shape as the button list, but the filter asks IsIndicatorAction
		/// instead, so an action can appear in both lists, one or neither.
		/// </summary>
		public object[] ToolbarIndicatorActionValues
		{
			get
			{
				if (_ToolbarIndicatorActionValues != null)
					return _ToolbarIndicatorActionValues;

				return _ToolbarIndicatorActionValues = Utils.GetValuesAndDescriptions(typeof(ToolbarAction), true, (desc, val, parDesc, parVal) =>
				{
					if (val is ToolbarAction)
					{
						return ToolbarActionControlAttribute.IsIndicatorAction((ToolbarAction)val);
					}
					else
						return true;
				});
			}
		}

		public object[] FormFillFieldTypes { get { return Utils.GetValuesAndDescriptions(typeof(FormFillItem.FormFillFieldTypes), true); } }
		public object[] VirtualKeyboardTypes { get { return Utils.GetValuesAndDescriptions(typeof(UserInterface.VirtualKeyboardType), true); } }
		/// <summary>
		/// Unlike the other filtered lists this passes false, is not cached, and casts every value
		/// handed to the filter straight to InactivityModes.
		/// </summary>
		public object[] InactivityModeValues
		{
			get
			{
				return Utils.GetValuesAndDescriptions(typeof(InactivityModes), false, (desc, val, parDesc, parVal) =>
				{
					InactivityModes mode = (InactivityModes)val;
					// UseDevice is offered only when the licensed model is Model.Basic or
					// higher. All other modes are always listed. The list is rebuilt on each read,
					// so it follows changes to the licence model.
					return (mode != InactivityModes.UseDevice || MachineConfig.licenseInfo.model >= Model.Basic) ? true : false;
				});
			}
		}

		public object[] IncomingCallHandlingValues { get { return Utils.GetValuesAndDescriptions(typeof(KioSettings.Communication.BrironoCF.VidyoEngine.IncomingCallHandling), true); } }
		public object[] VidyoWindowShowStyle { get { return Utils.GetValuesAndDescriptions(typeof(KioSettings.Communication.BrironoCF.WindowShowStyle)); } }
		public object[] PublicLogLevelValues
		{
			get
			{
				return Utils.GetValuesAndDescriptions(typeof(UserInterface.PublicLogLevel));
			}
		}

		/// <summary>
		/// There is no separate flag: the port number decides. Any port above zero reads as
		/// enabled, and zero or a negative number reads as disabled. Turning the switch on always
		/// writes 1024, so a port of 9222 switched off and on again comes back as 1024.
		/// </summary>
		public bool DebuggingPortEnabled
		{
			get { return DebuggingPort > 0; }
			set
			{
				if (value == false)
					DebuggingPort = 0;
				else
					DebuggingPort = 1024;

				// The DebuggingPort setter has already raised this name, so the same notification
				// goes out twice per set, which bindings tolerate.
				OnPropertyChanged("DebuggingPortEnabled");
			}
		}

		/// <summary>
		/// Backed by Settings.browser.debuggingPort. Setting it also notifies DebuggerURL and
		/// DebuggingPortEnabled, since both are computed from this value and have no storage.
		/// </summary>
		public int DebuggingPort
		{
			get { return Settings.browser.debuggingPort; }
			set
			{
				Settings.browser.debuggingPort = value;

				OnPropertyChanged("DebuggingPort");
				OnPropertyChanged("DebuggerURL");
				OnPropertyChanged("DebuggingPortEnabled");
			}
		}
		/// <summary>
		/// Built from the current port on each read. Port 1024 gives a localhost URL ending in
		/// :1024, and a port of 0 still yields a URL ending in :0.
		/// </summary>
		public string DebuggerURL
		{
			get { return "http://localhost:" + this.DebuggingPort.ToString(); }
		}

		/// <summary>
		/// Returns the empty key, shown as System Default, first, followed by one entry per
		/// subfolder of the keyboard Partials folder. Entries are added in display-name order. A
		/// new dictionary is built on each read, so added or removed folders show up the next time
		/// it is read.
		/// </summary>
		public Dictionary<string, string> KeyboardLanguageValues
		{
			get
			{
				var kbLanguageDict = new Dictionary<string, string>();
				kbLanguageDict.Add(string.Empty, "System Default");

				var newKbLanguageDict = new Dictionary<string, string>();

				if (Directory.Exists(Globals.DefaultKeyboardDirectory + "Partials"))
				{
					var detectedKbLanguageDirs = Directory.GetDirectories(Globals.DefaultKeyboardDirectory + "Partials");
					string displayName, kbLanguage;

					foreach (var languageDir in detectedKbLanguageDirs)
					{
						displayName = string.Empty;
						// Removing the Partials folder prefix leaves just the folder name as the
						// language key, for example de-DE, which is then looked up as a culture
						// name.
						kbLanguage = languageDir.Replace(Globals.DefaultKeyboardDirectory + "Partials\\", string.Empty);

						// The comparison ignores case, so a folder named generic or Generic is
						// never offered as a language.
						if (string.Compare(kbLanguage, "generic", true) == 0)
							continue;

						try
						{
							// For a recognised culture name the UI-language display name is shown.
							// A name the runtime rejects throws CultureNotFoundException, and the
							// catch then falls back to the raw folder name.
							var cultureInfo = CultureInfo.GetCultureInfo(kbLanguage);
							displayName = cultureInfo.DisplayName;
						}
						catch (CultureNotFoundException)
						{
							displayName = kbLanguage;
						}

						newKbLanguageDict.Add(kbLanguage, displayName);
					}
				}

				// Entries are sorted by display name rather than by folder name, so a culture's
				// readable name decides its place. Ties keep the order in which the folders were
				// found.
				foreach (var kbLanguage in newKbLanguageDict.OrderBy(x => x.Value))
				{
					kbLanguageDict.Add(kbLanguage.Key, kbLanguage.Value);
				}

				return kbLanguageDict;
			}
		}

		/// <summary>
		/// Created on the first read and reused after that, so every binding gets the same command
		/// instance wired to TestKWLSConnection.
		/// </summary>
		public RelayCommand TestKWLSConnectionCommand
		{
			get
			{
				if (_testKWLSConnectionCommand == null)
				{
					_testKWLSConnectionCommand = new RelayCommand(TestKWLSConnection);
				}
				return _testKWLSConnectionCommand;
			}
		}

		/// <summary>
		/// Lazily created and reused in the same way, running OpenDebuggerPort when invoked.
		/// </summary>
		public RelayCommand OpenDebuggerPortCommand
		{
			get
			{
				if (_openDebuggerPortCommand == null)
				{
					_openDebuggerPortCommand = new RelayCommand(OpenDebuggerPort);
				}
				return _openDebuggerPortCommand;
			}
		}

		/// <summary>
		/// Fires DoAutoSave with the Closed reason when the window closes. The CancelEventArgs is
		/// not touched, so this handler never cancels the close, and the save runs before the
		/// window goes away.
		/// </summary>
		public RelayCommand<CancelEventArgs> WindowClosing
		{
			get
			{
				if (_windowClosing != null)
					return _windowClosing;

				_windowClosing = new RelayCommand<CancelEventArgs>(
					(e) =>
					{
						DoAutoSave(GlobalEvents.AutoSaveReason.Closed);
					});
				return _windowClosing;
			}
		}

		/// <summary>
		/// Fires DoAutoSave with the Deactivated reason each time the window loses activation, so
		/// switching to another application also leads to a save. The command is cached after its
		/// first creation.
		/// </summary>
		public RelayCommand<EventArgs> WindowDeactivated
		{
			get
			{
				if (_windowDeactivated != null)
					return _windowDeactivated;

				_windowDeactivated = new RelayCommand<EventArgs>(
					(e) =>
					{
						DoAutoSave(GlobalEvents.AutoSaveReason.Deactivated);
					});
				return _windowDeactivated;
			}
		}
	}
}
