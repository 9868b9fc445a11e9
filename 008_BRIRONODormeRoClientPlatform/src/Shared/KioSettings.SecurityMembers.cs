/*
 * Holds the security part of the settings object as change-notifying properties: print blocking,
 * crash and hang detection, desktop lockdown, exit handlers, window-handling rules, URL and
 * protocol ACLs, and basic-auth credentials. Every property setter stores its value and then
 * raises PropertyChanged through PropertyNotifyBase, and computed properties (actionDesc,
 * paramsNeeded, idInHex, description, the option_* flags) are announced again whenever the value
 * they are computed from changes. The Security constructor seeds a built-in list of window rules,
 * creates the protocol, scripting and browsing ACL objects, and adds one default exit handler
 * whose passcode is kept only as a SHA-512 hash. PassCodeInUse later checks entered passcodes
 * against those hashes. Members marked [JsonIgnore] stay out of the Newtonsoft JSON form, while
 * userName and password pass through JSONEncryptedObjectConverter.
 */
using BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Xml.Serialization;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    partial class KioSettings
    {
        public partial class Security : PropertyNotifyBase
        {
            /// <summary>
            /// These initial values are what a new Security object exposes before any setter runs,
            /// and the constructor does not touch them, so showPrintBlockedMsg, crash detection,
            /// hang detection and useExitHandlers all start enabled.
            /// </summary>
            private bool _showPrintBlockedMsg = true;
            private bool _enableCrashDetection = true;
            private bool _enableHangDetection = true;
            private int _hangDetectionTimeout = 180;
            private bool _useExitHandlers = true;
            private UserInterface.VirtualKeyboardType _exitHandlerKeyboardType = UserInterface.VirtualKeyboardType.HTML;
            private UrlAclTypes _includeFramesAclMask = UrlAclTypes.Scripting;
            /// <summary>
            /// Created here so basicAuthEntries is non-null on a new object; unlike the other
            /// collections, the constructor does not rebuild it.
            /// </summary>
            private KWObservableCollection<BasicAuthEntry> _basicAuthEntries = new KWObservableCollection<KioSettings.Security.BasicAuthEntry>();

            /// <summary>
            /// Every setter in this class assigns the field first and then raises the notification,
            /// so a listener that reads the property inside its handler already sees the new value.
            /// </summary>
            public bool autoPrint
            {
                get { return _autoPrint; }
                set { _autoPrint = value; OnPropertyChanged("autoPrint"); }
            }

            public bool blockPrinting
            {
                get { return _blockPrinting; }
                set { _blockPrinting = value; OnPropertyChanged("blockPrinting"); }
            }


            public bool showPrintBlockedMsg
            {
                get { return _showPrintBlockedMsg; }
                set { _showPrintBlockedMsg = value; OnPropertyChanged("showPrintBlockedMsg"); }
            }


            public bool logHandledDialogs
            {
                get { return _logHandledDialogs; }
                set { _logHandledDialogs = value; OnPropertyChanged("logHandledDialogs"); }
            }

            public bool enableCrashDetection
            {
                get { return _enableCrashDetection; }
                set { _enableCrashDetection = value; OnPropertyChanged("enableCrashDetection"); }
            }

            public bool enableHangDetection
            {
                get { return _enableHangDetection; }
                set { _enableHangDetection = value; OnPropertyChanged("enableHangDetection"); }
            }

            /// <summary>
            /// The setter accepts any int without a range check, so 0 or a negative timeout is
            /// passed on unchanged to whatever reads it.
            /// </summary>
            public int hangDetectionTimeout
            {
                get { return _hangDetectionTimeout; }
                set { _hangDetectionTimeout = value; OnPropertyChanged("hangDetectionTimeout"); }
            }


            public bool noDesktopLockdown
            {
                get { return _noDesktopLockdown; }
                set { _noDesktopLockdown = value; OnPropertyChanged("noDesktopLockdown"); }
            }

            /// <summary>
            /// Replacing the whole collection raises exitHandlers, but adding or removing entries
            /// inside it does not call this setter and raises no exitHandlers notification from
            /// this class.
            /// </summary>
            public KWObservableCollection<ExitHandler> exitHandlers
            {
                get { return _exitHandlers; }
                set { _exitHandlers = value; OnPropertyChanged("exitHandlers"); }
            }

            /// <summary>
            /// Returns the first exit handler whose stored hash matches the given passcode
            /// according to Utils.CompareSHA512Hash, or null when none matches. The loop walks
            /// exitHandlers in collection order, so when two handlers hold the same passcode hash
            /// the earlier one wins. An empty collection returns null, and a null collection throws
            /// as soon as foreach starts. requirePasscode is not checked here, so a handler is
            /// returned on any hash match whatever its flag says.
            /// </summary>
            public ExitHandler PassCodeInUse(string PassCode)
            {
                foreach (ExitHandler eh in exitHandlers)
                    if (Utils.CompareSHA512Hash(PassCode, eh.hashedValue))
                        return eh;

                return null;
            }


            public bool useExitHandlers
            {
                get { return _useExitHandlers; }
                set { _useExitHandlers = value; OnPropertyChanged("useExitHandlers"); }
            }


            public UserInterface.VirtualKeyboardType exitHandlerKeyboardType
            {
                get { return _exitHandlerKeyboardType; }
                set { _exitHandlerKeyboardType = value; OnPropertyChanged("exitHandlerKeyboardType"); }
            }


            public KWObservableCollection<HandledDialog> handledDialogs
            {
                get { return _handledDialogs; }
                set { _handledDialogs = value; OnPropertyChanged("handledDialogs"); }
            }

            public UrlAclTypes includeFramesAclMask
            {
                get { return _includeFramesAclMask; }
                set { _includeFramesAclMask = value; OnPropertyChanged("includeFramesAclMask"); }
            }

            /// <summary>
            /// The setter replaces the whole ACL object. The constructor assigns a fresh instance,
            /// so the property is non-null on a new object unless null is assigned later.
            /// </summary>
            public ProtocolACL protocolACL
            {
                get { return _protocolACL; }
                set { _protocolACL = value; OnPropertyChanged("protocolACL"); }
            }

            /// <summary>
            /// This is a compiled pattern that exists only in memory. [JsonIgnore] keeps it out of
            /// the JSON form, so whatever Regex it holds is not restored when settings are loaded.
            /// The leading underscore is part of the public name, and the backing field carries two
            /// underscores.
            /// </summary>
            [JsonIgnore]
            public System.Text.RegularExpressions.Regex _alwaysAllowedAclUrlsRegex
            {
                get { return __alwaysAllowedAclUrlsRegex; }
                set { __alwaysAllowedAclUrlsRegex = value; OnPropertyChanged("_alwaysAllowedAclUrlsRegex"); }
            }

            public KioBrowsingUrlACL browsingACL
            {
                get { return _browsingACL; }
                set { _browsingACL = value; OnPropertyChanged("browsingACL"); }
            }

            public KioScriptingUrlACL scriptingACL
            {
                get { return _scriptingACL; }
                set { _scriptingACL = value; OnPropertyChanged("scriptingACL"); }
            }

            public KWObservableCollection<BasicAuthEntry> basicAuthEntries
            {
                get { return _basicAuthEntries; }
                set { _basicAuthEntries = value; OnPropertyChanged("basicAuthEntries"); }
            }

            /// <summary>
            /// Builds the factory defaults in a fixed order: first the handledDialogs list and its
            /// built-in window rules, then fresh protocol, scripting and browsing ACL objects, then
            /// the exit handler list with one default entry. Every assignment goes through a
            /// setter, so PropertyChanged fires during construction, before any caller could have
            /// subscribed.
            /// </summary>
            public Security()
            {
                // The collection must exist before the Add calls below. Each rule is configured
                // completely and only then appended.
                handledDialogs = new KWObservableCollection<HandledDialog>();

                // Each rule pairs a window class name and a title pattern with optional child
                // controls, each given by id, class and text pattern, and an action to take.
                // #32770 is the standard Win32 dialog box class, and most rules here use it.
                HandledDialog dlg = new HandledDialog();
                dlg.name = "On-Screen Keyboard Options";
                // Rules that use WM_CLOSE keep closeId at 0. Rules that use UseCloseID carry the
                // command id to send, as the HandledDialogActions descriptions state.
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                dlg.className = "#32770";
                dlg.titleRegex = "Options";
                dlg.showHandledMsg = false;
                dlg.handledMsg = "The Options dialog was blocked";
                HandledDialog.ChildControl osk = new HandledDialog.ChildControl();
                osk.name = "Use click sound";
                osk.id = 0x000013BB;
                osk.className = "Button";
                // In Win32 control text, & marks the underlined mnemonic letter, so the raw text
                // contains it. & has no special meaning in a regex, so the pattern matches it
                // literally.
                osk.txtRegex = @"&Use click sound";
                dlg.childControls.Add(osk);
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "File Open";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                // 2 is the Win32 IDCANCEL command id, so this rule closes the dialog as if Cancel
                // had been pressed.
                dlg.closeId = 0x00000002;
                dlg.className = "#32770";
                // The pattern is a character class repeated with *, so it can match zero
                // characters. An unanchored Regex search therefore succeeds on any title,
                // including an empty one.
                dlg.titleRegex = @"[.|\r|\n]*";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The File Open dialog was blocked";
                // The three label ids here (0x47B, 0x47A, 0x479) and the button id 1 appear again
                // in the File Save rule, where only the text patterns differ.
                HandledDialog.ChildControl fileOpenClosedItemLookIn = new HandledDialog.ChildControl();
                fileOpenClosedItemLookIn.name = "Look in";
                fileOpenClosedItemLookIn.id = 0x0000047B;
                fileOpenClosedItemLookIn.className = "Static";
                fileOpenClosedItemLookIn.txtRegex = @"Look &in:";
                dlg.childControls.Add(fileOpenClosedItemLookIn);
                HandledDialog.ChildControl fileOpenClosedItemFileName = new HandledDialog.ChildControl();
                fileOpenClosedItemFileName.name = "File name";
                fileOpenClosedItemFileName.id = 0x0000047A;
                fileOpenClosedItemFileName.className = "Static";
                fileOpenClosedItemFileName.txtRegex = @"File &name:";
                dlg.childControls.Add(fileOpenClosedItemFileName);
                HandledDialog.ChildControl fileOpenClosedItemFilesOfType = new HandledDialog.ChildControl();
                fileOpenClosedItemFilesOfType.name = "Files of Type";
                fileOpenClosedItemFilesOfType.id = 0x00000479;
                fileOpenClosedItemFilesOfType.className = "Static";
                fileOpenClosedItemFilesOfType.txtRegex = @"Files of &type:";
                dlg.childControls.Add(fileOpenClosedItemFilesOfType);
                HandledDialog.ChildControl fileOpenClosedItemOpen = new HandledDialog.ChildControl();
                fileOpenClosedItemOpen.name = "Open";
                // 1 is the Win32 IDOK command id, which the default button of standard dialogs
                // carries.
                fileOpenClosedItemOpen.id = 0x00000001;
                fileOpenClosedItemOpen.className = "Button";
                fileOpenClosedItemOpen.txtRegex = @"&Open";
                dlg.childControls.Add(fileOpenClosedItemOpen);
                handledDialogs.Add(dlg);

                // A second rule for the same kind of dialog with a different control layout: a
                // ComboBox whose text pattern accepts anything, the File name label, and the Open
                // and Cancel buttons with ids 1 and 2.
                dlg = new HandledDialog();
                dlg.name = "File Open 2";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                dlg.closeId = 0x00000002;
                dlg.className = "#32770";
                dlg.titleRegex = @"[.|\r|\n]*";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The File Open dialog was blocked";
                HandledDialog.ChildControl fileOpen2DropDown = new HandledDialog.ChildControl();
                fileOpen2DropDown.name = "Dropdown List";
                fileOpen2DropDown.id = 0x00000470;
                fileOpen2DropDown.className = "ComboBox";
                fileOpen2DropDown.txtRegex = @"[.|\r|\n]*";
                dlg.childControls.Add(fileOpen2DropDown);
                HandledDialog.ChildControl fileOpen2FileName = new HandledDialog.ChildControl();
                fileOpen2FileName.name = "File name";
                fileOpen2FileName.id = 0x0000047A;
                fileOpen2FileName.className = "Static";
                fileOpen2FileName.txtRegex = @"File &name:";
                dlg.childControls.Add(fileOpen2FileName);
                HandledDialog.ChildControl fileOpen2Open = new HandledDialog.ChildControl();
                fileOpen2Open.name = "Open";
                fileOpen2Open.id = 0x00000001;
                fileOpen2Open.className = "Button";
                fileOpen2Open.txtRegex = @"&Open";
                dlg.childControls.Add(fileOpen2Open);
                HandledDialog.ChildControl fileOpen2Cancel = new HandledDialog.ChildControl();
                fileOpen2Cancel.name = "Cancel";
                fileOpen2Cancel.id = 0x00000002;
                fileOpen2Cancel.className = "Button";
                fileOpen2Cancel.txtRegex = @"Cancel";
                dlg.childControls.Add(fileOpen2Cancel);
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "File Save";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                dlg.closeId = 0x00000002;
                dlg.className = "#32770";
                dlg.titleRegex = @"[.|\r|\n]*";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The File Save dialog was blocked";
                // Uses the same ids as the File Open labels; only the expected text changes, to
                // Save &in: and later Save as &type:.
                HandledDialog.ChildControl fileSaveSaveIn = new HandledDialog.ChildControl();
                fileSaveSaveIn.name = "Save in";
                fileSaveSaveIn.id = 0x0000047B;
                fileSaveSaveIn.className = "Static";
                fileSaveSaveIn.txtRegex = @"Save &in:";
                dlg.childControls.Add(fileSaveSaveIn);
                HandledDialog.ChildControl fileSaveFileName = new HandledDialog.ChildControl();
                fileSaveFileName.name = "File name";
                fileSaveFileName.id = 0x0000047A;
                fileSaveFileName.className = "Static";
                fileSaveFileName.txtRegex = @"File &name:";
                dlg.childControls.Add(fileSaveFileName);
                HandledDialog.ChildControl fileSaveSaveAs = new HandledDialog.ChildControl();
                fileSaveSaveAs.name = "Save as Type";
                fileSaveSaveAs.id = 0x00000479;
                fileSaveSaveAs.className = "Static";
                fileSaveSaveAs.txtRegex = @"Save as &type:";
                dlg.childControls.Add(fileSaveSaveAs);
                HandledDialog.ChildControl fileSaveSave = new HandledDialog.ChildControl();
                fileSaveSave.name = "Save";
                fileSaveSave.id = 0x00000001;
                fileSaveSave.className = "Button";
                // Unlike the Save button in the File Save 2 rule, this pattern has no & mnemonic
                // marker.
                fileSaveSave.txtRegex = @"Save";
                dlg.childControls.Add(fileSaveSave);
                handledDialogs.Add(dlg);

                // The shortest file-dialog layout in this list: only the Save and Cancel buttons
                // identify the dialog.
                dlg = new HandledDialog();
                dlg.name = "File Save 2";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                dlg.closeId = 0x00000002;
                dlg.className = "#32770";
                dlg.titleRegex = @"[.|\r|\n]*";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The File Save dialog was blocked";
                HandledDialog.ChildControl fileSave2Save = new HandledDialog.ChildControl();
                fileSave2Save.name = "Save";
                fileSave2Save.id = 0x00000001;
                fileSave2Save.className = "Button";
                fileSave2Save.txtRegex = @"&Save";
                dlg.childControls.Add(fileSave2Save);
                HandledDialog.ChildControl fileSave2Cancel = new HandledDialog.ChildControl();
                fileSave2Cancel.name = "Cancel";
                fileSave2Cancel.id = 0x00000002;
                fileSave2Cancel.className = "Button";
                fileSave2Cancel.txtRegex = @"Cancel";
                dlg.childControls.Add(fileSave2Cancel);
                handledDialogs.Add(dlg);

                // Two rules share this title. This one lists a Cancel child and uses the close id;
                // the next one has no child controls and sends WM_CLOSE.
                dlg = new HandledDialog();
                dlg.name = "Found New Hardware";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                dlg.closeId = 0x00000002;
                dlg.className = "#32770";
                // The title is a plain regex with no anchors or special characters, so a search
                // also finds it inside a longer title.
                dlg.titleRegex = "Found New Hardware";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The Found New Hardware dialog was blocked";
                HandledDialog.ChildControl newHardwareFirstControl = new HandledDialog.ChildControl();
                newHardwareFirstControl.name = "Cancel";	// actually, the control id and text: IDCANCEL, Cancel.
                newHardwareFirstControl.id = 0x00000002;
                newHardwareFirstControl.className = "Button";
                newHardwareFirstControl.txtRegex = @"[.|\r|\n]*";
                dlg.childControls.Add(newHardwareFirstControl);
                handledDialogs.Add(dlg);

                // With an empty childControls list, this rule is described only by its class name
                // and title pattern.
                dlg = new HandledDialog();
                dlg.name = "Found New Hardware 2";
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                dlg.className = "#32770";
                dlg.titleRegex = "Found New Hardware";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The Found New Hardware dialog was blocked";
                handledDialogs.Add(dlg);

                // closeId 2 equals the id of the single child button listed below, even though
                // that button's text is a remind-later choice rather than Cancel.
                dlg = new HandledDialog();
                dlg.name = "LogMeIn Update";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                dlg.closeId = 0x00000002;
                dlg.className = "#32770";
                dlg.titleRegex = "LogMeIn - Version Update";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The LogMeIn Update dialog was blocked";
                HandledDialog.ChildControl logMeInRemindMeLater = new HandledDialog.ChildControl();
                logMeInRemindMeLater.name = "Remind Me Later";
                logMeInRemindMeLater.id = 0x00000002;
                logMeInRemindMeLater.className = "Button";
                logMeInRemindMeLater.txtRegex = "&Remind Me Later";
                dlg.childControls.Add(logMeInRemindMeLater);
                handledDialogs.Add(dlg);

                // The description label accepts any text, so the second label's fixed question
                // text and the OK and Cancel buttons are what set this layout apart from the
                // others.
                dlg = new HandledDialog();
                dlg.name = "Removable Disk Autorun";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                dlg.closeId = 0x00000002;
                dlg.className = "#32770";
                dlg.titleRegex = @"[.|\r|\n]*";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The Removable Disk Autorun dialog was blocked";
                HandledDialog.ChildControl autoRunDesc = new HandledDialog.ChildControl();
                autoRunDesc.name = "Desc";
                autoRunDesc.id = 0x000003E9;
                autoRunDesc.className = "Static";
                autoRunDesc.txtRegex = @"[.|\r|\n]*";
                dlg.childControls.Add(autoRunDesc);
                HandledDialog.ChildControl autoRunWant = new HandledDialog.ChildControl();
                autoRunWant.name = "want";
                autoRunWant.id = 0x000003EA;
                autoRunWant.className = "Static";
                autoRunWant.txtRegex = @"What do you want Windows to do?";
                dlg.childControls.Add(autoRunWant);
                HandledDialog.ChildControl autoRunOk = new HandledDialog.ChildControl();
                autoRunOk.name = "OK";
                autoRunOk.id = 0x00000001;
                autoRunOk.className = "Button";
                autoRunOk.txtRegex = @"OK";
                dlg.childControls.Add(autoRunOk);
                HandledDialog.ChildControl autoRunCancel = new HandledDialog.ChildControl();
                autoRunCancel.name = "Cancel";
                autoRunCancel.id = 0x00000002;
                autoRunCancel.className = "Button";
                autoRunCancel.txtRegex = @"Cancel";
                dlg.childControls.Add(autoRunCancel);
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "Run Command";
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                dlg.className = "#32770";
                dlg.titleRegex = "Run";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The Run Command dialog was blocked";
                HandledDialog.ChildControl runCmdBrowse = new HandledDialog.ChildControl();
                runCmdBrowse.name = "Browse";
                // The dot is escaped, so Browse\.{3} matches the literal text Browse followed by
                // exactly three periods.
                runCmdBrowse.id = 0x00003000;
                runCmdBrowse.className = "Button";
                runCmdBrowse.txtRegex = @"Browse\.{3}";
                dlg.childControls.Add(runCmdBrowse);
                HandledDialog.ChildControl runCmdOk = new HandledDialog.ChildControl();
                runCmdOk.name = "OK";
                runCmdOk.id = 0x00000001;
                runCmdOk.className = "Button";
                runCmdOk.txtRegex = @"OK";
                dlg.childControls.Add(runCmdOk);
                HandledDialog.ChildControl runCmdCancel = new HandledDialog.ChildControl();
                runCmdCancel.name = "Cancel";
                runCmdCancel.id = 0x00000002;
                runCmdCancel.className = "Button";
                runCmdCancel.txtRegex = @"Cancel";
                dlg.childControls.Add(runCmdCancel);
                handledDialogs.Add(dlg);

                // No child controls: the rule relies on #32770 and this title text alone, and
                // closes with WM_CLOSE.
                dlg = new HandledDialog();
                dlg.name = "Update Delivery Failure";
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                dlg.className = "#32770";
                dlg.titleRegex = "Optional update delivery is not working";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "The Windows Update Fail dialog was blocked";
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "Windows Media Player";
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                // Here the class is an application's top-level window class rather than #32770,
                // and together with the match-anything title this rule covers every window of that
                // class.
                dlg.className = "WMPlayerApp";
                dlg.titleRegex = @"[.|\r|\n]*";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "Windows Media Player was blocked";
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "IE";
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                dlg.className = "IEFrame";
                dlg.titleRegex = @"[.|\r|\n]*";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "Internet Explorer was blocked";
                handledDialogs.Add(dlg);

                // closeId 6 is the same value as the child button's id. The next rule follows the
                // same pattern with 0x7904. Both rules have showHandledMsg false and an empty
                // handledMsg.
                dlg = new HandledDialog();
                dlg.name = "IE7 Close Tabs";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                dlg.closeId = 0x00000006;
                dlg.className = "#32770";
                dlg.titleRegex = "Internet Explorer";
                dlg.showHandledMsg = false;
                dlg.handledMsg = "";
                HandledDialog.ChildControl ie7ClosetTabsClosetTabs = new HandledDialog.ChildControl();
                ie7ClosetTabsClosetTabs.name = "Close Tabs";
                ie7ClosetTabsClosetTabs.id = 0x00000006;
                ie7ClosetTabsClosetTabs.className = "Button";
                ie7ClosetTabsClosetTabs.txtRegex = "Close &Tabs";
                dlg.childControls.Add(ie7ClosetTabsClosetTabs);
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "IE8 Close Tabs";
                dlg.action = HandledDialog.HandledDialogActions.UseCloseID;
                dlg.closeId = 0x00007904;
                dlg.className = "#32770";
                dlg.titleRegex = "Internet Explorer";
                dlg.showHandledMsg = false;
                dlg.handledMsg = "";
                HandledDialog.ChildControl ie8ClosetTabsClosetTabs = new HandledDialog.ChildControl();
                ie8ClosetTabsClosetTabs.name = "Close Tabs";
                ie8ClosetTabsClosetTabs.id = 0x00007904;
                ie8ClosetTabsClosetTabs.className = "Button";
                ie8ClosetTabsClosetTabs.txtRegex = "Close all &tabs";
                dlg.childControls.Add(ie8ClosetTabsClosetTabs);
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "IE Help";
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                // Another rule keyed on a non-dialog window class, closed with WM_CLOSE, with no
                // child controls and no message shown.
                dlg.className = "HH Parent";
                dlg.titleRegex = "Windows Internet Explorer";
                dlg.showHandledMsg = false;
                dlg.handledMsg = "";
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "Windows Help";
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                dlg.className = "HelpPane";
                dlg.titleRegex = "Windows Help";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "Windows Help was blocked";
                handledDialogs.Add(dlg);

                dlg = new HandledDialog();
                dlg.name = "Regedit";
                dlg.action = HandledDialog.HandledDialogActions.UseWMCLOSE;
                dlg.closeId = 0x00000000;
                dlg.className = "RegEdit_RegEdit";
                dlg.titleRegex = @"[.|\r|\n]*";
                dlg.showHandledMsg = true;
                dlg.handledMsg = "Regedit was blocked";
                handledDialogs.Add(dlg);

                // Each ACL is a new object owned by this Security instance. ProtocolACL's
                // constructor gives it an empty entry list with ShowBlockMsg as its only option.
                protocolACL = new ProtocolACL();
                scriptingACL = new KioScriptingUrlACL();
                browsingACL = new KioBrowsingUrlACL();

                // The collection is brand new at this point, so the Count check finds it empty and
                // the default handler below is always added.
                exitHandlers = new KWObservableCollection<KioSettings.Security.ExitHandler>();
                if (exitHandlers.Count == 0)
                {
                    // The ExitHandler constructor already sets Exit and requirePasscode true. The
                    // lines below set them again and replace the placeholder description.
                    ExitHandler eh = new ExitHandler();
                    eh.userDesc = "Default Exit Code (3523)";
                    eh.actionMask = ExitHandler.ExitActions.Exit;
                    eh.requirePasscode = true;
                    // Only the hash string from Utils.CreateSHA512HashString is stored, never the
                    // passcode itself, and PassCodeInUse compares later input against this hash.
                    eh.hashedValue = Utils.CreateSHA512HashString("3523");
                    exitHandlers.Add(eh);
                }
            }

            /// <summary>
            /// One exit option: a passcode hash, an action mask drawn from ExitActions, a flag for
            /// whether a passcode is required, and one optional string argument for actions that
            /// need it.
            /// </summary>
            public class ExitHandler : PropertyNotifyBase
            {
                /// <summary>
                /// The values are single bits from 1 to 0x40 in a uint, with Nothing as 0, so a
                /// mask can combine several. actionDesc reads each Description text back through
                /// Utils.GetDescriptionAttribute.
                /// </summary>
                public enum ExitActions : uint
                {
                    [Description("Do Nothing"), Utils.EnumIgnore]
                    Nothing = 0x0000,

                    [Description("Exit KioWare")]
                    Exit = 0x0001,

                    [Description("Restart KioWare")]
                    RestartKioWare = 0x0002,

                    [Description("Shut Down Machine")]
                    ShutDownMachine = 0x0004,

                    [Description("Restart Machine")]
                    RestartMachine = 0x0008,

                    [Description("Log Out")]
                    LogOut = 0x0010,

                    [Description("Navigate")]
                    Navigate = 0x0020,

                    [Description("Execute")]
                    Execute = 0x0040,
                }

                /// <summary>
                /// Holds a hash string, never a raw passcode. It starts empty, and PassCodeInUse
                /// compares entered passcodes against it with Utils.CompareSHA512Hash.
                /// </summary>
                private string _hashedValue = string.Empty;
                public string hashedValue
                {
                    get { return _hashedValue; }
                    set { _hashedValue = value; OnPropertyChanged("hashedValue"); }
                }

                private string _userDesc = string.Empty;
                public string userDesc
                {
                    get { return _userDesc; }
                    set { _userDesc = value; OnPropertyChanged("userDesc"); }
                }


                /// <summary>
                /// The setter also raises actionDesc and paramsNeeded, the two read-only properties
                /// computed from this mask, so listeners refresh all three together.
                /// </summary>
                private ExitActions _actionMask = ExitActions.Exit;
                public ExitActions actionMask
                {
                    get { return _actionMask; }
                    set { _actionMask = value; OnPropertyChanged("actionMask"); OnPropertyChanged("actionDesc"); OnPropertyChanged("paramsNeeded"); }
                }


                /// <summary>
                /// Counts the string arguments the action needs: 1 for Navigate or Execute,
                /// otherwise 0. The switch compares the whole mask, so a combination such as
                /// Navigate | Exit (0x21) matches no case and returns 0, as Nothing (0) does.
                /// </summary>
                public uint paramsNeeded
                {
                    get
                    {
                        switch (actionMask)
                        {
                            case ExitActions.Navigate:
                            case ExitActions.Execute:
                                return 1;
                            default:
                                return 0;
                        }
                    }
                }


                private bool _requirePasscode = true;
                public bool requirePasscode
                {
                    get { return _requirePasscode; }
                    set { _requirePasscode = value; OnPropertyChanged("requirePasscode"); }
                }

                /// <summary>
                /// Computed from actionMask on every read and never saved to JSON. For a single-bit
                /// value such as Exit, it returns that member's Description text.
                /// </summary>
                [JsonIgnore]
                public string actionDesc
                {
                    get
                    {
                        return Utils.GetDescriptionAttribute<ExitActions>(actionMask);
                    }
                }

                /// <summary>
                /// The argument for actions whose paramsNeeded is 1. It starts null, and nothing
                /// here sets or clears it when actionMask changes.
                /// </summary>
                private string _actionData1;
                public string actionData1
                {
                    get { return _actionData1; }
                    set { _actionData1 = value; OnPropertyChanged("actionData1"); }
                }


                /// <summary>
                /// Sets the defaults through the setters, which raises PropertyChanged for each one
                /// and, through actionMask, for actionDesc and paramsNeeded as well. hashedValue
                /// stays empty until it is assigned.
                /// </summary>
                public ExitHandler()
                {
                    actionMask = ExitActions.Exit;
                    userDesc = "Enter Your Description Here";
                    requirePasscode = true;
                }
            }

            /// <summary>
            /// Describes a window to recognise and how to handle it: the match data (className,
            /// titleRegex, childControls), an action, an optional command id, and a message with a
            /// flag for showing it.
            /// </summary>
            public class HandledDialog : PropertyNotifyBase
            {
                /// <summary>
                /// The values run from 0 to 4 in sequence and are not bit flags, so each rule holds
                /// exactly one action. Only UseCloseID's description refers to a command id.
                /// </summary>
                public enum HandledDialogActions
                {
                    [Description("Ignore")]
                    DoNothing = 0x00000000,
                    [Description("Send WM_COMMAND to Close ID")]
                    UseCloseID = 0x00000001,
                    [Description("Send WM_CLOSE Message")]
                    UseWMCLOSE = 0x00000002,
                    [Description("Minimize Window")]
                    Minimize = 0x00000003,
                    [Description("Hide Window")]
                    Hide = 0x00000004,
                }
                private string _name = "";
                public string name
                {
                    get { return _name; }
                    set { _name = value; OnPropertyChanged("name"); }
                }

                private HandledDialogActions _action = HandledDialogActions.UseCloseID;
                public HandledDialogActions action
                {
                    get { return _action; }
                    set { _action = value; OnPropertyChanged("action"); }
                }

                /// <summary>
                /// The command id used with UseCloseID. The built-in rules set it to 0 wherever
                /// they send WM_CLOSE.
                /// </summary>
                private int _closeId = 0x00000000;
                public int closeId
                {
                    get { return _closeId; }
                    set { _closeId = value; OnPropertyChanged("closeId"); }
                }

                private string _className = "";
                public string className
                {
                    get { return _className; }
                    set { _className = value; OnPropertyChanged("className"); }
                }

                /// <summary>
                /// The pattern text is what gets saved. _titleRegex is a separate public field,
                /// excluded from JSON, that starts null and is not updated by the titleRegex
                /// setter, so a compiled copy is kept apart from the text and is not refreshed when
                /// the text changes.
                /// </summary>
                private string _titleRegexStr = "";
                [JsonIgnore]
                public System.Text.RegularExpressions.Regex _titleRegex = null;
                public string titleRegex
                {
                    get { return _titleRegexStr; }
                    set { _titleRegexStr = value; OnPropertyChanged("titleRegex"); }
                }

                private bool _showHandledMsg = false;
                public bool showHandledMsg
                {
                    get { return _showHandledMsg; }
                    set { _showHandledMsg = value; OnPropertyChanged("showHandledMsg"); }
                }

                private string _handledMsg = "A dialog was blocked.";
                public string handledMsg
                {
                    get { return _handledMsg; }
                    set { _handledMsg = value; OnPropertyChanged("handledMsg"); }
                }

                /// <summary>
                /// Has no initialiser, so it is null until the constructor below fills it.
                /// </summary>
                private KWObservableCollection<ChildControl> _childControls;
                public KWObservableCollection<ChildControl> childControls
                {
                    get { return _childControls; }
                    set { _childControls = value; OnPropertyChanged("childControls"); }
                }

                /// <summary>
                /// The field starts out null, so this always creates an empty collection through
                /// the setter. The Security constructor depends on that when it calls
                /// childControls.Add on each new rule.
                /// </summary>
                public HandledDialog()
                {
                    if (childControls == null)
                        childControls = new KWObservableCollection<ChildControl>();
                }

                /// <summary>
                /// One control expected inside a handled window, identified by numeric id, Win32
                /// class name and a text pattern.
                /// </summary>
                public class ChildControl : PropertyNotifyBase
                {
                    private string _name;
                    public string name
                    {
                        get { return _name; }
                        set { _name = value; OnPropertyChanged("name"); }
                    }

                    /// <summary>
                    /// The setter also announces idInHex, which is computed from id.
                    /// </summary>
                    private int _id;
                    public int id
                    {
                        get { return _id; }
                        set { _id = value; OnPropertyChanged("id"); OnPropertyChanged("idInHex"); }
                    }

                    /// <summary>
                    /// Uppercase hex with no prefix or padding: 0x47A gives 47A and 0x13BB gives
                    /// 13BB. A negative id prints its 32-bit two's complement, so -1 gives
                    /// FFFFFFFF.
                    /// </summary>
                    [JsonIgnore]
                    public string idInHex
                    {
                        get { return id.ToString("X"); }
                    }

                    private string _className = "";
                    public string className
                    {
                        get { return _className; }
                        set { _className = value; OnPropertyChanged("className"); }
                    }

                    /// <summary>
                    /// The same split as titleRegex: only the text is saved, and _txtRegex is an
                    /// in-memory field that starts null and that this setter does not touch.
                    /// </summary>
                    private string _txtRegexStr = "";
                    [JsonIgnore]
                    public System.Text.RegularExpressions.Regex _txtRegex = null;
                    public string txtRegex
                    {
                        get { return _txtRegexStr; }
                        set { _txtRegexStr = value; OnPropertyChanged("txtRegex"); }
                    }
                }
            }

            /// <summary>
            /// Protocol-based blocking settings: an active switch, a list of protocol names, option
            /// bits and the text of the block message.
            /// </summary>
            public class ProtocolACL : PropertyNotifyBase
            {
                /// <summary>
                /// Each option is one bit (1, 2, 4, 8) of a uint. The enum has no [Flags]
                /// attribute, but the option_* properties below still combine and test bits with |,
                /// &amp; and ~.
                /// </summary>
                public enum AclOptions : uint
                {
                    [Description("Log Block Matches")]
                    LogBlocked = 0x00000001,
                    [Description("Do NOT Block")]
                    NoBlock = 0x00000002,
                    [Description("Show Block Message")]
                    ShowBlockMsg = 0x00000004,
                    [Description("Show URL in Block Message")]
                    ShowUrlInBlockMsg = 0x00000008,
                }

                /// <summary>
                /// One protocol name in the list. The parameterless constructor leaves protocolName
                /// null, while the other sets it through the setter.
                /// </summary>
                public class ProtocolACLEntry : PropertyNotifyBase
                {
                    private string _protocolName;

                    public string protocolName
                    {
                        get { return _protocolName; }
                        set { _protocolName = value; OnPropertyChanged("protocolName"); }
                    }

                    public ProtocolACLEntry()
                    {

                    }

                    public ProtocolACLEntry(string prot)
                    {
                        protocolName = prot;
                    }
                }

                private bool _active = true;
                public bool active
                {
                    get { return _active; }
                    set { _active = value; OnPropertyChanged("active"); }
                }

                private KWObservableCollection<ProtocolACLEntry> _list;
                public KWObservableCollection<ProtocolACLEntry> list
                {
                    get { return _list; }
                    set { _list = value; OnPropertyChanged("list"); }
                }

                /// <summary>
                /// The default is ShowBlockMsg alone (4). The setter raises options and all four
                /// option_* names, because each of those booleans is computed from this one field.
                /// </summary>
                private AclOptions _options = AclOptions.ShowBlockMsg;
                public AclOptions options
                {
                    get { return _options; }
                    set { _options = value; OnPropertyChanged("options"); OnPropertyChanged("option_LogBlockMatches"); OnPropertyChanged("option_DoNotBlock"); OnPropertyChanged("option_ShowBlockMessage"); OnPropertyChanged("option_ShowURLInBlockMessage"); }
                }

                /// <summary>
                /// Reads and writes a single bit, and every write goes back through options so its
                /// notifications fire. Starting from the default 4, setting this true gives 4 | 1 =
                /// 5; setting option_ShowBlockMessage false afterwards gives 5 &amp; ~4 = 1.
                /// [JsonIgnore] keeps these views out of JSON, since options already carries the
                /// bits.
                /// </summary>
                [JsonIgnore]
                public bool option_LogBlockMatches
                {
                    get { return (options & AclOptions.LogBlocked) != 0; }
                    set { options = value ? (options | AclOptions.LogBlocked) : (options & ~AclOptions.LogBlocked); }
                }

                [JsonIgnore]
                public bool option_DoNotBlock
                {
                    get { return (options & AclOptions.NoBlock) != 0; }
                    set { options = value ? (options | AclOptions.NoBlock) : (options & ~AclOptions.NoBlock); }
                }

                [JsonIgnore]
                public bool option_ShowBlockMessage
                {
                    get { return (options & AclOptions.ShowBlockMsg) != 0; }
                    set { options = value ? (options | AclOptions.ShowBlockMsg) : (options & ~AclOptions.ShowBlockMsg); }
                }

                /// <summary>
                /// Bit 8 is independent of bit 4: setting this true leaves ShowBlockMsg unchanged,
                /// so both bits can be on or off in any combination.
                /// </summary>
                [JsonIgnore]
                public bool option_ShowURLInBlockMessage
                {
                    get { return (options & AclOptions.ShowUrlInBlockMsg) != 0; }
                    set { options = value ? (options | AclOptions.ShowUrlInBlockMsg) : (options & ~AclOptions.ShowUrlInBlockMsg); }
                }

                private string _blockMsg = "Protocol ACL blocked a URL";
                public string blockMsg
                {
                    get { return _blockMsg; }
                    set { _blockMsg = value; OnPropertyChanged("blockMsg"); }
                }

                /// <summary>
                /// Only list needs creating here; active, options and blockMsg already have field
                /// initialisers.
                /// </summary>
                public ProtocolACL()
                {
                    list = new KWObservableCollection<ProtocolACLEntry>();
                }
            }

            /// <summary>
            /// Basic authentication settings for one host: a mode, the host and optional port it
            /// applies to, a realm, and a user name and password.
            /// </summary>
            public class BasicAuthEntry : PropertyNotifyBase
            {
                /// <summary>
                /// Sequential values from 0 to 2, one per entry. Fixed is the only mode whose
                /// description refers to stored credentials.
                /// </summary>
                public enum BasicAuthModes
                {
                    [Description("No Basic Authentication Credentials Sent")]
                    None = 0,
                    [Description("Send a Specific Set of Credentials")]
                    Fixed = 1,
                    [Description("Prompt User for Credentials")]
                    Prompt = 2,
                }
                private BasicAuthModes _mode = BasicAuthModes.None;
                public BasicAuthModes mode
                {
                    get { return _mode; }
                    set { _mode = value; OnPropertyChanged("mode"); }
                }
                /// <summary>
                /// Builds the host text, adding :port only when port.Bool is true. For host
                /// kiosk-host with port.Bool true and port.Value 8080, it returns kiosk-host:8080;
                /// with port.Bool false, it returns kiosk-host. A null host formats as empty text,
                /// which gives :8080 or an empty string.
                /// </summary>
                public string description
                {
                    get { return String.Format("{0}{1}", host, port.Bool ? ":" + port.Value : String.Empty); }
                }
                private string _host = null;
                public string host
                {
                    get { return _host; }
                    // The host and port setters also raise description, since it is computed from
                    // both. Changing Bool or Value on the existing Boolable object does not pass
                    // through the port setter and raises nothing here.
                    set { _host = value; OnPropertyChanged("host"); OnPropertyChanged("description"); }
                }
                private Boolable<int> _port = new Boolable<int>(false, 80);
                public Boolable<int> port
                {
                    get { return _port; }
                    set { _port = value; OnPropertyChanged("port"); OnPropertyChanged("description"); }
                }
                private string _realm = null;
                public string realm
                {
                    get { return _realm; }
                    set { _realm = value; OnPropertyChanged("realm"); }
                }
                private string _userName = null;
                /// <summary>
                /// Both credentials are written and read through JSONEncryptedObjectConverter
                /// instead of the default string handling. In memory they stay the strings the
                /// setters received, and both start null.
                /// </summary>
                [JsonConverter(typeof(JSONEncryptedObjectConverter))]
                public string userName
                {
                    get { return _userName; }
                    set { _userName = value; OnPropertyChanged("userName"); }
                }
                private string _password = null;
                [JsonConverter(typeof(JSONEncryptedObjectConverter))]
                public string password
                {
                    get { return _password; }
                    set { _password = value; OnPropertyChanged("password"); }
                }
            }

            /// <summary>
            /// Single-bit values, so Browsing | Scripting gives 3. includeFramesAclMask uses this
            /// type as a mask and defaults to Scripting (2).
            /// </summary>
            public enum UrlAclTypes : uint
            {
                Browsing = 0x00000001,
                Scripting = 0x00000002,
            }
        }
    }
}
