/*
 * Exposes the configuration tool's editing actions as lazily built commands and implements the
 * less trivial handlers behind them. Most commands only forward to handler methods defined
 * elsewhere in the class. The longer flows follow one pattern: check they are on the main
 * dispatcher, show the shared BusyState, do the slow work off that thread, then return to the
 * dispatcher to update bindable properties and hide the busy indicator. The support-file download
 * chains DownloadFileWithProgress into a silent installer run and cleans up a temporary directory
 * on every outcome.
 */
using System;
using System.IO;
using BRIRONO.DormeRo.Client.Platform.Shared;
using Xceed.Wpf.Toolkit;
using BRIRONO.Shared.UtilityLib;
using GongSolutions.Wpf.DragDrop;
using System.Threading;
using Newtonsoft.Json;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	internal partial class MainViewModel : PropertyNotifyBase, IDragSource, GongSolutions.Wpf.DragDrop.IDropTarget
	{
		#region Commands
		#region System data directory
		/// <summary>
		/// Each command is built on first access and kept in its backing field, so every binding
		/// that reads the property gets the same RelayCommand instance.
		/// </summary>
		public RelayCommand OpenUserDataCommand
		{
			get
			{
				if (_openUserDataCommand == null)
				{
					_openUserDataCommand = new RelayCommand(o =>
					{
						// Create dir if it doesn't exist
						if (!Directory.Exists(Globals.DefaultUserDataDirectory))
						{
							// Creating the directory first means the shell always has a folder to
							// open, even before any user data has been written.
							Directory.CreateDirectory(Globals.DefaultUserDataDirectory);
						}
						// The path is wrapped in double quotes before it reaches the shell, so a
						// directory name containing spaces is passed as a single argument.
						Process.Start(@"""" + Globals.DefaultUserDataDirectory + @"""");
					});
				}

				return _openUserDataCommand;
			}
		}
		#endregion

		#region Add/Remove Exit Handler
		public RelayCommand AddExitHandlerCommand
		{
			get
			{
				if (_addExitHandlerCommand == null)
				{
					_addExitHandlerCommand = new RelayCommand(AddExitHandler);
				}

				return _addExitHandlerCommand;
			}
		}

		public RelayCommand RemoveExitHandlerCommand
		{
			get
			{
				if (_removeExitHandlerCommand == null)
				{
					_removeExitHandlerCommand = new RelayCommand(RemoveExitHandler);
				}

				return _removeExitHandlerCommand;
			}
		}
		#endregion

		#region Add/Delete Page
		public RelayCommand AddPageCommand
		{
			get
			{
				if (_addPageCommand == null)
				{
					_addPageCommand = new RelayCommand(AddNewPage);
				}

				return _addPageCommand;
			}
		}

		public RelayCommand DeletePageCommand
		{
			get
			{
				if (_deletePageCommand == null)
				{
					_deletePageCommand = new RelayCommand(DeletePage);
				}

				return _deletePageCommand;
			}
		}
		#endregion

		#region Add/Delete Domain
		public RelayCommand AddDomainCommand
		{
			get
			{
				if (_addDomainCommand == null)
				{
					_addDomainCommand = new RelayCommand(AddNewDomain);
				}

				return _addDomainCommand;
			}
		}

		public RelayCommand DeleteDomainCommand
		{
			get
			{
				if (_deleteDomainCommand == null)
				{
					_deleteDomainCommand = new RelayCommand(DeleteDomain);
				}

				return _deleteDomainCommand;
			}
		}
		#endregion

		#region Attract screen display editing
		public RelayCommand AddAttractDisplayCommand
		{
			get
			{
				if (_addAttractDisplayCommand == null)
				{
					_addAttractDisplayCommand = new RelayCommand(AddAttractDisplay);
				}

				return _addAttractDisplayCommand;
			}
		}

		public RelayCommand OpenAttractLooperDirCommand
		{
			get
			{
				if (_openAttractLooperDirCommand == null)
				{
					_openAttractLooperDirCommand = new RelayCommand(o =>
					{
						// If the attract display is passed in, then add its index onto the dir
						String fullPath = Globals.DefaultAttractLooperDataDirectory;
						// The command parameter is optional; without an attract display, or
						// without loaded settings, the base looper directory is opened.
						KioSettings.UserSession.AttractDisplay target = o as KioSettings.UserSession.AttractDisplay;
						if (target != null && Settings != null && Settings.userSession != null && Settings.userSession.attractDisplays != null)
						{
							int idx = Settings.userSession.attractDisplays.IndexOf(target);
							if (idx >= 0)
							{
								// Folders are numbered from 1, not from the list index: the
								// display at index 0 opens "<base>1" followed by a separator. The
								// base path is appended to with no separator of its own, so it
								// must already end with one.
								fullPath += (idx += 1).ToString() + Path.DirectorySeparatorChar;
							}
						}

						// Create dir if it doesn't exist
						if (!Directory.Exists(fullPath))
						{
							Directory.CreateDirectory(fullPath);
						}
						Process.Start(@"""" + fullPath + @"""");
					});
				}

				return _openAttractLooperDirCommand;
			}
		}
		#endregion

		#region ChipDNA Support Files
		public RelayCommand DownloadChipDNASupportFilesCommand
		{
			get
			{
				if (_downloadChipDNASupportFilesCommand == null)
				{
					_downloadChipDNASupportFilesCommand = new RelayCommand(DownloadChipDNASupportFiles);
				}

				return _downloadChipDNASupportFilesCommand;
			}
		}

		/// <summary>
		/// Must run on the main dispatcher. Downloads the installer into a fresh random folder
		/// under the temp path, runs it silently, then deletes the folder and makes the
		/// support-file check run again. The device editor stays hidden until one of the three
		/// outcomes (download failure, start failure, installer exit) shows it again.
		/// </summary>
		public void DownloadChipDNASupportFiles(Object currentItem)
		{
			// VerifyAccess throws when called from any thread other than the main dispatcher's,
			// because the callbacks below update bindable properties.
			DispatcherObject dispObj = Globals.MainThreadSyncObject as DispatcherObject;
			dispObj.Dispatcher.VerifyAccess();

			const string BASE_URL = @"https://downloads.example/ChipDNA/";

			// A random folder name keeps parallel or repeated downloads from colliding, and lets
			// cleanup remove the whole folder rather than a single file.
			string destDir = System.IO.Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + Path.GetRandomFileName();
			Directory.CreateDirectory(destDir);
			string destFile = destDir + Path.DirectorySeparatorChar + "ChipDNAServerSetup.exe";
			IsEditDeviceVisible = false;
			// The version folder in the URL is built from Major and Minor only: a required version
			// of 2.1.x downloads from "2.1/".
			DownloadFileWithProgress(BASE_URL +
				KioSettings.Devices.InputDevice.CHIPDNA_REQUIRED_VERSION.Major + "." + KioSettings.Devices.InputDevice.CHIPDNA_REQUIRED_VERSION.Minor + "/" +
				"ChipDNAServerSetup.exe", destFile,
				(success, exception) =>
				{
					// DownloadFileWithProgress invokes this callback on the dispatcher, so the UI
					// can be changed here directly.
					if (!success)
					{
						Utils.DeleteDirectory(destDir);
						IsEditDeviceVisible = true;
						ViewCallbacks.MessageBox("The download failed with error:\r\n\r\n" + ((exception == null) ? "UNKNOWN" : exception.Message), "Download Failure", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}

					// Download completed
					// Shellexecute the installer
					BusyState.InitByPercent(-1.0, "Waiting for ChipDNA support installer...");
					// The installer is started through the scheduler, so the dispatcher is free to
					// draw the busy message while the process launches.
					ActionScheduler.DoOnce(() =>
					{
						System.Diagnostics.Process proc = new System.Diagnostics.Process();

						// Silent install
						proc.StartInfo = new System.Diagnostics.ProcessStartInfo(destFile, "/S");

						// Without EnableRaisingEvents the Exited handler below would never fire,
						// and the busy indicator would stay up.
						proc.EnableRaisingEvents = true;
						proc.Exited += (sender, e) =>
						{
							// Process exited on a different thread; need to synchronize on the Main Dispatcher
							dispObj.Dispatcher.BeginInvoke(new Action(() =>
							{
								// Disposing inside the dispatcher callback means the process
								// object is released only after its exit has been observed.
								proc.Dispose();

								// Still need to delete the file after.
								ActionScheduler.DoOnce(
									() =>
									{
										// The one-second delay gives the exited installer time to
										// release its executable, and any failure to delete is
										// ignored so the UI still recovers.
										try
										{
											Utils.DeleteDirectory(destDir);
										}
										catch (Exception) { }
									},
									TimeSpan.FromSeconds(1.0));

								BusyState.IsShowing = false;
								IsEditDeviceVisible = true;

								// Reset our API version (so it gets rechecked)
								_ChipDNASupportFilesVersion = null;
								// Notify for ChipDNASupportFilesNeeded since value may have changed
								OnPropertyChanged("ChipDNASupportFilesNeeded");
							}));
						};

						try
						{
							// A start failure (for example, a refused elevation prompt) is
							// reported through the same dispatcher path as the other outcomes.
							proc.Start();
						}
						catch (Exception startException)
						{
							proc.Dispose();
							// The scheduler callback may not be on the main thread, so cleanup and
							// the message box are posted back to the dispatcher.
							dispObj.Dispatcher.BeginInvoke(new Action(() =>
							{
								try
								{
									Utils.DeleteDirectory(destDir);
								}
								catch (Exception) { }

								BusyState.IsShowing = false;
								IsEditDeviceVisible = true;
								ViewCallbacks.MessageBox("The installer failed to start with error:\r\n\r\n" + startException.Message, "Install Failure", MessageBoxButton.OK, MessageBoxImage.Error);
							}));
						}
					});
				});
		}


		/// <summary>
		/// Must be called on the main dispatcher. Validates its arguments, shows an indeterminate
		/// busy indicator, then starts an asynchronous WebClient download from a scheduled action.
		/// onComplete is always posted to the dispatcher exactly once: with true only if the
		/// download was neither cancelled nor failed, otherwise with false and the error (which can
		/// be null).
		/// </summary>
		public void DownloadFileWithProgress(string url, string destination, Action<bool, Exception> onComplete)
		{
			DispatcherObject dispObj = Globals.MainThreadSyncObject as DispatcherObject;
			dispObj.Dispatcher.VerifyAccess();

			Uri src;
			// Arguments are checked synchronously, so bad input throws to the caller and never
			// reaches the callback.
			if (String.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out src))
			{
				throw new ArgumentException("Url must be a properly formatted url.", "url");
			}
			else if (String.IsNullOrWhiteSpace(destination))
			{
				throw new ArgumentNullException("Destination file path must be specified.", "destination");
			}
			else if (onComplete == null)
			{
				throw new ArgumentNullException("The 'onComplete' callback is required.", "onComplete");
			}

			BusyState.InitByPercent(-1.0, "Initializing download...");

			ActionScheduler.DoOnce(() =>
			{
				WebClient client = new WebClient();

				client.DownloadProgressChanged += (sender, e) =>
				{
					// This event is not raised on the Main UI thread, synchronize with the dispatcher
					dispObj.Dispatcher.BeginInvoke(new Action(() =>
					{
						BusyState.CurrentPercent = e.ProgressPercentage;
						// The ExpandoObject passed as user state holds a per-download flag, so the
						// status text is replaced only on the first progress event rather than on
						// every update.
						if (!((dynamic)e.UserState).UpdatedStatusText)
						{
							BusyState.MessageText = "Downloading file...";
							((dynamic)e.UserState).UpdatedStatusText = true;
						}
						// The display switches from indeterminate to a percentage only once real
						// progress above zero has been reported.
						if (e.ProgressPercentage > 0 && !BusyState.ShowPercentage)
						{
							BusyState.IsIndeterminate = false; // no effect, but just to indicate that we are running proper percentages now
							BusyState.ShowPercentage = true;
						}
					}));
				};

				client.DownloadFileCompleted += (sender, e) =>
				{
					// This event is not raised on the Main UI thread, synchronize with the dispatcher
					dispObj.Dispatcher.BeginInvoke(new Action(() =>
					{
						// The client is disposed and the busy indicator hidden before onComplete
						// runs, so the callback is free to show its own busy state, as the
						// installer step does.
						client.Dispose();
						BusyState.IsShowing = false;

						// Synchronize the callback as well
						dispObj.Dispatcher.BeginInvoke(onComplete, (!e.Cancelled && e.Error == null), e.Error);
					}));
				};
				dynamic state = new System.Dynamic.ExpandoObject();
				state.UpdatedStatusText = false;
				try
				{
					// DownloadFileAsync can throw synchronously, for example on a bad destination
					// path; such errors are routed to onComplete just like asynchronous failures.
					client.DownloadFileAsync(new Uri(url), destination, state);
				}
				catch(Exception exception)
				{
					client.Dispose();
					// Invoke hides the busy indicator before the failure callback is queued,
					// keeping the same order as the normal completion path.
					dispObj.Dispatcher.Invoke(() => BusyState.IsShowing = false);
					dispObj.Dispatcher.BeginInvoke(onComplete, false, exception);
				}
			});
		}
		#endregion

		#region Add/Change/Remove Attract Screen
		public RelayCommand AddAttractScreenCommand
		{
			get
			{
				if (_addAttractScreenCommand == null)
				{
					_addAttractScreenCommand = new RelayCommand(AddAttractScreen);
				}

				return _addAttractScreenCommand;
			}
		}

		public RelayCommand ChangeAttractScreenModeCommand
		{
			get
			{
				if (_changeAttractScreenModeCommand == null)
				{
					_changeAttractScreenModeCommand = new RelayCommand(ChangeAttractScreenMode);
				}

				return _changeAttractScreenModeCommand;
			}
		}

		public RelayCommand RemoveAttractScreenCommand
		{
			get
			{
				if (_removeAttractScreenCommand == null)
				{
					_removeAttractScreenCommand = new RelayCommand(RemoveAttractScreen);
				}

				return _removeAttractScreenCommand;
			}
		}
		#endregion

		#region Visibility toggles
		public RelayCommand ToggleProtocolACLVisibleCommand
		{
			get
			{
				if (_toggleProtocolACLVisibleCommand == null)
				{
					_toggleProtocolACLVisibleCommand = new RelayCommand(ToggleProtocolACLVisible);
				}

				return _toggleProtocolACLVisibleCommand;
			}
		}

		public RelayCommand ToggleACLVisibleCommand
		{
			get
			{
				if (_toggleACLVisibleCommand == null)
				{
					_toggleACLVisibleCommand = new RelayCommand(ToggleACLVisible);
				}

				return _toggleACLVisibleCommand;
			}
		}

		public RelayCommand ToggleCustomTimeoutsVisibleCommand
		{
			get
			{
				if (_toggleCustomTimeoutsVisibleCommand == null)
				{
					// Flips the custom timeouts panel between shown and hidden; the command
					// parameter is ignored.
					_toggleCustomTimeoutsVisibleCommand = new RelayCommand(x =>
					{
						IsCustomTimeoutsVisible = !IsCustomTimeoutsVisible;
					});
				}

				return _toggleCustomTimeoutsVisibleCommand;
			}
		}
		#endregion

		#region Add/Remove Custom Timeout
		public RelayCommand AddCustomTimeoutCommand
		{
			get
			{
				if (_addCustomTimeoutCommand == null)
				{
					_addCustomTimeoutCommand = new RelayCommand(AddCustomTimeout);
				}

				return _addCustomTimeoutCommand;
			}
		}

		public RelayCommand RemoveCustomTimeoutCommand
		{
			get
			{
				if (_removeCustomTimeoutCommand == null)
				{
					_removeCustomTimeoutCommand = new RelayCommand(RemoveCustomTimeout);
				}

				return _removeCustomTimeoutCommand;
			}
		}
		#endregion

		#region Add/Remove Protocol ACL Entry
		public RelayCommand AddNewProtocolACLEntryCommand
		{
			get
			{
				if (_addNewProtocolACLEntryCommand == null)
				{
					_addNewProtocolACLEntryCommand = new RelayCommand(AddNewProtocolACLEntry);
				}

				return _addNewProtocolACLEntryCommand;
			}
		}

		public RelayCommand RemoveProtocolACLEntryCommand
		{
			get
			{
				if (_removeProtocolACLEntryCommand == null)
				{
					_removeProtocolACLEntryCommand = new RelayCommand(RemoveProtocolACLEntry);
				}

				return _removeProtocolACLEntryCommand;
			}
		}
		#endregion

		#region Browsing ACL
		public RelayCommand BrowsingACLDomainChangedCommand
		{
			get
			{
				if (_browsingACLDomainChangedCommand == null)
				{
					_browsingACLDomainChangedCommand = new RelayCommand(BrowsingACLDomainChanged);
				}

				return _browsingACLDomainChangedCommand;
			}
		}
		#endregion

		#region License Server
		/// <summary>
		/// Calls the license server's version query on a pool thread; success means the call
		/// returned, and any exception becomes the failure text. The result properties are set on
		/// the main thread through the scheduler.
		/// </summary>
		public void TestKWLSConnection(Object currentItem)
		{
			BusyState.InitByPercent(-1.0, "Please wait...");
			var startMs = Globals.GetProcUptimeMs();

			// Queue an async operation
			ThreadPool.QueueUserWorkItem(x =>
			{
				bool testResult = false;
				string testMessage = string.Empty;

				try
				{
					Shared.LicenseServer.LicenseServerHelper.GetVersion();
					testResult = true;
					testMessage = "Successfully established a connection to the KioWare License Server.";
				}
				catch(Exception exception)
				{
					testResult = false;
					testMessage = "Test connection failed, Message: " + exception.Message;
				}

				Action onComplete = () =>
				{
					LastKwlsTestResult = testResult;
					LastKwlsTestMessage = testMessage;
					BusyState.IsShowing = false;
				};

				// Results are held back until about 2500 ms after the click, so the busy indicator
				// does not just flash: if the call took 800 ms, completion is delayed 1700 ms.
				var endMs = Globals.GetProcUptimeMs();
				var difference = endMs - startMs;
				difference = 2500 - difference;
				ActionScheduler.DoOnce(onComplete, TimeSpan.FromMilliseconds(difference), Globals.MainThreadSyncObject);
			});
		}

		/// <summary>
		/// All input checks run on the calling thread and report through message boxes before
		/// anything is shown as busy; only the license request itself runs on a pool thread.
		/// </summary>
		public void ElectronicallyLicense(Object currentItem)
		{
			var startMs = Globals.GetProcUptimeMs();

			// The system code is compared with the literal "<ERROR>" marker.
			if (MachineConfig.licenseInfo.systemCode == "<ERROR>")
			{
				ViewCallbacks.MessageBox("Your system code is not valid.\r\nPlease check your event log\r\nfor possible causes.", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			else if (String.IsNullOrEmpty(MachineConfig.licenseInfo.transactionNum))
			{
				ViewCallbacks.MessageBox("The transaction number field appears to be empty.\r\nThis value must be provided in order to get an electronic license.", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			else if (String.IsNullOrEmpty(MachineConfig.licenseInfo.authorizationCode))
			{
				ViewCallbacks.MessageBox("The authorization code field appears to be empty.\r\nThis value must be provided in order to get an electronic license.", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			
			BusyState.InitByPercent(-1.0, "Please wait...");

			// Queue an async operation
			ThreadPool.QueueUserWorkItem(x =>
			{
				string message = null;
				// On failure the out message carries the text shown to the user; it is read only
				// when success is false.
				var success = MachineConfig.licenseInfo.GetElectronicLicense(out message);

				Action onComplete = () =>
				{
					BusyState.IsShowing = false;

					if (success)
					{
						ViewCallbacks.MessageBox("License retrieved successfully.", "Request Succeeded", MessageBoxButton.OK, MessageBoxImage.Information);
					}
					else
					{
						ViewCallbacks.MessageBox(message, "Request Failed", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				};

				// Same padding as the connection test: the outcome is shown about 2500 ms after
				// the request began.
				var endMs = Globals.GetProcUptimeMs();
				var difference = endMs - startMs;
				difference = 2500 - difference;
				ActionScheduler.DoOnce(onComplete, TimeSpan.FromMilliseconds(difference), Globals.MainThreadSyncObject);
			});
		}
		#endregion

		#region Misc. Tools
		/// <summary>
		/// Sets every page of the selected domain to the opposite of the domain's default: if the
		/// default includes the Allow flag, each page becomes Block, otherwise each page becomes
		/// Allow. A parameter of any other type is ignored.
		/// </summary>
		public void BrowsingACLDomainChanged(Object currentItem)
		{
			var currentDomain = currentItem as KioUrlACLBase<KioBrowsingACLBase.AclActions>.DomainEntry;
			if (currentDomain == null)
			{
				return;
			}

			foreach (var page in currentDomain.pageList)
			{
				page.actions = ((currentDomain.defaultActions & KioBrowsingACLBase.AclActions.Allow) == KioBrowsingACLBase.AclActions.Allow)
					? KioBrowsingACLBase.AclActions.Block
					: KioBrowsingACLBase.AclActions.Allow;
			}
		}
		#endregion
		#endregion

		#region Private Commands
		/// <summary>
		/// Appends a blank entry with an empty protocol name for the user to fill in; the command
		/// parameter is not used.
		/// </summary>
		private void AddNewProtocolACLEntry(Object currentItem)
		{
			var entry = new KioSettings.Security.ProtocolACL.ProtocolACLEntry();
			entry.protocolName = String.Empty;
			Settings.security.protocolACL.list.Add(entry);
		}

		/// <summary>
		/// Removes the given entry only after a Yes/No confirmation that defaults to No. A null or
		/// wrongly typed parameter exits before any prompt appears.
		/// </summary>
		private void RemoveProtocolACLEntry(Object currentItem)
		{
			var entry = currentItem as KioSettings.Security.ProtocolACL.ProtocolACLEntry;

			// If it's null, or they don't want to remove it...then abort
			if (entry == null || MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this entry?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			Settings.security.protocolACL.list.Remove(entry);
		}

		private void AddCustomTimeout(Object currentItem)
		{
			// New timeouts start as plain matches, not regular expressions, and inherit the
			// session's inactivity timeout: with inactivityTimerSec at 120, the new entry is also
			// 120 seconds.
			var customTimeout = new KioSettings.UserSession.CustomTimeout();
			customTimeout.isRegex = false;
			customTimeout.timeoutSec = Settings.userSession.inactivityTimerSec;
			Settings.userSession.customTimeouts.Add(customTimeout);
		}

		/// <summary>
		/// Same confirm-then-remove flow as the protocol entries; the entry is removed by reference
		/// from customTimeouts.
		/// </summary>
		private void RemoveCustomTimeout(Object currentItem)
		{
			var entry = currentItem as KioSettings.UserSession.CustomTimeout;

			// If it's null, or they don't want to remove it...then abort
			if (entry == null || MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this custom timeout?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
			{
				return;
			}

			Settings.userSession.customTimeouts.Remove(entry);
		}
		#endregion
	}
}
