/*
 * Command handlers for a configuration tool's view model that add and remove entries in the shared
 * Settings object: exit handlers, page and domain entries for four kinds of URL ACL, heartbeat
 * event log monitors, attract displays and attract screens. Each handler receives its command
 * parameter as Object, casts or type-matches it to the shape it expects, and returns without
 * changes when it does not match. Removals of exit handlers, pages, domains and event log filters
 * first ask through ViewCallbacks.MessageBox, defaulting to No, and act only on Yes. Some handlers
 * also set selection and editor-visibility properties so the view shows an editor for the affected
 * item.
 */
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings;
using GongSolutions.Wpf.DragDrop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;
using ScriptUrlACL = BRIRONO.DormeRo.Client.Platform.Shared.KioScriptingUrlACL;
using PopupUrlACL = BRIRONO.DormeRo.Client.Platform.Shared.KioPopupUrlACL;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    partial class MainViewModel : PropertyNotifyBase, IDragSource, IDropTarget
    {
        /// <summary>
        /// Ignores currentItem: it appends a fresh ExitHandler to the settings, then selects it,
        /// flags it as new and shows the editor, so the user edits the just-added entry.
        /// </summary>
        private void AddExitHandler(Object currentItem)
        {
            var newExitHandler = new ExitHandler();

            Settings.security.exitHandlers.Add(newExitHandler);

            SelectedExitHandler = newExitHandler;
            IsCurrentHandlerNew = true;
            IsExitHandlerEditorVisible = true;
        }

        /// <summary>
        /// The count check runs before the prompt, so with a single handler left the user is not
        /// asked at all and nothing is removed.
        /// </summary>
        private void RemoveExitHandler(Object currentItem)
        {
            if (Settings.security.exitHandlers.Count < 2) // there must always be at least one exit handler
            {
                return;
            }

            // Confirm removal of exit handler
            var message = $"Are you sure you want to delete this exit handler?";
            var title = "Are you sure?";
            var button = MessageBoxButton.YesNo;
            var icon = MessageBoxImage.Question;
            var defaultResult = MessageBoxResult.No;

            var result = ViewCallbacks.MessageBox(message, title, button, icon, defaultResult);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            var selectedExitHandler = currentItem as ExitHandler;
            Settings.security.exitHandlers.Remove(selectedExitHandler);
        }

        /// <summary>
        /// Hands the details object to the view's GetClientCertificate callback, which receives the
        /// result of the cast.
        /// </summary>
        private void SelectClientCert(Object currentItem)
        {
            var certDetails = currentItem as ClientCertificateDetails;
            if (currentItem == null) return;

            ViewCallbacks.GetClientCertificate(certDetails);
        }

        /// <summary>
        /// Launches the Chrome executable at ChromeInstallPath with DebuggerURL as its command-line
        /// argument; because UseShellExecute is false, FileName must point to an executable and not
        /// to a document or URL.
        /// </summary>
        private void OpenDebuggerPort(Object currentItem)
        {
            if (!IsChromeInstalled) return; // Can't open without chrome installed

            Process.Start(new ProcessStartInfo
            {
                FileName = ChromeInstallPath,
                Arguments = DebuggerURL,
                UseShellExecute = false
            });
        }

        #region ACL Add / Remove

        /// <summary>
        /// Matches the exact runtime type of currentItem (GetType equality, so subclasses do not
        /// match) against domain entries of the four ACL action enums and appends a non-regex
        /// "index.html" page to that domain. currentItem must be non-null because GetType is called
        /// first; any other type falls through every branch and adds nothing.
        /// </summary>
        private void AddNewPage(Object currentItem)
        {
            // Read only in the scripting branch, where it stays 0, so new scripting pages always
            // start as Allow.
            int defaultActions = 0;

            if (currentItem.GetType() == typeof(Shared.KioUrlACLBase<Shared.KioBrowsingACLBase.AclActions>.DomainEntry))
            {
                var domainEntry = currentItem as Shared.KioUrlACLBase<Shared.KioBrowsingACLBase.AclActions>.DomainEntry;
                if (domainEntry == null) return;

                var newPageEntry = new Shared.KioUrlACLBase<Shared.KioBrowsingACLBase.AclActions>.PageEntry();
                newPageEntry.page = "index.html";
                newPageEntry.isRegex = false;
                // Only bit 0 of the domain's default decides the page action: a numeric default of
                // 1 gives Block, 0 or 2 give Allow.
                newPageEntry.actions = ((int)(domainEntry.defaultActions) & 0x01) == 0 ? Shared.KioBrowsingACLBase.AclActions.Allow : Shared.KioBrowsingACLBase.AclActions.Block;
                domainEntry.pageList.Add(newPageEntry);

                return;
            }
            else if (currentItem.GetType() == typeof(Shared.KioUrlACLBase<Shared.KioScriptingUrlACL.AclActions>.DomainEntry))
            {
                var domainEntry = currentItem as Shared.KioUrlACLBase<Shared.KioScriptingUrlACL.AclActions>.DomainEntry;
                if (domainEntry == null) return;

                var newPageEntry = new Shared.KioUrlACLBase<Shared.KioScriptingUrlACL.AclActions>.PageEntry();
                newPageEntry.page = "index.html";
                newPageEntry.isRegex = false;
                // defaultActions here is the local 0, not the domain's setting, so this always
                // picks Allow.
                newPageEntry.actions = defaultActions == 0 ? Shared.KioScriptingUrlACL.AclActions.Allow : Shared.KioScriptingUrlACL.AclActions.Deny;
                domainEntry.pageList.Add(newPageEntry);

                return;
            }
            else if (currentItem.GetType() == typeof(Shared.KioUrlACLBase<Shared.KioPopupUrlACL.AclActions>.DomainEntry))
            {
                var domainEntry = currentItem as Shared.KioUrlACLBase<Shared.KioPopupUrlACL.AclActions>.DomainEntry;
                if (domainEntry == null) return;

                var newPageEntry = new Shared.KioUrlACLBase<Shared.KioPopupUrlACL.AclActions>.PageEntry();
                newPageEntry.page = "index.html";
                newPageEntry.isRegex = false;
                // The mapping is reversed for popups: bit 0 clear gives Deny and bit 0 set gives
                // Allow.
                newPageEntry.actions = ((int)(domainEntry.defaultActions) & 0x01) == 0 ? Shared.KioPopupUrlACL.AclActions.Deny : Shared.KioPopupUrlACL.AclActions.Allow;
                domainEntry.pageList.Add(newPageEntry);

                return;
            }
            else if (currentItem.GetType() == typeof(Shared.KioUrlACLBase<Shared.KioDeviceUrlACL.AclActions>.DomainEntry))
            {
                var domainEntry = currentItem as Shared.KioUrlACLBase<Shared.KioDeviceUrlACL.AclActions>.DomainEntry;
                if (domainEntry == null) return;

                var newPageEntry = new Shared.KioUrlACLBase<Shared.KioDeviceUrlACL.AclActions>.PageEntry();
                newPageEntry.page = "index.html";
                newPageEntry.isRegex = false;
                // Same rule as browsing: bit 0 clear gives Allow, set gives Block.
                newPageEntry.actions = ((int)(domainEntry.defaultActions) & 0x01) == 0 ? Shared.KioDeviceUrlACL.AclActions.Allow : Shared.KioDeviceUrlACL.AclActions.Block;
                domainEntry.pageList.Add(newPageEntry);

                return;
            }
        }

        /// <summary>
        /// Expects a List&lt;Object&gt; whose first element is the page list and whose second is
        /// the page entry to remove; elements past the second are ignored. Unlike DeleteDomain, the
        /// two elements are not null-checked before the user is prompted.
        /// </summary>
        private void DeletePage(Object currentItem)
        {
            if (currentItem == null) return;

            var itemList = currentItem as List<Object>;
            if (itemList == null) return;

            if (itemList.Count < 2) return;

            // Confirm Deletion of page 
            var message = $"Are you sure you want to delete this page?";
            var title = "Are you sure?";
            var button = MessageBoxButton.YesNo;
            var icon = MessageBoxImage.Question;
            var defaultResult = MessageBoxResult.No;

            var result = ViewCallbacks.MessageBox(message, title, button, icon, defaultResult);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Declared dynamic so that one method serves every ACL's generic page list type, with
            // Remove resolved at run time against the actual list.
            dynamic pageList = itemList[0];
            dynamic pageEntry = itemList[1];

            pageList.Remove(pageEntry);
        }

        /// <summary>
        /// Same exact-type dispatch as AddNewPage, but on the observable collection of domain
        /// entries; each branch adds an "example.com" entry. currentItem must be non-null, and
        /// unmatched types add nothing.
        /// </summary>
        private void AddNewDomain(Object currentItem)
        {
            if (currentItem.GetType() == typeof(KWObservableCollection<Shared.KioUrlACLBase<Shared.KioBrowsingACLBase.AclActions>.DomainEntry>))
            {
                var domainEntries = currentItem as KWObservableCollection<Shared.KioUrlACLBase<Shared.KioBrowsingACLBase.AclActions>.DomainEntry>;

                var newDomainEntry = new Shared.KioUrlACLBase<Shared.KioBrowsingACLBase.AclActions>.DomainEntry();
                newDomainEntry.domain = "example.com";

                domainEntries.Add(newDomainEntry);

                return;
            }
            else if (currentItem.GetType() == typeof(KWObservableCollection<Shared.KioUrlACLBase<Shared.KioScriptingUrlACL.AclActions>.DomainEntry>))
            {
                var domainEntries = currentItem as KWObservableCollection<Shared.KioUrlACLBase<Shared.KioScriptingUrlACL.AclActions>.DomainEntry>;

                var newDomainEntry = new Shared.KioUrlACLBase<Shared.KioScriptingUrlACL.AclActions>.DomainEntry();
                newDomainEntry.domain = "example.com";
                // Scripting domains start at Deny and popup domains at Allow; browsing and device
                // domains keep whatever default the DomainEntry constructor sets.
                newDomainEntry.defaultActions = Shared.KioScriptingUrlACL.AclActions.Deny;

                domainEntries.Add(newDomainEntry);

                return;
            }
            else if (currentItem.GetType() == typeof(KWObservableCollection<Shared.KioUrlACLBase<Shared.KioPopupUrlACL.AclActions>.DomainEntry>))
            {
                var domainEntries = currentItem as KWObservableCollection<Shared.KioUrlACLBase<Shared.KioPopupUrlACL.AclActions>.DomainEntry>;

                var newDomainEntry = new Shared.KioUrlACLBase<Shared.KioPopupUrlACL.AclActions>.DomainEntry();
                newDomainEntry.domain = "example.com";
                newDomainEntry.defaultActions = Shared.KioPopupUrlACL.AclActions.Allow;

                domainEntries.Add(newDomainEntry);

                return;
            }
            else if (currentItem.GetType() == typeof(KWObservableCollection<Shared.KioUrlACLBase<Shared.KioDeviceUrlACL.AclActions>.DomainEntry>))
            {
                var domainEntries = currentItem as KWObservableCollection<Shared.KioUrlACLBase<Shared.KioDeviceUrlACL.AclActions>.DomainEntry>;

                var newDomainEntry = new Shared.KioUrlACLBase<Shared.KioDeviceUrlACL.AclActions>.DomainEntry();
                newDomainEntry.domain = "example.com";

                domainEntries.Add(newDomainEntry);

                return;
            }
        }

        /// <summary>
        /// Expects a List&lt;Object&gt; of an ACL object and a domain entry. Here the first element
        /// is the ACL object holding domainList, not the list itself as in DeletePage.
        /// </summary>
        private void DeleteDomain(Object currentItem)
        {
            if (currentItem == null) return;

            var itemList = currentItem as List<Object>;
            if (itemList == null) return;

            if (itemList.Count < 2) return;

            dynamic aclCollection = itemList[0];
            dynamic domainEntry = itemList[1];

            // Null elements are rejected before the prompt, so the user is never asked about an
            // entry that cannot be removed.
            if (aclCollection == null || domainEntry == null) return;

            // Confirm Deletion of Domain
            var message = $"Are you sure you want to delete this domain?";
            var title = "Are you sure?";
            var button = MessageBoxButton.YesNo;
            var icon = MessageBoxImage.Question;
            var defaultResult = MessageBoxResult.No;

            var result = ViewCallbacks.MessageBox(message, title, button, icon, defaultResult);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // domainList and Remove are bound at run time, so this works for any ACL type that
            // exposes a domainList member.
            aclCollection.domainList.Remove(domainEntry);
        }
        #endregion ACL Add / Remove

        #region Event Log Filters Add / Remove
        /// <summary>
        /// Creates a monitor for the "KW Platform" log that allows matching entries, stores it in
        /// the heartbeat settings, then opens it for editing.
        /// </summary>
        private void AddEventLogFilter(Object currentItem)
        {
            var newEventLogWatcher = new Shared.KioSettings.KioWareServer.Heartbeats.EventLogMonitor();
            newEventLogWatcher.logName = "KW Platform";
            newEventLogWatcher.matchAction = Shared.KioSettings.KioWareServer.Heartbeats.EventLogMonitor.EventLogFilterAction.AllowMatching;
            Settings.kwServer.heartbeats.eventLogMonitors.Add(newEventLogWatcher);

            // Show Editor for this item
            ToggleEventLogEditorVisible(newEventLogWatcher);
        }

        /// <summary>
        /// Unlike exit handlers, there is no minimum count, so the last event log filter can be
        /// removed.
        /// </summary>
        private void RemoveEventLogFilter(Object currentItem)
        {
            var eventLogWatcher = currentItem as Shared.KioSettings.KioWareServer.Heartbeats.EventLogMonitor;
            if (eventLogWatcher == null) return;

            // Confirm removal of Event Log
            var message = $"Are you sure you want to delete this event log filter?";
            var title = "Are you sure?";
            var button = MessageBoxButton.YesNo;
            var icon = MessageBoxImage.Question;
            var defaultResult = MessageBoxResult.No;

            var result = ViewCallbacks.MessageBox(message, title, button, icon, defaultResult);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            Settings.kwServer.heartbeats.eventLogMonitors.Remove(eventLogWatcher);
        }

        private void ToggleEventLogEditorVisible(Object currentItem)
        {
            // The flip happens before the cast, so visibility changes even when currentItem is not
            // a monitor; only the selection update depends on a valid monitor.
            IsEventLogMonitorEditorVisible = !IsEventLogMonitorEditorVisible;

            var eventLogWatcher = currentItem as Shared.KioSettings.KioWareServer.Heartbeats.EventLogMonitor;
            if (eventLogWatcher == null) return;

            SelectedEventLogMonitor = eventLogWatcher;
        }
        #endregion // Event Log Filters ADD / Remove

        #region Attract Display Add / Remove

        /// <summary>
        /// Adds a display in AttractList mode; currentItem is ignored and neither selection nor
        /// editor visibility changes.
        /// </summary>
        private void AddAttractDisplay(Object currentItem)
        {
            var newAttractScreen = new AttractDisplay();
            newAttractScreen.attractMode = AttractDisplay.AttractModes.AttractList;
            Settings.userSession.attractDisplays.Add(newAttractScreen);
        }

        private void ToggleEditAdditionalDisplay(Object currentItem)
        {
            // Same toggle-then-select order as the event log editor: an invalid parameter still
            // flips visibility but leaves SelectedAttractDisplay unchanged.
            IsAdditionalDisplaysVisible = !IsAdditionalDisplaysVisible;

            var selectedDisplay = currentItem as AttractDisplay;
            if (selectedDisplay == null) return;

            SelectedAttractDisplay = selectedDisplay;
        }

        /// <summary>
        /// Removes without a confirmation prompt, unlike the other removals here.
        /// </summary>
        private void RemoveAdditionalDisplay(Object currentItem)
        {
            var selectedDisplay = currentItem as AttractDisplay;
            if (selectedDisplay == null) return;

            Settings.userSession.attractDisplays.Remove(selectedDisplay);
        }

        /// <summary>
        /// When currentItem is not an AttractDisplay, including null, the new screen goes to the
        /// session's MainDisplay instead.
        /// </summary>
        private void AddAttractScreen(Object currentItem)
        {
            var attractDisplay = currentItem as AttractDisplay;
            if (attractDisplay == null)
            {
                attractDisplay = Settings.userSession.MainDisplay;
            }

            // New screens start with an empty URL, an override of 0 seconds and a return to the
            // start page on exit.
            var newAttractScreen = new AttractDisplay.AttractScreen();
            newAttractScreen.url = String.Empty;
            newAttractScreen.overrideSec = 0;
            newAttractScreen.exitAction = AttractDisplay.AttractScreen.ExitActions.ReturnToStartPage;
            attractDisplay.attractScreens.Add(newAttractScreen);
        }

        /// <summary>
        /// Flips UseCustomTimer on the given screen; non-screen parameters are ignored.
        /// </summary>
        private void ChangeAttractScreenMode(Object currentItem)
        {
            var attractScreen = currentItem as AttractDisplay.AttractScreen;
            if (attractScreen == null) return;

            attractScreen.UseCustomTimer = !attractScreen.UseCustomTimer;
        }
        #endregion // Attract Display Add / Remove

    }
}
