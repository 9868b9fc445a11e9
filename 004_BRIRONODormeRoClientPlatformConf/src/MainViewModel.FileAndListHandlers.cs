/*
 * Handlers behind the configuration tool's commands: they add, remove and open editors for list
 * entries in the shared Settings object, pick files, fonts and folders through ViewCallbacks, and
 * import or export settings. Most Add methods append a new entry and then call the matching Toggle
 * method, so the new entry opens in its editor at once. Package import and export run
 * asynchronously; a scheduled action polls a KioSettingsPackageStatus every 100 ms on the
 * main-thread sync object to move the busy bar and finish up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser.DownloadManager;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Communication.BrironoCF;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface.TabStyle;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface.HtmlVKSettings;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface.DriveBrowserSettings;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security;
using BRIRONO.DormeRo.Client.Platform.Shared.Scheduling;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.General;

using BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;

using Microsoft.Win32;

using BRIRONO.Shared.UtilityLib;
using BRIRONO.Shared.UtilityLib.Cryptography;

using GongSolutions.Wpf.DragDrop;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	internal partial class MainViewModel : PropertyNotifyBase, IDragSource, IDropTarget
	{
		/// <summary>
		/// Flips the editor panel for every call, including a null or non-task argument (such as
		/// when closing), but changes the selection only when a ScheduledTask is passed.
		/// </summary>
		private void ToggleScheduledTaskEditorVisible(object currentItem)
		{
			IsScheduledTaskEditorVisible = !IsScheduledTaskEditorVisible;

			if (!(currentItem is ScheduledTask sc))
			{
				return;
			}

			SelectedScheduledTaskItem = sc;
		}

		private void DeleteManagedDialog(object currentItem)
		{
			if (!(currentItem is HandledDialog dialog))
			{
				return;
			}

			if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this managed dialog?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			Settings.security.handledDialogs.Remove(dialog);
		}

		/// <summary>
		/// The new task ends at DateTime.MaxValue, so its schedule never runs out unless the user
		/// sets an end date.
		/// </summary>
		private void AddNewScheduledTask(object currentItem)
		{
			var newTask = new ScheduledTask();
			{
				newTask.Description = "New Task";
				newTask.Task = Tasks.UploadUserFile;
				newTask.Schedule.ActiveEndDate = DateTime.MaxValue;
			}

			Settings.general.ScheduledTasks.Add(newTask);
			ToggleScheduledTaskEditorVisible(newTask);
		}

		private void RemoveScheduledTask(object currentItem)
		{
			if (!(currentItem is ScheduledTask sc))
			{
				return;
			}

			if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this scheduled task?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			Settings.general.ScheduledTasks.Remove(sc);
		}

		private void AddNewManagedDialog(object currentItem)
		{
			var newDialog = new HandledDialog();
			{
				newDialog.name = "New Managed Dialog";
				newDialog.className = "Some Class";
			}

			Settings.security.handledDialogs.Add(newDialog);
			ToggleEditManagedDialog(newDialog);
		}

		private void EnableAllKeyboardItems(object currentItem)
		{
			// A base value of zero sets no KeyBlock bits, so no key is blocked.
			Settings.userInput.keyBlock = Shared.FauxEnum<ulong>.FromBase<Shared.UserInput.Keyboard.KeyBlock>(0);
		}

		private void DisableAllKeyboardItems(object currentItem)
		{
			// Uses the value that OrStaticInstances builds from the KeyBlock instances, so every
			// defined key block is set at once.
			Settings.userInput.keyBlock = Shared.FauxEnum<ulong>.FromBase<Shared.UserInput.Keyboard.KeyBlock>(Shared.FauxEnum<ulong>.OrStaticInstances<Shared.UserInput.Keyboard.KeyBlock>());
		}

		private void DefaultKeyboardItems(object currentItem)
		{
			Settings.userInput.keyBlock = Settings.userInput.RecommendedKeys;
		}

		private void SelectExeFileForAutoStartApp(object currentItem)
		{
			var exe = SelectedExportFile;

			// Returns only when the dialog reports no path and the out value is empty; otherwise
			// the returned path is stored on the selected auto-start entry.
			if (!ViewCallbacks.GetPathViaOpenDialog(out exe, "Program Files (*.exe) | *.exe|All Files (*.*)|*.*", ".exe") && string.IsNullOrEmpty(exe))
			{
				return;
			}


			SelectedAutoStartProcess.path = exe;


		}

		/// <summary>
		/// Stores a toolbar button image as a path under the placeholder for the user data
		/// directory, copying outside files into Toolbars\images so the setting does not depend on
		/// the original location.
		/// </summary>
		private void OpenImageFile(object currentItem)
		{
			if (!(currentItem is ButtonControlState state))
			{
				return;
			}

			var file = string.Empty;

			if (!ViewCallbacks.GetImportImageFilePath(out file))
			{
				return;
			}

			// A file already in the user data directory is used where it is, with the directory
			// prefix swapped for the placeholder constant.
			if (file.StartsWith(Globals.DefaultUserDataDirectory, StringComparison.InvariantCultureIgnoreCase))
			{
				file = file.Replace(Globals.DefaultUserDataDirectory, Globals.UrlReplacement.UserDataDirectory_Old.Constant);
				state.image = file;
				return;
			}
			else
			{
				int? fileIndex = null;
				string fn = Path.GetFileNameWithoutExtension(file);
				string estru = Path.GetExtension(file);
				string newfn = "";

				// Probes names in turn: "logo.png", then "logo_1.png", "logo_2.png" and so on,
				// until it finds either an identical existing copy or a free name.
				while (true)
				{
					if (fileIndex != null)
					{
						newfn = string.Format("{0}_{1}{2}", fn, fileIndex, estru);
					}
					else
					{
						newfn = string.Format("{0}{1}", fn, estru);
					}

					// The concatenation relies on DefaultUserDataDirectory ending in a path
					// separator.
					var localFile = string.Format("{0}Toolbars\\images\\{1}", Globals.DefaultUserDataDirectory, newfn);

					if (File.Exists(localFile))
					{
						var fi_LocalFile = new FileInfo(localFile);
						var fi_IncomingFile = new FileInfo(file);

						// An existing file counts as the same image only when both its length and
						// its CRC32 match; otherwise the index goes up and the next name is tried.
						if (fi_IncomingFile.Length == fi_LocalFile.Length)
						{
							int crcLocal = 0;
							int crcIncoming = 0;

							using (var fs = fi_LocalFile.OpenRead())
							{
								crcLocal = Crc32.Compute(fs);
							}
							using (var fs = fi_IncomingFile.OpenRead())
							{
								crcIncoming = Crc32.Compute(fs);
							}

							if (crcLocal == crcIncoming)
							{
								// An identical copy is reused, so importing the same image twice
								// does not add a duplicate file.
								break;
							}
						}

						fileIndex = (fileIndex == null) ? 1 : fileIndex + 1;
					}
					else
					{
						if (!Directory.Exists(Globals.DefaultUserDataDirectory +"Toolbars\\images"))
						{
							Directory.CreateDirectory(Globals.DefaultUserDataDirectory + "Toolbars\\images");
						}

						// Reached only for a name that does not exist yet; the images folder is
						// created first if needed.
						File.Copy(file, localFile, true);
						break;
					}
				}

				// The file name is URL-path-encoded because the stored value is a URL-style path
				// with forward slashes; for example a space in the name becomes %20.
				state.image = Globals.UrlReplacement.UserDataDirectory_Old.Constant + "Toolbars/images/" + System.Web.HttpUtility.UrlPathEncode(newfn);
			}
		}

		private void SelectExportFile(object currentItem)
		{
			var file = SelectedExportFile;

			if (!ViewCallbacks.GetExportFilePath(out file) && string.IsNullOrEmpty(file))
			{
				return;
			}

			SelectedExportFile = file;
		}

		/// <summary>
		/// Closes the export dialog first and reopens it only when the extension is neither
		/// kwconfig nor kwpkg, so the user can correct the path.
		/// </summary>
		private void ExportSettings(string currentItem)
		{
			IsExportDialogVisible = false;

			string szFilePath = SelectedExportFile;
			{
				// The extension is compared without its dot and in lower case, so "Site.KWCONFIG"
				// is handled as kwconfig.
				switch (Path.GetExtension(szFilePath).TrimStart('.').ToLower())
				{
					case "kwconfig":
						Settings.ToJSONFile(szFilePath);
						AddRecentPackageToJumpList(szFilePath);
						return;
					case "kwpkg":
						BusyState.InitByPercent(0, "Exporting Package...");

						KioSettingsPackageStatus pkgstatus = new KioSettingsPackageStatus();
						ActionScheduler.ScheduledAction sa = null;
						// Polls the export status every 100 ms, updating the busy bar until the
						// status reports Finished.
						sa = ActionScheduler.DoInfinite(delegate ()
						{
							// Skips any tick that runs while sa is unassigned, either before
							// DoInfinite has returned or after the action has been disposed and
							// cleared.
							if (sa == null)
							{
								return;
							}

							if (!pkgstatus.Finished)
							{
								// Progress is the share of asset bytes processed; for example 30
								// of 120 gives 0.25.
								BusyState.CurrentDecimal = (double)pkgstatus.ProcessedAssetSize / (double)pkgstatus.TotalAssetSize;
								return;
							}

							sa.Dispose();
							sa = null;

							// Runs on completion whether or not the export failed; the exception,
							// if any, is shown only after the busy bar is hidden.
							AddRecentPackageToJumpList(szFilePath);

							BusyState.IsShowing = false;

							if (pkgstatus.Exception != null)
							{
								var msg = "The export failed.  " + pkgstatus.Exception;
								Log.Err(msg);
								ViewCallbacks.MessageBox(msg, "Export FAILED", MessageBoxButton.OK, MessageBoxImage.Error);
							}
						}, TimeSpan.FromMilliseconds(100), Globals.MainThreadSyncObject);

						// The poller is scheduled before the export starts, so completion cannot
						// be missed.
						Settings.ExportPackageAsync(szFilePath, pkgstatus, this.selectedExportPackageOptions);
						return;
				}
			}

			IsExportDialogVisible = true;

			ViewCallbacks.MessageBox("The export file must end with either .kwpkg or .kwconfig", "Invalid Export File", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void ImportSettings(string currentItem)
		{
			ImportSettings(currentItem, false);
		}

		/// <summary>
		/// With no path given, asks the user for one. A kwconfig file replaces Settings directly,
		/// while a kwpkg file, or an unrecognised file that validates as a package, is imported
		/// asynchronously and followed by a reload of the default settings file. doAddinInit
		/// decides whether the add-in manager is set up again afterwards.
		/// </summary>
		private void ImportSettings(string currentItem, bool doAddinInit)
		{	
			string szFilePath = currentItem;

			if (string.IsNullOrEmpty(szFilePath))
			{
				if (!ViewCallbacks.GetImportFilePath(out szFilePath))
				{
					return;
				}
			}

			switch (Path.GetExtension(szFilePath).TrimStart('.').ToLower())
			{
				case "kwconfig":
					try
					{
						Settings = KioSettings.FromJSONFile(szFilePath);
					}
					catch (Exception jFail)
					{
						Log.Err("Failed to import settings file:\r\n\r\n" + jFail);
						ViewCallbacks.MessageBox("Import failed: the config file is corrupt.", "Failed!", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}

					// Writes the imported settings to the default settings path right away, then
					// clears Dirty so the tool does not treat the loaded settings as unsaved
					// changes.
					Settings.ToJSONFile(Globals.DefaultSettingsPath, false);
					Settings.Dirty = false;
					AddRecentPackageToJumpList(szFilePath);
					if (doAddinInit)
					{
						initAddinManager();
					}
					// Raises the change notification with an empty name, the WPF convention for
					// all properties, so every binding re-reads the replaced Settings.
					OnPropertyChanged("");
					return;
				case "kwpkg":

					if (KioSettings.ValidatePackage(szFilePath))
					{
						// With add-ins already loaded, the package cannot be installed in this
						// process: a new instance of this executable is started with /waitpid set
						// to the current process id and /import set to the package path, and this
						// one closes.
						if (addinManager != null && addinManager.LoadedAddins.Count > 0)
						{
							if (ViewCallbacks.MessageBox("The Config Tool must be restarted in order to install this package.\r\n\r\nWould you like to continue?", "Restart Config Tool?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
							{
								return;
							}

							var args = string.Format("/waitpid={0} /import=\"{1}\"", Process.GetCurrentProcess().Id, szFilePath);
							Process.Start(Assembly.GetExecutingAssembly().Location, args);
							ViewCallbacks.Close();
							return;
						}
						// Without loaded add-ins the import proceeds here, and the add-in manager
						// is always set up afterwards.
						doAddinInit = true;
					}
					else
					{
						ViewCallbacks.MessageBox("Import failed: the package is corrupt.", "Failed!", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}
					break;
				// Any other extension is treated as a package when it validates as one and falls
				// through to the async import; otherwise it is loaded as JSON, without saving to
				// the default path or adding it to the jump list.
				default:
					{
						if (!KioSettings.ValidatePackage(szFilePath))
						{
							try
							{
								Settings = KioSettings.FromJSONFile(szFilePath);
							}
							catch (Exception jFail)
							{
								Log.Err("Failed to import settings file:\r\n\r\n" + jFail);
								ViewCallbacks.MessageBox("Import failed: the config file is corrupt.", "Failed!", MessageBoxButton.OK, MessageBoxImage.Error);
								return;
							}

							Settings.Dirty = false;
							OnPropertyChanged("");
							return;
						}
					}
					break;
			}			

			BusyState.InitByPercent(0, "Importing Package...");

			KioSettingsPackageStatus pkgstatus = new KioSettingsPackageStatus();
			ActionScheduler.ScheduledAction sa = null;
			sa = ActionScheduler.DoInfinite(delegate ()
			{
				// Unlike the export poller there is no null check on sa before use here.
				if (!pkgstatus.Finished)
				{
					BusyState.CurrentDecimal = (double)pkgstatus.ProcessedAssetSize / (double)pkgstatus.TotalAssetSize;
					return;
				}

				sa.Dispose();

				// Settings are rebuilt from the default settings path after the package import, or
				// from a new KioSettings when that file does not exist.
				Settings = File.Exists(Globals.DefaultSettingsPath) ? KioSettings.FromJSONFile(Globals.DefaultSettingsPath) : new KioSettings();
				Settings.Dirty = false;
				AddRecentPackageToJumpList(szFilePath);

				if (doAddinInit)
				{
					initAddinManager();
				}

				BusyState.IsShowing = false;
				OnPropertyChanged("");

				if (pkgstatus.Exception != null)
				{
					var msg = "The import failed.  " + pkgstatus.Exception;
					Log.Err(msg);
					ViewCallbacks.MessageBox(msg, "Import FAILED", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}, TimeSpan.FromMilliseconds(100), Globals.MainThreadSyncObject);

			KioSettings.ImportPackageAsync(szFilePath, pkgstatus);
		}

		private void ShowFontPicker(KioSettings.UserInterface.TabStyle.StyleBase currentItem)
		{
			var f = ViewCallbacks.GetFontSelection(currentItem.font);

			if (f == null)
			{
				return;
			}

			currentItem.font = f;
		}

		/// <summary>
		/// Expects a List&lt;object&gt; of at least two items: the MessageDialogStyle and a font
		/// index that Convert.ToInt32 can read, for example the string "2" from a command
		/// parameter.
		/// </summary>
		private void MessageDialogSettingsFontPicker(object currentItem)
		{
			if (currentItem == null)
			{
				return;
			}

			if (!(currentItem is List<object> tuple))
			{
				return;
			}

			if (tuple.Count < 2)
			{
				return;
			}

			var style = tuple[0] as MessageDialogStyle;

			int idx = Convert.ToInt32(tuple[1]);

			System.Drawing.Font f = null;

			// Index 0 to 3 selects the title, message, button or input font; any other index
			// leaves f null, so the picker opens with no preset.
			switch (idx)
			{
				case 0:
					f = style.titleFont;
					break;
				case 1:
					f = style.messageFont;
					break;
				case 2:
					f = style.buttonFont;
					break;
				case 3:
					f = style.inputFont;
					break;
			}

			// A null result means the user cancelled, and the style is left unchanged.
			f = ViewCallbacks.GetFontSelection(f);

			if (f == null)
			{
				return;
			}

			switch (idx)
			{
				// An index outside 0 to 3 discards the chosen font.
				default:
					return;
				case 0:
					style.titleFont = f;
					break;
				case 1:
					style.messageFont = f;
					break;
				case 2:
					style.buttonFont = f;
					break;
				case 3:
					style.inputFont = f;
					break;
			}
		}

		private void AddVideoConfControl(object currentItem)
		{
			// Only defined ControlType values are accepted, and a control already in the panel
			// list is not added again.
			if (!Enum.IsDefined(typeof(KioSettings.Communication.BrironoCF.ControlType), currentItem))
			{
				return;
			}

			var ct = (KioSettings.Communication.BrironoCF.ControlType)currentItem;

			if (!Settings.communication.brironoCF.controlsPanelControls.Contains(ct))
			{
				Settings.communication.brironoCF.controlsPanelControls.Add(ct);
			}
		}

		private void RemoveVideoConfControl(object currentItem)
		{
			if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to remove this control from the video conference window?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			var ct = (KioSettings.Communication.BrironoCF.ControlType)currentItem;
			Settings.communication.brironoCF.controlsPanelControls.Remove(ct);
		}

		private void AddVKLanguage(object currentItem)
		{
			// The argument is unboxed as a KeyValuePair of language key and display text; a null
			// key or a language already in the list leaves the list unchanged.
			var kvp = (KeyValuePair<string, string>)currentItem;

			if (kvp.Key == null)
			{
				return;
			}

			int count = (from x in Settings.userInterface.HtmlVirtKBSettings.Languages where x.Language == kvp.Key select x).Count();

			if (count > 0)
			{
				return;
			}

			Settings.userInterface.HtmlVirtKBSettings.Languages.Add(new HtmlVKSettings.LangSetting { Language = kvp.Key });
		}

		private void RemoveVKLanguage(object currentItem)
		{
			if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to remove this language from the virtual keyboard?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			if (!(currentItem is HtmlVKSettings.LangSetting ls))
			{
				return;
			}

			Settings.userInterface.HtmlVirtKBSettings.Languages.Remove(ls);
		}

		private void AddDriveBrowsePath(object currentItem)
		{
			var rp = new RootPath();
			Settings.userInterface.driveBrowserSettings.roots.Add(rp);
			ToggleDriveBrowseRootPathEditorVisible(rp);
		}

		private void RemoveDriveBrowseRootPath(object currentItem)
		{
			if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this drive browser path?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			if (!(currentItem is RootPath rp))
			{
				return;
			}

			Settings.userInterface.driveBrowserSettings.roots.Remove(rp);
		}

		/// <summary>
		/// Passing something other than a RootPath clears the selection while still flipping the
		/// editor's visibility.
		/// </summary>
		private void ToggleDriveBrowseRootPathEditorVisible(object currentItem)
		{
			var rp = currentItem as RootPath;
			SelectedDriveBrowserRootPath = rp;
			IsDriveBrowserRootPathEditorVisible = !IsDriveBrowserRootPathEditorVisible;
		}

		private void SelectDriveBrowsePath(object currentItem)
		{
			if (!(currentItem is RootPath rp))
			{
				return;
			}

			var folder = string.Empty;

			if (ViewCallbacks.GetFolderPath(out folder))
			{
				rp.path = folder;
			}
		}

		private void ToggleAutoStartDetailsVisible(object currentItem)
		{
			AutoStartProcess ap = currentItem as AutoStartProcess;
			SelectedAutoStartProcess = ap;
			IsAutoStartAppsDetailsVisible = !IsAutoStartAppsDetailsVisible;
		}

		private void AddAutoStartApp(object currentItem)
		{
			var ap = new AutoStartProcess();
			Settings.general.autoStartProcs.Add(ap);
			ToggleAutoStartDetailsVisible(ap);
		}

		private void RemoveAutoStartApp(object currentItem)
		{
			if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this auto-start application?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			if (!(currentItem is AutoStartProcess ap))
			{
				return;
			}

			Settings.general.autoStartProcs.Remove(ap);
		}

		/// <summary>
		/// Basic Authentication entries need session cache clearing (privateBrowsingMode). When it
		/// is off the user is asked; accepting sets SelectedClearDataType to Everything before the
		/// entry is created, and declining creates nothing.
		/// </summary>
		private void AddBasicAuthEntry(object currentItem)
		{
			if (!Settings.userSession.privateBrowsingMode)
			{
				if (ViewCallbacks.MessageBox("Cache clearing at session end time is not currently enabled." + Environment.NewLine +
					"In order to use Basic Authentication, you must enable cache clearing." + Environment.NewLine + Environment.NewLine +
					"Would you like to enable it now?", "Enable Cache Clearing?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
				{
					SelectedClearDataType = UserSessionClearDataTypes.Everything;

					ViewCallbacks.MessageBox("Cache clearing has been enabled, and a new Basic Authentication entry will now be created.", "Feature Enabled", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else
				{
					ViewCallbacks.MessageBox("Basic Authenication is not available until cache clearing has been enabled.", "Feature Disabled", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}
			}

			var be = new BasicAuthEntry();

			// A placeholder host is filled in so the new entry shows a sample value in its editor.
			be.host = "www.example.com";

			Settings.security.basicAuthEntries.Add(be);
			ToggleBasicAuthDetailsVisible(be);
		}

		private void RemoveBasicAuthEntry(object currentItem)
		{
			if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this Basic Authentication entry?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			if (!(currentItem is BasicAuthEntry be))
			{
				return;
			}

			Settings.security.basicAuthEntries.Remove(be);
		}

		private void ToggleBasicAuthDetailsVisible(object currentItem)
		{
			BasicAuthEntry be = currentItem as BasicAuthEntry;
			SelectedBasicAuthEntry = be;
			IsBasicAuthDetailsVisible = !IsBasicAuthDetailsVisible;
		}

		private void ToggleDownloadRuleVisible(object currentItem)
		{
			DownloadRule dr = currentItem as DownloadRule;
			SelectedDownloadRule = dr;
			IsDownloadRuleEditorVisible = !IsDownloadRuleEditorVisible;
		}

		private void AddDownloadRule(object currentItem)
		{
			var dr = new DownloadRule();

			dr.name = "New Download Rule";

			Settings.browser.downloadManager.rules.Add(dr);
			ToggleDownloadRuleVisible(dr);
		}

		private void RemoveDownloadRule(object currentItem)
		{
			if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this download rule?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			if (!(currentItem is DownloadRule dr))
			{
				return;
			}

			Settings.browser.downloadManager.rules.Remove(dr);
		}

		/// <summary>
		/// A non-null argument must be an IConfigUIAddin and becomes the selection; a null argument
		/// reuses SelectedAddin, for example when closing the open panel. Only one panel,
		/// full-width or property page, is toggled, chosen by the add-in's PresentationMode; any
		/// other mode changes nothing.
		/// </summary>
		private void ToggleAddinConfigVisible(object currentItem)
		{
			IConfigUIAddin cfgAddin = null;

			if (currentItem != null)
			{
				cfgAddin = currentItem as IConfigUIAddin;

				if (cfgAddin == null)
				{
					return;
				}

				SelectedAddin = cfgAddin;
			}
			else
			{
				if (SelectedAddin == null)
				{
					return;
				}

				cfgAddin = SelectedAddin;
			}

			switch (cfgAddin.PresentationMode)
			{
				case PresentionModes.FullWidth:
					IsAddinFullWidthVisible = !IsAddinFullWidthVisible;
					break;
				case PresentionModes.PropertyPage:
					IsAddinPropertyPageVisible = !IsAddinPropertyPageVisible;
					break;
			}
		}
	}
}
