/*
 * Command handlers for the main view model of the configuration tool, each receiving the command
 * parameter as currentItem and changing the shared Settings collections, visibility flags or
 * selected-item properties that the view binds to. Handlers that take two values expect a
 * List<object>, and the order of its two elements differs between handlers. Every removal first
 * asks for confirmation through ViewCallbacks.MessageBox with No as the default result. The
 * per-user dialog works in two steps: ChangeUserSpecificSettings opens CurrentUserSettings and
 * copies its values into the dialog properties, and CloseUserSpecificSettings later writes them
 * back and disposes it. AddDevice and AddToolbar open their editors after adding by calling the
 * toggle handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Windows;
using System.Windows.Media;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool {
    /// <summary>
    /// A class to handle the main window logic for KioWare Configuration Tool.
    /// This file contains the simple command handler methods.
    /// </summary>
    internal partial class MainViewModel : global::BRIRONO.DormeRo.Client.Platform.Shared.PropertyNotifyBase, GongSolutions.Wpf.DragDrop.IDragSource, GongSolutions.Wpf.DragDrop.IDropTarget {

        #region Command Handlers        
        /// <summary>
        /// This method handles the adding of a new device of the selected category.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void AddDevice(object currentItem) {
            // Each known category creates its concrete device subclass and gives it a default type
            // value.
            Shared.KioSettings.Devices.Device newDevice = null;
            // Convert.ToInt32 accepts a boxed enum, an int or a numeric string, so a parameter of
            // "1" becomes 1 and is then cast to the category with that underlying value; a null
            // parameter converts to 0.
            int intVal = Convert.ToInt32(currentItem);
            Shared.KioSettings.Devices.DeviceCategories cat = (Shared.KioSettings.Devices.DeviceCategories)intVal;
            switch (cat) {
                case Shared.KioSettings.Devices.DeviceCategories.Input:
                    newDevice = new Shared.KioSettings.Devices.InputDevice();
                    ((Shared.KioSettings.Devices.InputDevice)newDevice).type = Shared.KioSettings.Devices.InputDevice.InputDeviceTypes.CodeCorpSerial;
                    break;
                case Shared.KioSettings.Devices.DeviceCategories.Output:
                    newDevice = new Shared.KioSettings.Devices.OutputDevice();
                    ((Shared.KioSettings.Devices.OutputDevice)newDevice).type = Shared.KioSettings.Devices.OutputDevice.OutputDeviceTypes.BARCODE_PRINTER;
                    break;
                case Shared.KioSettings.Devices.DeviceCategories.Security:
                    newDevice = new Shared.KioSettings.Devices.SecurityDevice();
                    ((Shared.KioSettings.Devices.SecurityDevice)newDevice).type = Shared.KioSettings.Devices.SecurityDevice.SecurityDeviceTypes.UL;
                    break;
                case Shared.KioSettings.Devices.DeviceCategories.Monitored:
                    newDevice = new Shared.KioSettings.Devices.MonitoredDevice();
                    ((Shared.KioSettings.Devices.MonitoredDevice)newDevice).type = Shared.KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes.SystemBattery;
                    break;
            }
            // The new device is added before the editor opens, so the editor works on the instance
            // that is already in the list.
            Settings.devices.deviceList.Add(newDevice);
            // Because ToggleDeviceEditorVisible flips the flag rather than setting it, the editor
            // only opens here if it was closed before the call; it also makes the new device the
            // SelectedDevice.
            ToggleDeviceEditorVisible(newDevice);
        }
        /// <summary>
        /// This method handles the adding of a new FormFill item to the selected device.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void AddFormFillItem(object currentItem) {
            // Only an InputDevice carries formFillItems; any other parameter, including null, is
            // ignored.
            var inputDevice = currentItem as Shared.KioSettings.Devices.InputDevice;
            if (inputDevice == null) { return; }
            var item = new Shared.KioSettings.Devices.InputDevice.FormFillItem();
            inputDevice.formFillItems.Add(item);
        }
        /// <summary>
        /// This method handles the removal of a FormFill item from the currently selected device.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void RemoveFormFillItem(object currentItem) {
            // The parameter is expected as a List<object> with the owning collection at index 0
            // and the item to remove at index 1; any extra elements are ignored.
            if (currentItem == null) { return; }
            List<object> parms = currentItem as List<object>;
            if (parms == null) { return; }
            if (parms.Count < 2) { return; }
            if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this item?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)) { return; }
            // Because the collection is dynamic, Remove is resolved at run time against its actual
            // type; if the type has no matching Remove, the runtime binder throws.
            dynamic deviceFormsMapping = parms[0];
            object selectedItem = parms[1];
            deviceFormsMapping.Remove(selectedItem);
        }
        /// <summary>
        /// This method toggles the visibility of the toolbar add prompt.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void ToggleAddToolbarVisible(object currentItem) {
            // The parameter is not used; each call flips the add-toolbar prompt.
            IsNewToolbarPromptVisible = !IsNewToolbarPromptVisible;
        }
        /// <summary>
        /// This method toggles the visibility of the device editor.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void ToggleDeviceEditorVisible(object currentItem) {
            // The flag flips before the type check, so a call with a non-device parameter such as
            // null still opens or closes the editor and leaves SelectedDevice unchanged.
            IsEditDeviceVisible = !IsEditDeviceVisible;
            var curDevice = currentItem as Shared.KioSettings.Devices.Device;
            if (curDevice == null) { return; }
            SelectedDevice = curDevice;
        }
        /// <summary>
        /// This method handles the removal of the selected device from the device list.
        /// </summary>
        /// <param name="currentItem"></param>
        private void RemoveDevice(object currentItem) {
            // A null or non-device parameter returns before the confirmation prompt appears.
            var curDevice = currentItem as Shared.KioSettings.Devices.Device;
            if (curDevice == null) { return; }
            if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this device?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)) { return; }
            Settings.devices.deviceList.Remove(curDevice);
        }

        /// <summary>
        /// Copies the dialog values into CurrentUserSettings, then disposes it. CurrentUserSettings
        /// is used at the first line before the null check further down, so
        /// ChangeUserSpecificSettings must have opened it first.
        /// </summary>
        private void CloseUserSpecificSettings(object currentItem) {
            CurrentUserSettings.RunAtLogin = UserSpecificSettingsRunAtLogin;
            // This mapping reverses the one in ChangeUserSpecificSettings: Explorer is stored as
            // an empty string, DormeRo as szKwShell, and Custom as the path typed into the dialog.
            switch (WindowsShellType) {
                case WindowsShellTypes.Explorer:
                    CurrentUserSettings.Shell = string.Empty;
                    break;
                case WindowsShellTypes.DormeRo:
                    CurrentUserSettings.Shell = szKwShell;
                    break;
                case WindowsShellTypes.Custom:
                    CurrentUserSettings.Shell = UserSpecificSettingsCustomShellPath;
                    break;
                default:
                    // An unknown value throws before the dispose step, so CurrentUserSettings
                    // stays open and the dialog stays visible.
                    throw new ArgumentException("Unknown WindowsShellType: " + WindowsShellType.ToString());
            }
            // Disposing and clearing the settings here means a later open goes through
            // ChangeUserSpecificSettings again.
            if (CurrentUserSettings != null) {
                CurrentUserSettings.Dispose();
                CurrentUserSettings = null;
            }
            IsChangeUserSettingsDialogVisible = false;
        }
        /// <summary>
        /// Validates the typed account, opens that user's settings with the typed password, and
        /// loads them into the dialog properties. Every failure sets a message and error brush
        /// instead of opening the dialog.
        /// </summary>
        private void ChangeUserSpecificSettings(object currentItem) {
            try {
                string szDomain = string.Empty;
                string szUser = string.Empty;
                // Clearing the earlier result first means an old message is not shown while the
                // new attempt is checked.
                LastChangeUserSettingTestResult = null;
                LastChangeUserSettingTestResultBrush = null;

                // ParseDomainUser fills szDomain and szUser through ref; a false result means the
                // typed text could not be split into a domain and a user.
                if (!Shared.Utils.ParseDomainUser(ChangeUserSpecificSettingsUserWithDomain, null, ref szDomain, ref szUser)) {
                    LastChangeUserSettingTestResult = "The format of the username is not valid.";
                    // Every error path in this file builds the same colour brush from this hex
                    // string with a new BrushConverter.
                    LastChangeUserSettingTestResultBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF970606");
                    return;
                }

                // Parsing can succeed and still leave the user part empty, so that case is
                // rejected separately.
                if (szUser.Length == 0) {
                    LastChangeUserSettingTestResult = "Please enter a valid username.";
                    LastChangeUserSettingTestResultBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF970606");
                    return;
                }

                // Both comparisons ignore case, so an input whose user and domain match the
                // current process account in any casing, such as "admin" against "Admin", is
                // refused.
                if (string.Compare(szUser, Environment.UserName, true) == 0 && string.Compare(szDomain, Environment.UserDomainName, true) == 0) {
                    LastChangeUserSettingTestResult = "These settings cannot be changed for the currently logged in user.";
                    LastChangeUserSettingTestResultBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF970606");
                    return;
                }
                // A Win32Exception thrown by this constructor is caught below and its message is
                // shown; other exception types are not caught here.
                CurrentUserSettings = new Shared.WindowsSettings.WindowsUserSpecificSettings(szDomain, szUser, ChangeUserSpecificSettingsPassword);

                // The typed credentials are cleared only after the settings open successfully; on
                // failure they stay in the fields so they can be corrected.
                ChangeUserSpecificSettingsUserWithDomain = string.Empty;
                ChangeUserSpecificSettingsPassword = string.Empty;

                UserSpecificSettingsRunAtLogin = CurrentUserSettings.RunAtLogin;
                // Shell mapping: an empty or null shell means Explorer; a shell equal to
                // szKwShell, ignoring case, means DormeRo; any other value is treated as a custom
                // path and shown as it is.
                if (string.IsNullOrEmpty(CurrentUserSettings.Shell)) {
                    WindowsShellType = WindowsShellTypes.Explorer;
                    UserSpecificSettingsCustomShellPath = "";
                } else {
                    if (string.Compare(CurrentUserSettings.Shell, szKwShell, true) == 0) {
                        WindowsShellType = WindowsShellTypes.DormeRo;
                        UserSpecificSettingsCustomShellPath = szKwShell;
                    } else {
                        WindowsShellType = WindowsShellTypes.Custom;
                        UserSpecificSettingsCustomShellPath = CurrentUserSettings.Shell;
                    }
                }
                // The dialog becomes visible only after every step above has succeeded.
                IsChangeUserSettingsDialogVisible = true;
            } catch (System.ComponentModel.Win32Exception wex) {
                // If the constructor threw, CurrentUserSettings was not replaced and the dialog
                // flag is left unchanged.
                LastChangeUserSettingTestResult = wex.Message;
                LastChangeUserSettingTestResultBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF970606");
                return;
            }
        }
        /// <summary>
        /// Tests the auto-logon credentials by opening a WindowsUserSpecificSettings with them and
        /// disposing it straight away; success means no Win32Exception was thrown. Only the user
        /// name is checked before the attempt, so the domain and password may be empty.
        /// </summary>
        private void TestAutoLogon(object currentItem) {
            if (WindowsSystemSettings.AutoLogonSettings.DefaultUserName.Length == 0) {
                LastAutoLoginTestResult = "Please enter a valid username.";
                LastAutoLoginTestResultBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF970606");
                return;
            }
            // Both outcomes below overwrite this status before the method returns.
            LastAutoLoginTestResult = "One moment; testing...";
            LastAutoLoginTestResultBrush = Brushes.Yellow;

            try {
                // The using block is empty on purpose in the sense that constructing and disposing
                // the object is the whole test.
                using (Shared.WindowsSettings.WindowsUserSpecificSettings dummy = new Shared.WindowsSettings.WindowsUserSpecificSettings(
                    WindowsSystemSettings.AutoLogonSettings.DefaultDomainName,
                    WindowsSystemSettings.AutoLogonSettings.DefaultUserName,
                    WindowsSystemSettings.AutoLogonSettings.DefaultPassword)) {
                }
                LastAutoLoginTestResult = "Successfully logged on with these credentials.";
                LastAutoLoginTestResultBrush = Brushes.Green;
            } catch (System.ComponentModel.Win32Exception wex) {
                LastAutoLoginTestResult = wex.Message;
                LastAutoLoginTestResultBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF970606");
            }
        }
        /// <summary>
        /// This method handles the adding of a collection item to a collection.
        /// </summary>
        /// <param name="currentItem"></param>
        private void AddToolbarControlStyle(object currentItem) {
            // The parameter must be the exact style collection type; anything else returns without
            // adding.
            if (currentItem == null) { return; }
            var targetCollection = currentItem as Shared.KWObservableCollection<Shared.ToolbarStyleItem>;
            if (targetCollection == null) { return; }
            var newElement = new Shared.ToolbarStyleItem();
            targetCollection.Add(newElement);
        }
        /// <summary>
        /// This method toggles the visibility of the toolbar property editor.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void ToggleEditToolbar(object currentItem) {
            // Like the device editor toggle, the flag flips even when the parameter is not a
            // DockedUIElement, and the selection changes only when it is.
            IsEditToolbarCtlVisible = !IsEditToolbarCtlVisible;
            var curElement = currentItem as Shared.DockedUIElement;
            if (curElement == null) { return; }
            SelectedDockedUIElement = curElement;
        }        
        /// <summary>
        /// This method toggles the visibility of the exit handler editor.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void ToggleExitHandlerEditorVisible(object currentItem) {
            // If the handler editor is already visible, and we are toggling it 
            // to close, we need to check to see if the admin passcode was entered.
            // If so, we need to hash that value and put the value in the SelectedExitHandler.hashedValue
            if (IsExitHandlerEditorVisible) {
                // The passcode is hashed only when one was typed, so closing with an empty field
                // keeps the handler's earlier hashedValue.
                if (PasscodeEntered.Length > 0) {
                    SelectedExitHandler.hashedValue = Shared.Utils.CreateSHA512HashString(PasscodeEntered);
                }
                // Both passcode fields are cleared on closing, so the plain text is not still
                // there the next time the editor opens.
                PasscodeEntered = string.Empty;
                PasscodeConfirm = string.Empty;
            } else {
                // When opening, a parameter that is not an ExitHandler returns before the flag
                // flips, so the editor stays closed.
                var curHandler = currentItem as Shared.KioSettings.Security.ExitHandler;
                if (curHandler == null) { return; }
                // Opening from here always marks the handler as an existing one, not a new one.
                IsCurrentHandlerNew = false;
                SelectedExitHandler = curHandler;
            }
            // The flip comes last, so on the closing path the hash is stored before the editor
            // hides.
            IsExitHandlerEditorVisible = !IsExitHandlerEditorVisible;
        }
        /// <summary>
        /// This method opens the context menu help window.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void OpenHelpBrowserWindow(object currentItem) {
            // Each call creates a separate window bound to this view model; Show is modeless, so
            // several help windows can be open at once and all of them share its state.
            var helpBrowser = new HelpBrowserWindow();
            helpBrowser.DataContext = this;
            helpBrowser.Show();
        }
        /// <summary>
        /// This method toggles the visibility of acl editor visibility
        /// </summary>
        /// <param name="currentItem"></param>
        private void ToggleProtocolACLVisible(object currentItem) {
            // The parameter is not used.
            IsProtocolACLVisible = !IsProtocolACLVisible;
        }

        private void ToggleACLVisible(object currentitem) {
            // The branch is chosen by exact runtime type, so a subclass of these ACL types matches
            // nothing and throws below; currentitem must also be non-null for GetType.
            if (currentitem.GetType() == typeof(Shared.KioPopupUrlACL)) {
                IsPopupACLVisible = !IsPopupACLVisible;
            } else if (currentitem.GetType() == typeof(Shared.KioBrowsingUrlACL)) {
                IsBrowsingACLVisible = !IsBrowsingACLVisible;
            } else if (currentitem.GetType() == typeof(Shared.KioScriptingUrlACL)) {
                IsScriptingACLVisible = !IsScriptingACLVisible;
            } else if (currentitem.GetType() == typeof(Shared.KioDeviceUrlACL)) {
                // Flipping both flags swaps the two panels: with the device editor open and the
                // ACL editor closed, one call hides the editor and shows the ACL, and the next
                // call reverses that.
                IsEditDeviceVisible = !IsEditDeviceVisible;
                IsDeviceACLVisible = !IsDeviceACLVisible;
            } else {
                throw new ArgumentException("ToggleACLVisible: Unknown list type: " + currentitem.GetType().ToString());
            }
        }
        /// <summary>
        /// This method toggles the visibility of the toolbar control editor.
        /// </summary>
        /// <param name="currentItem"></param>
        private void ToggleEditToolbarControl(object currentItem) {
            // Same toggle pattern: the panel flips every time, and SelectedToolbarControl changes
            // only for a ToolbarControl parameter.
            IsEditToolbarControlPanelVisible = !IsEditToolbarControlPanelVisible;
            var curElement = currentItem as Shared.ToolbarControl;
            if (curElement == null) { return; }
            SelectedToolbarControl = curElement;
        }
        /// <summary>
        /// This method handles the removal of a toolbar control.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void RemoveToolbarControl(object currentItem) {
            // Unlike the other removal handlers, this one expects the item at index 0 and its
            // collection at index 1, and it needs exactly two elements.
            if (currentItem == null) { return; }
            List<object> parms = currentItem as List<object>;
            if (parms == null) { return; }
            if (parms.Count != 2) { return; }
            if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this control?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)) { return; }
            // These casts are explicit and happen after the confirmation, so wrongly typed
            // elements throw InvalidCastException after the user has answered Yes.
            Shared.ToolbarControl itemToRemove = (Shared.ToolbarControl)parms[0];
            Shared.KWObservableCollection<Shared.ToolbarControl> controlCollection = (Shared.KWObservableCollection<Shared.ToolbarControl>)parms[1];
            controlCollection.Remove(itemToRemove);
        }
        /// <summary>
        /// This method handles the start of the new toolbarcontrol creation.
        /// </summary>
        /// <param name="currentItem"></param>
        private void AddToolbarControl(object currentItem) {
            // parms[0] is a value of one of three enums, and its runtime type chooses the branch
            // below; parms[1] is the collection that receives the new control. A list that is not
            // exactly two elements long, or a value of another type, adds nothing.
            if (currentItem == null) { return; }
            List<object> parms = currentItem as List<object>;
            if (parms == null) { return; }
            if (parms.Count != 2) { return; }
            Type mode = parms[0].GetType();
            if (mode != typeof(Shared.ToolbarControlTypes) && mode != typeof(Shared.ToolbarAction) && mode != typeof(Shared.MultiStateIndicatorType)) { return; }
            Shared.ToolbarControl newElement = null;
            // Do we need to create a new generic ToolbarControl?
            if (mode == typeof(Shared.ToolbarControlTypes)) {
                Shared.ToolbarControlTypes newctlmode = (Shared.ToolbarControlTypes)parms[0];
                // Indicator and Button return without adding anything, because buttons are built
                // from a ToolbarAction value and indicators from a MultiStateIndicatorType value
                // in the branches below.
                switch (newctlmode) {
                    case Shared.ToolbarControlTypes.Picture:
                        newElement = new Shared.PictureToolbarControl();
                        break;
                    case Shared.ToolbarControlTypes.Text:
                        newElement = new Shared.TextToolbarControl();
                        break;
                    case Shared.ToolbarControlTypes.AddressBar:
                        newElement = new Shared.AddressBarToolbarControl();
                        break;
                    case Shared.ToolbarControlTypes.Indicator:
                    case Shared.ToolbarControlTypes.Button:
                        return;
                    case Shared.ToolbarControlTypes.BatteryState:
                        newElement = new Shared.BatteryStateControl();
                        break;
                }
            }
            // Do we need to create a new button control?
            if (mode == typeof(Shared.ToolbarAction)) {
                // The button's click action comes from the parameter. Its default image path is
                // reduced to the file name, URL-path encoded and placed under the Toolbars/images
                // folder of AppDataDirectory_Old.Constant; for example, a default of "C:\img\Go
                // Back.png" gives ".../Toolbars/images/Go%20Back.png". The label comes from the
                // action's description attribute.
                newElement = new Shared.ButtonToolbarControl();
                Shared.ButtonToolbarControl newCtl = (Shared.ButtonToolbarControl)newElement;
                newCtl.State.clickAction = (Shared.ToolbarAction)parms[0];
                string szImagePath = Shared.DefaultToolbarImageAttribute.GetDefaultImagePathFromAction(newCtl.State.clickAction);
                newCtl.State.image = Shared.Globals.UrlReplacement.AppDataDirectory_Old.Constant + "Toolbars/images/" + HttpUtility.UrlPathEncode(Path.GetFileName(szImagePath));
                newCtl.State.label = Shared.Utils.GetDescriptionAttribute(newCtl.State.clickAction);
            }
            // Do we need to create a new multi-state control?
            if (mode == typeof(Shared.MultiStateIndicatorType)) {
                Shared.IndicatorType type;
                Shared.ToolbarAction offAction, onAction;
                Shared.MultiStateIndicatorType indValue = (Shared.MultiStateIndicatorType)parms[0];
                // Each indicator kind maps to an IndicatorType and a pair of on and off actions;
                // BusyIndicator uses None for both actions because its images are set directly
                // below. Any other kind throws.
                switch (indValue) {
                    case Shared.MultiStateIndicatorType.BusyIndicator:
                        type = Shared.IndicatorType.Loading;
                        onAction = offAction = Shared.ToolbarAction.None;
                        break;
                    case Shared.MultiStateIndicatorType.KWNetworkState:
                        type = Shared.IndicatorType.BINARY;
                        offAction = Shared.ToolbarAction.NetworkOff;
                        onAction = Shared.ToolbarAction.NetworkOn;
                        break;
                    case Shared.MultiStateIndicatorType.RefreshStop:
                        type = Shared.IndicatorType.TRIPLE;
                        onAction = Shared.ToolbarAction.Refresh;
                        offAction = Shared.ToolbarAction.Stop;
                        break;
                    case Shared.MultiStateIndicatorType.KWBrowser:
                        type = Shared.IndicatorType.QUAD;
                        onAction = Shared.ToolbarAction.Back;
                        offAction = Shared.ToolbarAction.Forward;
                        break;
                    case Shared.MultiStateIndicatorType.Popup:
                        type = Shared.IndicatorType.POPUP;
                        onAction = Shared.ToolbarAction.CloseAllPopups;
                        offAction = Shared.ToolbarAction.ClosePopup;
                        break;
                    default:
                        throw new Exception("Unsupported multi-state indicator type.");
                }
                // The indicator is built with its type first, and then its off and on click
                // actions are assigned.
                Shared.IndicatorToolbarControl newCtl = new Shared.IndicatorToolbarControl(type);
                newElement = newCtl;
                newCtl.ControlState_Off.clickAction = offAction;
                newCtl.ControlState_On.clickAction = onAction;
                // Only the busy indicator gets fixed image files; every other kind gets its images
                // from its actions.
                if (indValue == Shared.MultiStateIndicatorType.BusyIndicator) {
                    newCtl.ControlState_Off.image = Shared.Globals.UrlReplacement.AppDataDirectory_Old.Constant + "Toolbars/images/notloadingicon.png";
                    newCtl.ControlState_On.image = Shared.Globals.UrlReplacement.AppDataDirectory_Old.Constant + "Toolbars/images/loadingicon.gif";
                } else {
                    // Each entry in states gets its image and label from its clickAction in the
                    // same way as the button branch above.
                    foreach (Shared.ButtonControlState curState in newCtl.states) {
                        string szImagePath = Shared.DefaultToolbarImageAttribute.GetDefaultImagePathFromAction(curState.clickAction);
                        curState.image = Shared.Globals.UrlReplacement.AppDataDirectory_Old.Constant + "Toolbars/images/" + HttpUtility.UrlPathEncode(Path.GetFileName(szImagePath));
                        curState.label = Shared.Utils.GetDescriptionAttribute(curState.clickAction);
                    }
                }

            }
            // Whatever branch ran, the new control is added to the collection in parms[1].
            Shared.KWObservableCollection<Shared.ToolbarControl> targetList = (Shared.KWObservableCollection<Shared.ToolbarControl>)parms[1];
            targetList.Add(newElement);
        }
        /// <summary>
        /// This method handles the creation of a new toolbar.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void AddToolbar(object currentItem) {
            // Spacers and browsers are created at once. A toolbar needs two calls: the first one
            // shows the prompt and returns, and the second one, made while the prompt is visible,
            // reads the create mode from parms[1] as 0 to cancel, 1 for an empty toolbar or 2 for
            // a copy of the default.
            if (currentItem == null) { return; }
            List<object> parms = currentItem as List<object>;
            if (parms == null) { return; }
            if (parms.Count != 2) { return; }
            Shared.DockedUIElement.ElementTypes newElementType = (Shared.DockedUIElement.ElementTypes)parms[0];
            Shared.DockedUIElement newElement = null;
            if (newElementType == Shared.DockedUIElement.ElementTypes.Spacer) {
                newElement = new Shared.DockedUISpacer();
            } else if (newElementType == Shared.DockedUIElement.ElementTypes.Browser) {
                newElement = new Shared.DockedUIBrowser();
            } else if (newElementType == Shared.DockedUIElement.ElementTypes.Toolbar) {
                if (IsNewToolbarPromptVisible) {
                    // The prompt is hidden before the mode is read, so a cancel or an unexpected
                    // mode also closes it.
                    IsNewToolbarPromptVisible = false;
                    // Are we creating an empty toolbar or a copy of the default one?
                    newElement = new Shared.DockedUIToolbar();
                    // parms[1] is unboxed to int only on this path, so it must hold a boxed int
                    // when a toolbar is created.
                    int createMode = (int)parms[1];
                    switch (createMode) {
                        case 0: // Cancel
                            return;
                        case 1: // Create empty
                            break;
                        case 2: // Create default
                            Shared.KioSettings.UserInterface.PopulateDefaultDockedUIToolbar((Shared.DockedUIToolbar)newElement);
                            break;
                        default:
                            throw new Exception("Unexpected CreateMode value in AddToolbar(): " + createMode);
                    }
                } else {
                    IsNewToolbarPromptVisible = true;
                    return;
                }
            } else {
                throw new ArgumentOutOfRangeException("Unknown value for ElementType: " + newElementType);
            }
            // The name is computed from the existing docked elements before the new one is added
            // to the list.
            newElement.name = Shared.DockedUIElement.GetNextName(newElementType, Settings.userInterface.dockedUIElements);
            Settings.userInterface.dockedUIElements.Add(newElement);
            // The new element is opened in the editor through the toggle, which flips
            // IsEditToolbarCtlVisible.
            ToggleEditToolbar(newElement);
        }
        /// <summary>
        /// This method handles the removal of a CSS style entry from a control style property.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void RemoveToolbarControlStyleEntry(object currentItem) {
            // Same contract as RemoveFormFillItem: the collection is at index 0 and the item at
            // index 1, and Remove is resolved at run time through dynamic.
            if (currentItem == null) { return; }
            List<object> parms = currentItem as List<object>;
            if (parms == null) { return; }
            if (parms.Count < 2) { return; }
            if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this style?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)) { return; }
            dynamic csvStyleItemList = parms[0];
            object selectedItem = parms[1];
            csvStyleItemList.Remove(selectedItem);
        }
        /// <summary>
        /// This method handles the removal of a toolbar .
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void RemoveToolbar(object currentItem) {
            var element = currentItem as Shared.DockedUIElement;
            if (element == null) { return; }
            // The confirmation text uses the element's elementType, so it names a toolbar, spacer
            // or browser.
            if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this " + element.elementType + "?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)) { return; }
            Settings.userInterface.dockedUIElements.Remove(element);
        }
        /// <summary>
        /// This method handles the removal of the managed dialog child item.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void DeleteManagedDialogChild(object currentItem) {
            // The child is removed from SelectedManagedDialogItem rather than from a parent passed
            // in, so that property must hold the dialog that owns the child, as
            // ToggleEditManagedDialog sets it.
            var element = currentItem as Shared.KioSettings.Security.HandledDialog.ChildControl;
            if (element == null) { return; }
            if (MessageBoxResult.Yes != ViewCallbacks.MessageBox("Are you sure you want to delete this dialog child?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)) { return; }
            SelectedManagedDialogItem.childControls.Remove(element);
        }
        /// <summary>
        /// This method handles the addition of the managed dialog child item.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void AddMDChildItem(object currentItem) {
            // The child is added to the dialog passed as the parameter and becomes the selected
            // child right away.
            var element = currentItem as Shared.KioSettings.Security.HandledDialog;
            if (element == null) { return; }
            Shared.KioSettings.Security.HandledDialog.ChildControl newChild = new Shared.KioSettings.Security.HandledDialog.ChildControl();
            element.childControls.Add(newChild);
            SelectedManagedDialogItemChild = newChild;
        }
        /// <summary>
        /// This method toggles the visibility of the browser/popup dialog editor.
        /// </summary>
        /// <param name="currentItem">The current object selected.</param>
        private void ToggleEditManagedDialog(object currentItem) {
            // Same toggle pattern: the editor flips every time, and the selection changes only for
            // a HandledDialog parameter.
            IsEditManagedDialogCtlVisible = !IsEditManagedDialogCtlVisible;
            var curElement = currentItem as Shared.KioSettings.Security.HandledDialog;
            if (curElement == null) { return; }
            SelectedManagedDialogItem = curElement;
        }
        #endregion
    }
}
