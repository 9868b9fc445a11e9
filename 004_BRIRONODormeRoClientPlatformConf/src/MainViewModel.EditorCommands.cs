/*
 * Builds every command the main view binds to, each as a RelayCommand property whose backing field
 * stays null until the first read and is then reused on every later read. Apart from a few
 * commands with inline logic, each one either flips one boolean visibility flag on the view model
 * or hands its work to a handler method of the class. The inline ones cancel an exit-handler add,
 * reset all settings after a confirmation prompt, and run two busy-indicator tests that drive
 * BusyState through ActionScheduler. The state touched directly here is Settings,
 * SelectedExitHandler, the two passcode fields, the visibility flags and BusyState.
 */
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
  using System;
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Interop;
  using System.Xml.Linq;
  using GongSolutions.Wpf.DragDrop;
  using BRIRONO.Shared.UtilityLib;

  /// <summary>
  /// Main View Model class that provides functionality for the main view
  /// </summary>
  internal partial class MainViewModel : PropertyNotifyBase, IDragSource, IDropTarget
  {
    #region Window Level Modals

    #region ACLRestrictions

    /// <summary>
    /// Backing field for the ACL restriction toggle; it holds null until the getter below first
    /// runs, and from then on every binding that reads the property gets this same command
    /// instance.
    /// </summary>
    private RelayCommand _toggleACLRestrictionModalVisibleCommand;
    public RelayCommand ToggleACLRestrictionModalVisibleCommand
    {
      get
      {
        // The null check is the only place the field is assigned, so the command is built once per
        // view model and never swapped; changing its behaviour at runtime would mean clearing this
        // field first.
        if (_toggleACLRestrictionModalVisibleCommand == null)
        {
          // The parameter ci is ignored; each execution negates IsACLRestrictionDialogVisible, so
          // two executions in a row leave the dialog as it started.
          _toggleACLRestrictionModalVisibleCommand = new RelayCommand(ci => IsACLRestrictionDialogVisible = !IsACLRestrictionDialogVisible);
        }

        return _toggleACLRestrictionModalVisibleCommand;
      }
    }
    #endregion

    #region AddinConfig
    /// <summary>
    /// Unlike the inline toggles, this command is given ToggleAddinConfigVisible as its action, so
    /// the add-in panel's show or hide logic, and whatever it does with the command parameter,
    /// lives in that method.
    /// </summary>
    private RelayCommand _toggleAddinConfigVisibleCommand;
    public RelayCommand ToggleAddinConfigVisibleCommand
    {
      get
      {
        if (_toggleAddinConfigVisibleCommand == null)
        {
          _toggleAddinConfigVisibleCommand = new RelayCommand(ToggleAddinConfigVisible);
        }

        return _toggleAddinConfigVisibleCommand;
      }
    }
    #endregion

    #region TabStyles

    /// <summary>
    /// Shows or hides the tab styles panel by negating IsTabStylesVisible; nothing else changes, so
    /// style edits made while the panel is open stay in place when it closes.
    /// </summary>
    private RelayCommand _toggleTabStylesVisibleCommand;
    public RelayCommand ToggleTabStylesVisibleCommand
    {
      get
      {
        if (_toggleTabStylesVisibleCommand == null)
        {
          _toggleTabStylesVisibleCommand = new RelayCommand(ci => IsTabStylesVisible = !IsTabStylesVisible);
        }

        return _toggleTabStylesVisibleCommand;
      }
    }

    #endregion

    #region DownloadRules
    /// <summary>
    /// The list toggle only flips IsDownloadRulesVisible; the editor, add and remove commands that
    /// follow forward to their handler methods, which decide what actually changes in the rule
    /// list.
    /// </summary>
    private RelayCommand _toggleDownloadRulesVisibleCommand;
    public RelayCommand ToggleDownloadRulesVisibleCommand
    {
      get
      {
        if (_toggleDownloadRulesVisibleCommand == null)
        {
          _toggleDownloadRulesVisibleCommand = new RelayCommand(ci => IsDownloadRulesVisible = !IsDownloadRulesVisible);
        }
        return _toggleDownloadRulesVisibleCommand;
      }
    }

    /// <summary>
    /// Opens or closes the single-rule editor through ToggleDownloadRuleVisible rather than a flag
    /// flip, so any work that method does on open or close happens here too.
    /// </summary>
    private RelayCommand _toggleDownloadRuleEditorVisibleCommand;
    public RelayCommand ToggleDownloadRuleEditorVisibleCommand
    {
      get
      {
        if (_toggleDownloadRuleEditorVisibleCommand == null)
        {
          _toggleDownloadRuleEditorVisibleCommand = new RelayCommand(ToggleDownloadRuleVisible);
        }
        return _toggleDownloadRuleEditorVisibleCommand;
      }
    }

    /// <summary>
    /// Forwards to AddDownloadRule with the command parameter; the add and remove pair works on the
    /// same rule list the panel above displays.
    /// </summary>
    private RelayCommand _addDownloadRuleCommand;
    public RelayCommand AddDownloadRuleCommand
    {
      get
      {
        if (_addDownloadRuleCommand == null)
        {
          _addDownloadRuleCommand = new RelayCommand(AddDownloadRule);
        }
        return _addDownloadRuleCommand;
      }
    }

    /// <summary>
    /// Forwards to RemoveDownloadRule; which rule goes is decided by that method and the parameter
    /// the view binds.
    /// </summary>
    private RelayCommand _removeDownloadRuleCommand;
    public RelayCommand RemoveDownloadRuleCommand
    {
      get
      {
        if (_removeDownloadRuleCommand == null)
        {
          _removeDownloadRuleCommand = new RelayCommand(RemoveDownloadRule);
        }
        return _removeDownloadRuleCommand;
      }
    }

    #endregion

    #region Media Capture

    /// <summary>
    /// Media capture options toggle; it negates IsMediaCaptureOptionsVisible and has no handler
    /// method behind it.
    /// </summary>
    private RelayCommand _toggleMediaCaptureOptionsVisibleCommand;
    public RelayCommand ToggleMediaCaptureOptionsVisibleCommand
    {
      get
      {
        if (_toggleMediaCaptureOptionsVisibleCommand == null)
        {
          _toggleMediaCaptureOptionsVisibleCommand = new RelayCommand(ci => IsMediaCaptureOptionsVisible = !IsMediaCaptureOptionsVisible);
        }
        return _toggleMediaCaptureOptionsVisibleCommand;
      }
    }

    #endregion

    #region Drive Browser

    /// <summary>
    /// Drive browser options toggle; the path add, remove, editor and select commands below all go
    /// through handler methods instead.
    /// </summary>
    private RelayCommand _toggleDriveBrowserVisibleCommand;
    public RelayCommand ToggleDriveBrowserVisibleCommand
    {
      get
      {
        if (_toggleDriveBrowserVisibleCommand == null)
        {
          _toggleDriveBrowserVisibleCommand = new RelayCommand(ci => IsDriveBrowserOptionsVisible = !IsDriveBrowserOptionsVisible);
        }
        return _toggleDriveBrowserVisibleCommand;
      }
    }

    /// <summary>
    /// Adds a browse path through AddDriveBrowsePath; paired with RemoveDriveBrowseRootPathCommand
    /// just below for the reverse step.
    /// </summary>
    private RelayCommand _addDriveBrowsePathCommand;
    public RelayCommand AddDriveBrowsePathCommand
    {
      get
      {
        if (_addDriveBrowsePathCommand == null)
        {
          _addDriveBrowsePathCommand = new RelayCommand(AddDriveBrowsePath);
        }
        return _addDriveBrowsePathCommand;
      }
    }

    private RelayCommand _removeDriveBrowseRootPathCommand;
    public RelayCommand RemoveDriveBrowseRootPathCommand
    {
      get
      {
        if (_removeDriveBrowseRootPathCommand == null)
        {
          _removeDriveBrowseRootPathCommand = new RelayCommand(RemoveDriveBrowseRootPath);
        }
        return _removeDriveBrowseRootPathCommand;
      }
    }

    /// <summary>
    /// Opens or closes the root path editor through ToggleDriveBrowseRootPathEditorVisible; the
    /// property and handler names differ slightly, so search by the handler when tracing it.
    /// </summary>
    private RelayCommand _toggleDriveBrowserRootPathEditorVisibleCommand;
    public RelayCommand ToggleDriveBrowserRootPathEditorVisibleCommand
    {
      get
      {
        if (_toggleDriveBrowserRootPathEditorVisibleCommand == null)
        {
          _toggleDriveBrowserRootPathEditorVisibleCommand = new RelayCommand(ToggleDriveBrowseRootPathEditorVisible);
        }
        return _toggleDriveBrowserRootPathEditorVisibleCommand;
      }
    }

    /// <summary>
    /// SelectDriveBrowsePath receives the command parameter, so the view decides what is passed in
    /// for the chosen path.
    /// </summary>
    private RelayCommand _selectDriveBrowsePathCommand;
    public RelayCommand SelectDriveBrowsePathCommand
    {
      get
      {
        if (_selectDriveBrowsePathCommand == null)
        {
          _selectDriveBrowsePathCommand = new RelayCommand(SelectDriveBrowsePath);
        }
        return _selectDriveBrowsePathCommand;
      }
    }
    #endregion

    #region Video Conferencing Options
    /// <summary>
    /// Despite the Select in its name, this command selects nothing: it negates
    /// IsVideoConfControlsSelectorVisible to show or hide the selector, and the add and remove
    /// commands below change the list.
    /// </summary>
    private RelayCommand _selectVideoConfControlCommand;
    public RelayCommand SelectVideoConfControlCommand
    {
      get
      {
        if (_selectVideoConfControlCommand == null)
        {
          _selectVideoConfControlCommand = new RelayCommand(ci => IsVideoConfControlsSelectorVisible = !IsVideoConfControlsSelectorVisible);
        }
        return _selectVideoConfControlCommand;
      }
    }

    /// <summary>
    /// Adds a video conferencing control through AddVideoConfControl with the command parameter.
    /// </summary>
    private RelayCommand _addVideoConfControlCommand;
    public RelayCommand AddVideoConfControlCommand
    {
      get
      {
        if (_addVideoConfControlCommand == null)
        {
          _addVideoConfControlCommand = new RelayCommand(AddVideoConfControl);
        }
        return _addVideoConfControlCommand;
      }
    }

    private RelayCommand _removeVideoConfControlCommand;
    public RelayCommand RemoveVideoConfControlCommand
    {
      get
      {
        if (_removeVideoConfControlCommand == null)
        {
          _removeVideoConfControlCommand = new RelayCommand(RemoveVideoConfControl);
        }
        return _removeVideoConfControlCommand;
      }
    }
    #endregion

    #region Virtual Keyboard Language Options

    /// <summary>
    /// Like the video conferencing selector above, this Select command only flips
    /// IsVKLanguageSelectorVisible; AddVKLanguage and RemoveVKLanguage do the list changes.
    /// </summary>
    private RelayCommand _selectVKLanguagesCommand;
    public RelayCommand SelectVKLanguagesCommand
    {
      get
      {
        if (_selectVKLanguagesCommand == null)
        {
          _selectVKLanguagesCommand = new RelayCommand(ci => IsVKLanguageSelectorVisible = !IsVKLanguageSelectorVisible);
        }
        return _selectVKLanguagesCommand;
      }
    }

    private RelayCommand _addVKLanguageCommand;
    public RelayCommand AddVKLanguageCommand
    {
      get
      {
        if (_addVKLanguageCommand == null)
        {
          _addVKLanguageCommand = new RelayCommand(AddVKLanguage);
        }
        return _addVKLanguageCommand;
      }
    }

    private RelayCommand _removeVKLanguageCommand;
    public RelayCommand RemoveVKLanguageCommand
    {
      get
      {
        if (_removeVKLanguageCommand == null)
        {
          _removeVKLanguageCommand = new RelayCommand(RemoveVKLanguage);
        }
        return _removeVKLanguageCommand;
      }
    }
    #endregion

    #region BasicAuth

    /// <summary>
    /// Shows or hides the basic authentication list; the details editor toggle further down is a
    /// separate flag reached through ToggleBasicAuthDetailsVisible.
    /// </summary>
    private RelayCommand _toggleBasicAuthListVisibleCommand;
    public RelayCommand ToggleBasicAuthListVisibleCommand
    {
      get
      {
        if (_toggleBasicAuthListVisibleCommand == null)
        {
          _toggleBasicAuthListVisibleCommand = new RelayCommand(ci => IsBasicAuthListVisible = !IsBasicAuthListVisible);
        }
        return _toggleBasicAuthListVisibleCommand;
      }
    }

    /// <summary>
    /// Adds an entry through AddBasicAuthEntry; removal goes through RemoveBasicAuthEntryCommand
    /// below.
    /// </summary>
    private RelayCommand _addBasicAuthEntryCommand;
    public RelayCommand AddBasicAuthEntryCommand
    {
      get
      {
        if (_addBasicAuthEntryCommand == null)
        {
          _addBasicAuthEntryCommand = new RelayCommand(AddBasicAuthEntry);
        }
        return _addBasicAuthEntryCommand;
      }
    }

    private RelayCommand _removeBasicAuthEntryCommand;
    public RelayCommand RemoveBasicAuthEntryCommand
    {
      get
      {
        if (_removeBasicAuthEntryCommand == null)
        {
          _removeBasicAuthEntryCommand = new RelayCommand(RemoveBasicAuthEntry);
        }
        return _removeBasicAuthEntryCommand;
      }
    }

    private RelayCommand _toggleBasicAuthDetailsVisibleCommand;
    public RelayCommand ToggleBasicAuthDetailsVisibleCommand
    {
      get
      {
        if (_toggleBasicAuthDetailsVisibleCommand == null)
        {
          _toggleBasicAuthDetailsVisibleCommand = new RelayCommand(ToggleBasicAuthDetailsVisible);
        }
        return _toggleBasicAuthDetailsVisibleCommand;
      }
    }
    #endregion

    #region AutoStartApps

    /// <summary>
    /// The auto-start group has no plain flag toggle: the details view, add, executable picker and
    /// remove steps all run through handler methods.
    /// </summary>
    private RelayCommand _toggleAutoStartDetailsVisibleCommand;
    public RelayCommand ToggleAutoStartDetailsVisibleCommand
    {
      get
      {
        if (_toggleAutoStartDetailsVisibleCommand == null)
        {
          _toggleAutoStartDetailsVisibleCommand = new RelayCommand(ToggleAutoStartDetailsVisible);
        }
        return _toggleAutoStartDetailsVisibleCommand;
      }
    }

    private RelayCommand _addAutoStartAppCommand;
    public RelayCommand AddAutoStartAppCommand
    {
      get
      {
        if (_addAutoStartAppCommand == null)
        {
          _addAutoStartAppCommand = new RelayCommand(AddAutoStartApp);
        }
        return _addAutoStartAppCommand;
      }
    }

    /// <summary>
    /// SelectExeFileForAutoStartApp picks the executable for an auto-start entry; the parameter the
    /// view binds reaches that method unchanged.
    /// </summary>
    private RelayCommand _selectExeFileForAutoStartAppCommand;
    public RelayCommand SelectExeFileForAutoStartAppCommand
    {
      get
      {
        if (_selectExeFileForAutoStartAppCommand == null)
        {
          _selectExeFileForAutoStartAppCommand = new RelayCommand(SelectExeFileForAutoStartApp);
        }
        return _selectExeFileForAutoStartAppCommand;
      }
    }

    private RelayCommand _removeAutoStartAppCommand;
    public RelayCommand RemoveAutoStartAppCommand
    {
      get
      {
        if (_removeAutoStartAppCommand == null)
        {
          _removeAutoStartAppCommand = new RelayCommand(RemoveAutoStartApp);
        }
        return _removeAutoStartAppCommand;
      }
    }

    #endregion

    #region About DormeRo

    /// <summary>
    /// Despite its Toggle name, this command calls OpenHelpBrowserWindow rather than negating a
    /// flag, so running it twice calls that method twice.
    /// </summary>
    private RelayCommand _toggleHelpBrowserVisibleCommand;
    public RelayCommand ToggleHelpBrowserVisibleCommand
    {
      get
      {
        if (_toggleHelpBrowserVisibleCommand == null)
        {
          _toggleHelpBrowserVisibleCommand = new RelayCommand(OpenHelpBrowserWindow);
        }
        return _toggleHelpBrowserVisibleCommand;
      }
    }

    /// <summary>
    /// About popup toggle; it negates IsAboutDormeRoVisible and nothing else.
    /// </summary>
    private RelayCommand _toggleAboutPopupVisibleCommand;
    public RelayCommand ToggleAboutPopupVisibleCommand
    {
      get
      {
        if (_toggleAboutPopupVisibleCommand == null)
        {
          _toggleAboutPopupVisibleCommand = new RelayCommand(ci => IsAboutDormeRoVisible = !IsAboutDormeRoVisible);
        }
        return _toggleAboutPopupVisibleCommand;
      }
    }

    #endregion

    #region Exit Handler

    /// <summary>
    /// Opens or closes the exit handler editor through ToggleExitHandlerEditorVisible; the cancel
    /// command below undoes an add started from that editor.
    /// </summary>
    private RelayCommand _toggleExitHandlerEditorVisibleCommand;
    public RelayCommand ToggleExitHandlerEditorVisibleCommand
    {
      get
      {
        if (_toggleExitHandlerEditorVisibleCommand == null)
        {
          _toggleExitHandlerEditorVisibleCommand = new RelayCommand(ToggleExitHandlerEditorVisible);
        }
        return _toggleExitHandlerEditorVisibleCommand;
      }
    }

    /// <summary>
    /// Cancel path for adding an exit handler: it closes the editor and discards the entry that the
    /// add started, along with any passcode typed so far.
    /// </summary>
    private RelayCommand _cancelExitHandlerAddCommand;
    public RelayCommand CancelExitHandlerAddCommand
    {
      get
      {
        if (_cancelExitHandlerAddCommand == null)
        {
          _cancelExitHandlerAddCommand = new RelayCommand(ci =>
                                                          {
                                                            // Negates the editor flag rather than setting it
                                                            // false, so the command closes the editor only when
                                                            // it is run while the editor is open.
                                                            IsExitHandlerEditorVisible = !IsExitHandlerEditorVisible;
                                                            // Takes the entry out of
                                                            // Settings.security.exitHandlers by reference; this
                                                            // must run before SelectedExitHandler is cleared,
                                                            // since after that the reference to remove is gone.
                                                            Settings.security.exitHandlers.Remove(SelectedExitHandler);
                                                            // Both passcode fields are emptied so the next time
                                                            // the editor opens it does not show a half-entered
                                                            // passcode or confirmation.
                                                            PasscodeEntered      = string.Empty;
                                                            PasscodeConfirm      = string.Empty;
                                                            // Cleared last, after the removal above has used the
                                                            // selected reference.
                                                            SelectedExitHandler  = null;
                                                          }
                                          );
        }

        return _cancelExitHandlerAddCommand;
      }
    }
    #endregion

    #region License Server

    /// <summary>
    /// License server client certificate panel toggle; negates IsLicServClientCertVisible.
    /// </summary>
    private RelayCommand _ToggleLicServClientCertVisibleCommand;
    public RelayCommand ToggleLicServClientCertVisibleCommand
    {
      get
      {
        if (_ToggleLicServClientCertVisibleCommand == null)
        {
          _ToggleLicServClientCertVisibleCommand = new RelayCommand(ci => IsLicServClientCertVisible = !IsLicServClientCertVisible);
        }
        return _ToggleLicServClientCertVisibleCommand;
      }
    }
    #endregion

    #region DormeRo Server

    /// <summary>
    /// Advanced settings panel toggle; negates IsKWSAdvSettingsVisible and has no handler method.
    /// </summary>
    private RelayCommand _ToggleKWSAdvSettingsVisibleCommand;
    public RelayCommand ToggleKWSAdvSettingsVisibleCommand
    {
      get
      {
        if (_ToggleKWSAdvSettingsVisibleCommand == null)
        {
          _ToggleKWSAdvSettingsVisibleCommand = new RelayCommand(ci => IsKWSAdvSettingsVisible = !IsKWSAdvSettingsVisible);
        }
        return _ToggleKWSAdvSettingsVisibleCommand;
      }
    }

    /// <summary>
    /// SelectClientCert is the action here, so certificate choice happens in that method with the
    /// command parameter.
    /// </summary>
    private RelayCommand _SelectClientCertCommand;
    public RelayCommand SelectClientCertCommand
    {
      get
      {
        if (_SelectClientCertCommand == null)
        {
          _SelectClientCertCommand = new RelayCommand(SelectClientCert);
        }
        return _SelectClientCertCommand;
      }
    }
    #endregion

    /// <summary>
    /// Message dialog style editor toggle; the font picker for these settings has its own command
    /// near the end.
    /// </summary>
    private RelayCommand _toggleMessageDialogStyleEditorVisibleCommand;
    public RelayCommand ToggleMessageDialogStyleEditorVisibleCommand
    {
      get
      {
        if (_toggleMessageDialogStyleEditorVisibleCommand == null)
        {
          _toggleMessageDialogStyleEditorVisibleCommand = new RelayCommand(ci => IsMessageDialogStyleEditorVisible = !IsMessageDialogStyleEditorVisible);
        }

        return _toggleMessageDialogStyleEditorVisibleCommand;
      }
    }

    #region Event Logger

    /// <summary>
    /// Adds an event log filter through AddEventLogFilter; the remove command and editor toggle
    /// that follow use the same filter list.
    /// </summary>
    private RelayCommand _addEventLogFilterCommand;
    public RelayCommand AddEventLogFilterCommand
    {
      get
      {
        if (_addEventLogFilterCommand == null)
        {
          _addEventLogFilterCommand = new RelayCommand(AddEventLogFilter);
        }
        return _addEventLogFilterCommand;
      }
    }

    private RelayCommand _removeEventLogFilterCommand;
    public RelayCommand RemoveEventLogFilterCommand
    {
      get
      {
        if (_removeEventLogFilterCommand == null)
        {
          _removeEventLogFilterCommand = new RelayCommand(RemoveEventLogFilter);
        }
        return _removeEventLogFilterCommand;
      }
    }

    /// <summary>
    /// Opens or closes the event log editor through ToggleEventLogEditorVisible rather than a flag
    /// flip.
    /// </summary>
    private RelayCommand _toggleEventLogEditorVisibleCommand;
    public RelayCommand ToggleEventLogEditorVisibleCommand
    {
      get
      {
        if (_toggleEventLogEditorVisibleCommand == null)
        {
          _toggleEventLogEditorVisibleCommand = new RelayCommand(ToggleEventLogEditorVisible);
        }
        return _toggleEventLogEditorVisibleCommand;
      }
    }
    #endregion

    #region Additional Displays

    /// <summary>
    /// ToggleEditAdditionalDisplay opens the editor for an additional display; the parameter tells
    /// that method which one.
    /// </summary>
    private RelayCommand _toggleEditAdditionalDisplayCommand;
    public RelayCommand ToggleEditAdditionalDisplayCommand
    {
      get
      {
        if (_toggleEditAdditionalDisplayCommand == null)
        {
          _toggleEditAdditionalDisplayCommand = new RelayCommand(ToggleEditAdditionalDisplay);
        }
        return _toggleEditAdditionalDisplayCommand;
      }
    }

    /// <summary>
    /// Removes an additional display through RemoveAdditionalDisplay.
    /// </summary>
    private RelayCommand _removeAdditionalDisplayCommand;
    public RelayCommand RemoveAdditionalDisplayCommand
    {
      get
      {
        if (_removeAdditionalDisplayCommand == null)
        {
          _removeAdditionalDisplayCommand = new RelayCommand(RemoveAdditionalDisplay);
        }
        return _removeAdditionalDisplayCommand;
      }
    }
    #endregion

    #region USB Device Options

    /// <summary>
    /// Adds a USB device through AddDevice; the form fill item pair below edits items inside the
    /// device settings.
    /// </summary>
    private RelayCommand _addDeviceCommand;
    public RelayCommand AddDeviceCommand
    {
      get
      {
        if (_addDeviceCommand == null)
        {
          _addDeviceCommand = new RelayCommand(AddDevice);
        }
        return _addDeviceCommand;
      }
    }

    /// <summary>
    /// Adds a form fill item through AddFormFillItem, with RemoveFormFillItem as the reverse.
    /// </summary>
    private RelayCommand _addFormFillItemCommand;
    public RelayCommand AddFormFillItemCommand
    {
      get
      {
        if (_addFormFillItemCommand == null)
        {
          _addFormFillItemCommand = new RelayCommand(AddFormFillItem);
        }
        return _addFormFillItemCommand;
      }
    }

    private RelayCommand _removeFormFillItemCommand;
    public RelayCommand RemoveFormFillItemCommand
    {
      get
      {
        if (_removeFormFillItemCommand == null)
        {
          _removeFormFillItemCommand = new RelayCommand(RemoveFormFillItem);
        }
        return _removeFormFillItemCommand;
      }
    }

    /// <summary>
    /// Opens or closes the device editor through ToggleDeviceEditorVisible; RemoveDevice, just
    /// below, removes a device entry.
    /// </summary>
    private RelayCommand _toggleDeviceEditorVisibleCommand;
    public RelayCommand ToggleDeviceEditorVisibleCommand
    {
      get
      {
        if (_toggleDeviceEditorVisibleCommand == null)
        {
          _toggleDeviceEditorVisibleCommand = new RelayCommand(ToggleDeviceEditorVisible);
        }
        return _toggleDeviceEditorVisibleCommand;
      }
    }

    private RelayCommand _removeDeviceCommand;
    public RelayCommand RemoveDeviceCommand
    {
      get
      {
        if (_removeDeviceCommand == null)
        {
          _removeDeviceCommand = new RelayCommand(RemoveDevice);
        }
        return _removeDeviceCommand;
      }
    }
    #endregion

    #region Authentication

    /// <summary>
    /// Runs TestAutoLogon; any feedback to the user comes from that method.
    /// </summary>
    private RelayCommand _testAutoLogonCommand;
    public RelayCommand TestAutoLogonCommand
    {
      get
      {
        if (_testAutoLogonCommand == null)
        {
          _testAutoLogonCommand = new RelayCommand(TestAutoLogon);
        }
        return _testAutoLogonCommand;
      }
    }
    #endregion

    #region User Specific Settings

    /// <summary>
    /// Closes the user specific settings view through CloseUserSpecificSettings;
    /// ChangeUserSpecificSettings below handles the change step.
    /// </summary>
    private RelayCommand _closeUserSpecificSettingsCommand;
    public RelayCommand CloseUserSpecificSettingsCommand
    {
      get
      {
        if (_closeUserSpecificSettingsCommand == null)
        {
          _closeUserSpecificSettingsCommand = new RelayCommand(CloseUserSpecificSettings);
        }
        return _closeUserSpecificSettingsCommand;
      }
    }

    private RelayCommand _changeUserSpecificSettingsCommand;
    public RelayCommand ChangeUserSpecificSettingsCommand
    {
      get
      {
        if (_changeUserSpecificSettingsCommand == null)
        {
          _changeUserSpecificSettingsCommand = new RelayCommand(ChangeUserSpecificSettings);
        }
        return _changeUserSpecificSettingsCommand;
      }
    }
    #endregion

    #region Help

    /// <summary>
    /// Flips BusyState.IsShowing directly; unlike the two test commands at the end it does not call
    /// InitByPercent, so only the showing flag is touched here.
    /// </summary>
    private RelayCommand _toggleWindowBusyCommand;
    public RelayCommand ToggleWindowBusyCommand
    {
      get
      {
        if (_toggleWindowBusyCommand == null)
        {
          _toggleWindowBusyCommand = new RelayCommand(ci => BusyState.IsShowing = !BusyState.IsShowing);
        }

        return _toggleWindowBusyCommand;
      }
    }

    /// <summary>
    /// Runs ElectronicallyLicense with the command parameter.
    /// </summary>
    private RelayCommand _electronicallyLicenseCommand;
    public RelayCommand ElectronicallyLicenseCommand
    {
      get
      {
        if (_electronicallyLicenseCommand == null)
        {
          _electronicallyLicenseCommand = new RelayCommand(ElectronicallyLicense);
        }
        return _electronicallyLicenseCommand;
      }
    }
    #endregion

    #region Toolbar Editor

    /// <summary>
    /// Adds a toolbar control style through AddToolbarControlStyle; RemoveToolbarControlStyleEntry
    /// further down is its reverse.
    /// </summary>
    private RelayCommand _addToolbarControlStyleCommand;
    public RelayCommand AddToolbarControlStyleCommand
    {
      get
      {
        if (_addToolbarControlStyleCommand == null)
        {
          _addToolbarControlStyleCommand = new RelayCommand(AddToolbarControlStyle);
        }

        return _addToolbarControlStyleCommand;
      }
    }

    /// <summary>
    /// EditToolbarCommand is wired to ToggleEditToolbar, so the property name and the handler name
    /// do not match.
    /// </summary>
    private RelayCommand _editToolbarCommand;
    public RelayCommand EditToolbarCommand
    {
      get
      {
        if (_editToolbarCommand == null)
        {
          _editToolbarCommand = new RelayCommand(ToggleEditToolbar);
        }
        return _editToolbarCommand;
      }
    }

    /// <summary>
    /// Toolbar body styles editor toggle; negates IsToolbarBodyStylesEditorVisible.
    /// </summary>
    private RelayCommand _toggleToolbarBodyStylesEditorVisibleCommand;
    public RelayCommand ToggleToolbarBodyStylesEditorVisibleCommand
    {
      get
      {
        if (_toggleToolbarBodyStylesEditorVisibleCommand == null)
        {
          _toggleToolbarBodyStylesEditorVisibleCommand = new RelayCommand(ci => IsToolbarBodyStylesEditorVisible = !IsToolbarBodyStylesEditorVisible);
        }

        return _toggleToolbarBodyStylesEditorVisibleCommand;
      }
    }

    /// <summary>
    /// EditToolbarControlCommand runs ToggleEditToolbarControl, again under a different name from
    /// its handler.
    /// </summary>
    private RelayCommand _editToolbarControlCommand;
    public RelayCommand EditToolbarControlCommand
    {
      get
      {
        if (_editToolbarControlCommand == null)
        {
          _editToolbarControlCommand = new RelayCommand(ToggleEditToolbarControl);
        }
        return _editToolbarControlCommand;
      }
    }

    private RelayCommand _removeToolbarControlCommand;
    public RelayCommand RemoveToolbarControlCommand
    {
      get
      {
        if (_removeToolbarControlCommand == null)
        {
          _removeToolbarControlCommand = new RelayCommand(RemoveToolbarControl);
        }
        return _removeToolbarControlCommand;
      }
    }

    /// <summary>
    /// Adds a control to a toolbar through AddToolbarControl; RemoveToolbarControl above is its
    /// reverse.
    /// </summary>
    private RelayCommand _addToolbarControlCommand;
    public RelayCommand AddToolbarControlCommand
    {
        get
        {
            if (_addToolbarControlCommand == null)
            {
                _addToolbarControlCommand = new RelayCommand(AddToolbarControl);
            }
            return _addToolbarControlCommand;
        }
    }

    private RelayCommand _removeToolbarControlStyleEntryCommand;
    public RelayCommand RemoveToolbarControlStyleEntryCommand
    {
      get
      {
        if (_removeToolbarControlStyleEntryCommand == null)
        {
          _removeToolbarControlStyleEntryCommand = new RelayCommand(RemoveToolbarControlStyleEntry);
        }

        return _removeToolbarControlStyleEntryCommand;
      }
    }

    /// <summary>
    /// Removes a whole toolbar through RemoveToolbar; AddToolbar and ToggleAddToolbarVisible below
    /// cover adding one.
    /// </summary>
    private RelayCommand _removeToolbarCommand;
    public RelayCommand RemoveToolbarCommand
    {
      get
      {
        if (_removeToolbarCommand == null)
        {
          _removeToolbarCommand = new RelayCommand(RemoveToolbar);
        }
        return _removeToolbarCommand;
      }
    }

    private RelayCommand _addToolbarCommand;
    public RelayCommand AddToolbarCommand
    {
      get
      {
        if (_addToolbarCommand == null)
        {
          _addToolbarCommand = new RelayCommand(AddToolbar);
        }
        return _addToolbarCommand;
      }
    }

    /// <summary>
    /// Shows or hides the add-toolbar view through ToggleAddToolbarVisible rather than a flag flip.
    /// </summary>
    private RelayCommand _toggleAddToolbarVisibleCommand;
    public RelayCommand ToggleAddToolbarVisibleCommand
    {
      get
      {
        if (_toggleAddToolbarVisibleCommand == null)
        {
          _toggleAddToolbarVisibleCommand = new RelayCommand(ToggleAddToolbarVisible);
        }
        return _toggleAddToolbarVisibleCommand;
      }
    }
    #endregion

    /// <summary>
    /// Deletes a child of a managed dialog through DeleteManagedDialogChild;
    /// DeleteManagedDialogCommand below removes a whole dialog instead.
    /// </summary>
    private RelayCommand _deleteManagedDialogChildCommand;

    public RelayCommand DeleteManagedDialogChildCommand
    {
      get
      {
        if (_deleteManagedDialogChildCommand == null)
        {
          _deleteManagedDialogChildCommand = new RelayCommand(DeleteManagedDialogChild);
        }
        return _deleteManagedDialogChildCommand;
      }
    }

    /// <summary>
    /// AddMDChildItem adds a child item; it is the counterpart of DeleteManagedDialogChild above.
    /// </summary>
    private RelayCommand _addMDChildItemCommand;

    public RelayCommand AddMDChildItemCommand
    {
      get
      {
        if (_addMDChildItemCommand == null)
        {
          _addMDChildItemCommand = new RelayCommand(AddMDChildItem);
        }
        return _addMDChildItemCommand;
      }
    }

    private RelayCommand _deleteManagedDialogCommand;

    public RelayCommand DeleteManagedDialogCommand
    {
      get
      {
        if (_deleteManagedDialogCommand == null)
        {
          _deleteManagedDialogCommand = new RelayCommand(DeleteManagedDialog);
        }
        return _deleteManagedDialogCommand;
      }
    }

    /// <summary>
    /// EditManagedDialogCommand runs ToggleEditManagedDialog, so the same command both opens and
    /// closes the editor.
    /// </summary>
    private RelayCommand _editManagedDialogCommand;

    public RelayCommand EditManagedDialogCommand
    {
      get
      {
        if (_editManagedDialogCommand == null)
        {
          _editManagedDialogCommand = new RelayCommand(ToggleEditManagedDialog);
        }
        return _editManagedDialogCommand;
      }
    }

    #region Scheduled Tasks

    /// <summary>
    /// Adds a scheduled task through AddNewScheduledTask; remove and editor toggle follow.
    /// </summary>
    private RelayCommand _addNewScheduledTaskCommand;
    public RelayCommand AddNewScheduledTaskCommand
    {
      get
      {
        if (_addNewScheduledTaskCommand == null)
        {
          _addNewScheduledTaskCommand = new RelayCommand(AddNewScheduledTask);
        }

        return _addNewScheduledTaskCommand;
      }
    }

    private RelayCommand _removeScheduledTaskCommand;
    public RelayCommand RemoveScheduledTaskCommand
    {
      get
      {
        if (_removeScheduledTaskCommand == null)
        {
          _removeScheduledTaskCommand = new RelayCommand(RemoveScheduledTask);
        }
        return _removeScheduledTaskCommand;
      }
    }

    /// <summary>
    /// Opens or closes the scheduled task editor through ToggleScheduledTaskEditorVisible.
    /// </summary>
    private RelayCommand _toggleScheduledTaskEditorVisibleCommand;
    public RelayCommand ToggleScheduledTaskEditorVisibleCommand
    {
      get
      {
        if (_toggleScheduledTaskEditorVisibleCommand == null)
        {
          _toggleScheduledTaskEditorVisibleCommand = new RelayCommand(ToggleScheduledTaskEditorVisible);
        }
        return _toggleScheduledTaskEditorVisibleCommand;
      }
    }
    #endregion

    /// <summary>
    /// Adds a managed dialog through AddNewManagedDialog; it sits outside the scheduled task region
    /// even though it is declared after it.
    /// </summary>
    private RelayCommand _addNewManagedDialogCommand;
    public RelayCommand AddNewManagedDialogCommand
    {
      get
      {
        if (_addNewManagedDialogCommand == null)
        {
          _addNewManagedDialogCommand = new RelayCommand(AddNewManagedDialog);
        }

        return _addNewManagedDialogCommand;
      }
    }

    #region Virtual Keyboard

    // New global commands
    private RelayCommand _enableAllKeyboardItemsCommand;
    /// <summary>
    /// Runs EnableAllKeyboardItems; with DisableAllKeyboardItems and DefaultKeyboardItems below it
    /// gives three bulk actions over the keyboard items.
    /// </summary>
    public RelayCommand EnableAllKeyboardItemsCommand
    {
        get
        {
            if (_enableAllKeyboardItemsCommand == null)
            {
                _enableAllKeyboardItemsCommand = new RelayCommand(EnableAllKeyboardItems);
            }

            return _enableAllKeyboardItemsCommand;
        }
    }

    private RelayCommand _disableAllKeyboardItemsCommand;
    public RelayCommand DisableAllKeyboardItemsCommand
    {
        get
        {
            if (_disableAllKeyboardItemsCommand == null)
            {
                _disableAllKeyboardItemsCommand = new RelayCommand(DisableAllKeyboardItems);
            }

            return _disableAllKeyboardItemsCommand;
        }
    }

    /// <summary>
    /// Runs DefaultKeyboardItems; what the defaults are is decided in that method.
    /// </summary>
    private RelayCommand _defaultKeyboardItemsCommand;
    public RelayCommand DefaultKeyboardItemsCommand
    {
        get
        {
            if (_defaultKeyboardItemsCommand == null)
            {
                _defaultKeyboardItemsCommand = new RelayCommand(DefaultKeyboardItems);
            }

            return _defaultKeyboardItemsCommand;
        }
    }

    #endregion

    #region Image Browser Wrapper
    /// <summary>
    /// Opens an image file through OpenImageFile with the command parameter.
    /// </summary>
    private RelayCommand _openImageFileCommand;
    public RelayCommand OpenImageFileCommand
    {
      get
      {
        if (_openImageFileCommand == null)
        {
          _openImageFileCommand = new RelayCommand(OpenImageFile);
        }

        return _openImageFileCommand;
      }
    }
    #endregion

    #region Export/Import Dialog

    // New global commands
    private RelayCommand _toggleExportDialogVisibleCommand;
    /// <summary>
    /// The parameter x is ignored; the command only negates IsExportDialogVisible.
    /// </summary>
    public RelayCommand ToggleExportDialogVisibleCommand
    {
      get
      {
        if (_toggleExportDialogVisibleCommand == null)
        {
          _toggleExportDialogVisibleCommand = new RelayCommand(x => IsExportDialogVisible = !IsExportDialogVisible);
        }

        return _toggleExportDialogVisibleCommand;
      }
    }

    /// <summary>
    /// A typed RelayCommand&lt;string&gt;, so ExportSettings gets its parameter as a string; a
    /// binding must supply a string CommandParameter.
    /// </summary>
    private RelayCommand<string> _exportSettingsCommand;
    public RelayCommand<string> ExportSettingsCommand
    {
      get
      {
        if (_exportSettingsCommand == null)
        {
          _exportSettingsCommand = new RelayCommand<string>(ExportSettings);
        }

        return _exportSettingsCommand;
      }
    }

    /// <summary>
    /// SelectExportFile also takes a string parameter, fed from the view's CommandParameter.
    /// </summary>
    private RelayCommand<string> _selectExportFileCommand;
    public RelayCommand<string> SelectExportFileCommand
    {
      get
      {
        if (_selectExportFileCommand == null)
        {
          _selectExportFileCommand = new RelayCommand<string>(SelectExportFile);
        }

        return _selectExportFileCommand;
      }
    }

    /// <summary>
    /// ImportSettings takes a string parameter as well, the same shape as ExportSettings above.
    /// </summary>
    private RelayCommand<string> _importSettingsCommand;
    public RelayCommand<string> ImportSettingsCommand
    {
      get
      {
        if (_importSettingsCommand == null)
        {
          _importSettingsCommand = new RelayCommand<string>(ImportSettings);
        }

        return _importSettingsCommand;
      }
    }
    #endregion

    #region Style Supplement
    /// <summary>
    /// Typed on KioSettings.UserInterface.TabStyle.StyleBase, so the binding hands ShowFontPicker
    /// the style object it works on rather than an untyped parameter.
    /// </summary>
    private RelayCommand<KioSettings.UserInterface.TabStyle.StyleBase> _showFontPickerCommand;

    public RelayCommand<KioSettings.UserInterface.TabStyle.StyleBase> ShowFontPickerCommand
    {
      get
      {
        if (_showFontPickerCommand == null)
        {
          _showFontPickerCommand = new RelayCommand<KioSettings.UserInterface.TabStyle.StyleBase>(ShowFontPicker);
        }

        return _showFontPickerCommand;
      }
    }
    #endregion

    #region MessageDialog Settings Supplement

    /// <summary>
    /// Unlike ShowFontPickerCommand this is an untyped RelayCommand, so
    /// MessageDialogSettingsFontPicker receives the parameter as a plain object.
    /// </summary>
    private RelayCommand _messageDialogSettingsFontPickerCommand;

    public RelayCommand MessageDialogSettingsFontPickerCommand
    {
      get
      {
        if (_messageDialogSettingsFontPickerCommand == null)
        {
          _messageDialogSettingsFontPickerCommand = new RelayCommand(MessageDialogSettingsFontPicker);
        }

        return _messageDialogSettingsFontPickerCommand;
      }
    }

    #endregion

    #region Reset Settings Command
    /// <summary>
    /// Replaces all settings with a fresh KioSettings after the user confirms.
    /// </summary>
    private RelayCommand _resetSettingsCommand;
    public RelayCommand ResetSettingsCommand
    {
      get
      {
        if (_resetSettingsCommand == null)
        {
          _resetSettingsCommand = new RelayCommand(
            o =>
            {
               // The prompt defaults to No and any answer other than Yes returns at once, leaving
               // Settings unchanged; on Yes the assignment below stores the new KioSettings first
               // and then sets Dirty on that same new object.
               if (ViewCallbacks.MessageBox(
                "Are you sure you want to reset the DormeRo settings?",
                "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

               (this.Settings = new KioSettings()).Dirty = true;

               // Raised only after Settings already refers to the new object, so handlers of the
               // reset event see the replaced settings.
               addinManager.RaiseResetSettings();
            }
            );
        }
        return _resetSettingsCommand;
      }
    }
    #endregion

    #region Busy Indicator testing commands

    /// <summary>
    /// Test command that runs the busy indicator from 0 up through a counted series of steps, then
    /// hides it.
    /// </summary>
    private RelayCommand _testProgressCommand;

    public RelayCommand TestProgressCommand
    {
      get
      {
        if (_testProgressCommand == null)
        {
          _testProgressCommand = new RelayCommand(_ =>
            {
              // Starts the indicator at 0.0 percent with the message Working... and showing set to
              // true.
              this.BusyState.InitByPercent(0.0, "Working...", true);

              // ActionScheduler is given the step action, a 300 millisecond span and a count of
              // 100; each step adds 1.0 to CurrentPercent, so after 100 steps it reads 100.
              ActionScheduler.DoMultiple(
                () =>
                {
                  this.BusyState.CurrentPercent += 1.0;

                  // Cycles the dots from the whole percent: at 1 gives one dot, at 2 two, at 3 the
                  // remainder 0 is turned into three, so the message runs Working., Working..,
                  // Working... and repeats.
                  var numPeriods = (int)BusyState.CurrentPercent % 3;
                  if (numPeriods == 0) numPeriods = 3;

                  var curMsg = "Working" + (new String('.', numPeriods));
                  this.BusyState.MessageText = curMsg;
                },
                TimeSpan.FromMilliseconds(300),
                100
                ).Completed += (s,e) => 
                {
                   // Completed is attached to the value DoMultiple returns; when it fires the
                   // message switches to Finished!.
                   this.BusyState.MessageText = "Finished!";
                   // One second later the indicator is reset with -1.0, an empty message and
                   // showing false, which hides it again.
                   ActionScheduler.DoOnce(() => this.BusyState.InitByPercent(-1.0, "", false), TimeSpan.FromSeconds(1));
                };
            });
        }


        return _testProgressCommand;
      }
    }

    /// <summary>
    /// Test command that sends one event query to the server and reports success or failure in a
    /// message box.
    /// </summary>
    private RelayCommand _testServerCommCommand;

    public RelayCommand TestServerCommCommand
    {
      get
      {
        if (_testServerCommCommand == null)
        {
          _testServerCommCommand = new RelayCommand(                                              
            _ =>
            {
              // Shows the busy indicator with Please wait... before the query starts.
              this.BusyState.InitByPercent(-1, "Please wait...", true);
              // Process uptime at start, kept so the handler can measure how long the query took.
              long startMs = Globals.GetProcUptimeMs();

              // A new task object is built on each execution, so handlers from earlier runs are
              // not attached to it.
              var t = new BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer.EventQueryTask(1, false); 
              // Subscribed before ExecuteAsync below, so the completion cannot be raised before a
              // handler is attached.
              t.TaskComplete += (s,a) => 
              {
                Action showDialog = () =>
                {
                  // The busy indicator is hidden inside showDialog, so it stays up until the
                  // result is about to be shown.
                  this.BusyState.IsShowing = false;

                  // A non-null Result counts as success before Exception is checked; a failure
                  // with no exception still gets an Unknown Error message.
                  if (a.Result != null)
                    ViewCallbacks.MessageBox("Communication Succeeded", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                  else if (a.Exception != null)
                    ViewCallbacks.MessageBox("Communication Failed: " + a.Exception.Message, "Failure", MessageBoxButton.OK, MessageBoxImage.Error);
                  else
                    ViewCallbacks.MessageBox("Communication Failed: Unknown Error ", "Failure", MessageBoxButton.OK, MessageBoxImage.Error);
                };

                // Need to use ActionScheduler to support DormeRo (client) must be minimized testing
                long elapsedMs = Globals.GetProcUptimeMs() - startMs;
                // Turns the elapsed time into the delay left until 2500 ms: a query that took 800
                // ms leaves a 1700 ms wait, so the dialog appears about 2.5 seconds after the
                // start.
                elapsedMs = 2500 - elapsedMs;
                // showDialog is handed to ActionScheduler with Globals.MainThreadSyncObject
                // instead of being called directly from the completion handler.
                ActionScheduler.DoOnce(showDialog, TimeSpan.FromMilliseconds(elapsedMs), Globals.MainThreadSyncObject);
              };
              // Starts the query only after the handler is in place; the command returns while it
              // is running.
              t.ExecuteAsync();
            });
        }

        return _testServerCommCommand;
      }
    }
    #endregion

    #endregion
  }
}
