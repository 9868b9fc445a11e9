/*
 * Checks settings package files and counts their assets, repairs a freshly deserialized settings
 * object by filling in missing sections and default texts, and upgrades settings saved under older
 * class versions by reading retired fields straight from the raw JSON. GetPackageDetails reads the
 * package as a tar stream whose entries must come in a fixed order, then opens the embedded zip
 * through a view bounded to that entry's bytes. OnDeserialized runs through the serialization
 * callback attribute and may set _writeOutAfterLoading when it generates missing context ids so
 * they can be saved. OnLoadComplete applies, in ascending order, every upgrade step whose
 * threshold is above __version, then stamps SETTINGSCLASSVERSION. The nested Browser class holds
 * browser options as fields behind properties that raise change notifications.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Settings for our Web Browsing application.
    /// </summary>
    internal partial class KioSettings : PropertyNotifyBase
    {
        //
        // Gets the number and total size of the assets in a settings package
        public static void GetPackageDetails(string filePath, out int assetCount, out long assetSize)
        {
            // Wraps the cancellable overload with a fresh status object and copies its totals out.
            // A package with no assets entry returns early there, so both outputs come back as 0.
            KioSettingsPackageStatus status = new KioSettingsPackageStatus();
            // The status object is created here and never exposed, so nothing can set its Cancel
            // flag during this call.
            GetPackageDetails(filePath, status);
            assetCount = status.TotalAssetCount;
            assetSize = status.TotalAssetSize;
        }

        //
        // Gets the number and total size of the assets in a settings package, honoring cancellation
        public static void GetPackageDetails(string filePath, KioSettingsPackageStatus status)
        {
            // Resetting first keeps a reused status object from adding to an earlier call's
            // totals. It also leaves zeros behind when a package without assets returns early.
            status.TotalAssetCount = 0;
            status.TotalAssetSize = 0;

            // FileInfo.Open throws if the file does not exist or cannot be opened. No exception is
            // caught anywhere in this method, so callers must handle all failures.
            FileInfo packageFile = new FileInfo(filePath);
            // FileShare.Read lets other readers open the package while it is being scanned but
            // blocks writers until the stream is disposed.
            using (FileStream packageStream = packageFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                TarCS.TarReader reader = new TarCS.TarReader(packageStream);

                // Entries are checked by name in strict order: METADATA first, the settings file
                // second, and an optional assets archive third. A missing or misplaced required
                // entry throws a plain Exception with a message naming the problem.
                if (!reader.MoveNext(true))
                    throw new Exception("Invalid package file: No entries found.");
                // Names are compared with the ordinal string operator, so the check is
                // case-sensitive.
                if (reader.FileInfo.FileName != "METADATA")
                    throw new Exception("Invalid package file: METADATA not first entry.");

                if (!reader.MoveNext(true))
                    throw new Exception("Invalid package file: No settings entry found.");
                if (reader.FileInfo.FileName != "KioWareClientSettings.kwconfig")
                    throw new Exception("Invalid package file: KioWareClientSettings.kwconfig not second entry.");

                //
                // A package without assets is valid
                if (!reader.MoveNext(true))
                    return;
                // Any entries after the third are never read, so extra trailing entries neither
                // fail nor count.
                if (reader.FileInfo.FileName != "ASSETS.ZIP")
                    throw new Exception("Invalid package file: ASSETS.ZIP not third entry.");

                // The stream position right after moving to the assets entry is used as the start
                // of that entry's data, and the entry's size gives the length. Both are captured
                // before the zip reader starts seeking inside the stream.
                long assetsOffset = packageStream.Position;
                long assetsLength = reader.FileInfo.SizeInBytes;
                // Bounding the view to offset and length makes ZipArchive see only the embedded
                // zip's bytes. A zip reader locates its central directory from the end of the
                // stream, so it would fail on the whole tar file.
                using (BRIRONO.Shared.UtilityLib.StreamView assetsView = new BRIRONO.Shared.UtilityLib.StreamView(packageStream, assetsOffset, assetsLength, false))
                {
                    // The third ZipArchive argument is leaveOpen. Disposing the archive therefore
                    // leaves the view open, and the view's own using block closes it.
                    using (ZipArchive assets = new ZipArchive(assetsView, ZipArchiveMode.Read, true))
                    {
                        // Cancel is checked before each entry. A cancelled scan returns with
                        // partial totals, so callers must not treat them as complete. Example:
                        // entries of 10, 20 and 30 bytes give a count of 3 and a size of 60;
                        // cancelling before the third entry leaves 2 and 30.
                        foreach (ZipArchiveEntry entry in assets.Entries)
                        {
                            if (status.Cancel)
                                return;

                            status.TotalAssetCount += 1;
                            // ZipArchiveEntry.Length is the uncompressed size, so the total
                            // reflects unpacked size, not bytes in the package.
                            status.TotalAssetSize += entry.Length;
                        }
                    }
                }
            }
        }

        //
        // Fill in anything that is missing after deserialization
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Every section the JSON lacked is still null after deserialization, and later steps
            // here and in OnLoadComplete dereference them directly. Each parent is therefore
            // created before its child collections. The _callingOnDeserializedFromConstructor flag
            // shows this method also runs from a constructor.
            if (devices == null)
                devices = new Devices();
            if (devices.deviceList == null)
                devices.deviceList = new KWObservableCollection<Devices.Device>();

            if (browser == null)
                browser = new Browser();
            if (browser.downloadManager == null)
                browser.downloadManager = new Browser.DownloadManager();
            // Init and EnsureDefaultsListed are called on every load, including when the download
            // manager came from the file, not only when one was just created.
            browser.downloadManager.Init();
            browser.downloadManager.EnsureDefaultsListed();

            // Media capture texts are only filled in when DOM upload capture is overridden. Only
            // null strings are replaced, so an empty string saved in the file is kept.
            if (browser.overrideDomUploadCapture)
            {
                // userInterface may be missing from the file, so it is created here when needed.
                if (userInterface == null)
                    userInterface = new UserInterface();
                // mediaCaptureSettings is used without a null check, so it must exist on any
                // UserInterface reaching this point.
                UserInterface.MediaCaptureSettings mediaCapture = userInterface.mediaCaptureSettings;
                if (mediaCapture.initMsgText == null)
                    mediaCapture.initMsgText = StringTable.Get(StringTable.Strings.InitializingDevice);
                if (mediaCapture.windowTitle == null)
                    mediaCapture.windowTitle = StringTable.Get(StringTable.Strings.MediaCapture);
                if (mediaCapture.captureBtnText == null)
                    mediaCapture.captureBtnText = StringTable.Get(StringTable.Strings.Capture);
                if (mediaCapture.acceptBtnText == null)
                    mediaCapture.acceptBtnText = StringTable.Get(StringTable.Strings.Accept);
                if (mediaCapture.retryBtnText == null)
                    mediaCapture.retryBtnText = StringTable.Get(StringTable.Strings.Retry);
                if (mediaCapture.cancelBtnText == null)
                    mediaCapture.cancelBtnText = StringTable.Get(StringTable.Strings.Cancel);
            }

            if (security == null)
                security = new Security();
            if (security.exitHandlers == null)
                security.exitHandlers = new KWObservableCollection<Security.ExitHandler>();
            // An empty handler list gets one exit handler that exits and requires a passcode. It
            // stores only the SHA-512 hash string of a fixed code, and userDesc is the readable
            // label. A list with any entries is left untouched.
            if (security.exitHandlers.Count == 0)
            {
                security.exitHandlers.Add(new Security.ExitHandler()
                {
                    userDesc = "Default Exit Code (3523)",
                    actionMask = Security.ExitHandler.ExitActions.Exit,
                    requirePasscode = true,
                    hashedValue = Utils.CreateSHA512HashString("3523")
                });
            }

            if (userInput == null)
                userInput = new UserInput();
            if (userInput.customKeyBlockArr == null)
                userInput.customKeyBlockArr = new KWObservableCollection<int>();

            if (userInterface == null)
                userInterface = new UserInterface();
            // userInterface may already have been created in the media capture branch above; this
            // check covers the case where that branch did not run.
            if (userInterface.dockedUIElements == null)
                userInterface.dockedUIElements = new KWObservableCollection<DockedUIElement>();

            //
            // Every docked browser needs its own context
            foreach (DockedUIElement element in userInterface.dockedUIElements)
            {
                // Only elements whose type is Browser are cast to DockedUIBrowser, so other
                // element types never hit an invalid cast. A blank or whitespace id gets a new
                // GUID. Unlike the display ids below, this requests a write-out even when called
                // from the constructor.
                if (element.elementType == DockedUIElement.ElementTypes.Browser && string.IsNullOrWhiteSpace(((DockedUIBrowser)element).contextId))
                {
                    ((DockedUIBrowser)element).contextId = Guid.NewGuid().ToString();
                    _writeOutAfterLoading = true;
                }
            }

            // The HTML keyboard always ends up with at least one language entry. A default
            // LangSetting is added when the list is null or empty.
            if (userInterface.HtmlVirtKBSettings.Languages == null)
                userInterface.HtmlVirtKBSettings.Languages = new KWObservableCollection<UserInterface.HtmlVKSettings.LangSetting>();
            if (userInterface.HtmlVirtKBSettings.Languages.Count == 0)
                userInterface.HtmlVirtKBSettings.Languages.Add(new UserInterface.HtmlVKSettings.LangSetting());

            // Drive browser texts are filled in only while the drive browser is enabled, and only
            // where the value is null.
            if (userInterface.driveBrowserSettings.enabled)
            {
                UserInterface.DriveBrowserSettings driveBrowser = userInterface.driveBrowserSettings;
                if (driveBrowser.windowTitle == null)
                    driveBrowser.windowTitle = StringTable.Get(StringTable.Strings.DriveBrowserTitle);
                if (driveBrowser.descText == null)
                    driveBrowser.descText = StringTable.Get(StringTable.Strings.DriveBrowserDesc);
                if (driveBrowser.windowTitleDirMode == null)
                    driveBrowser.windowTitleDirMode = StringTable.Get(StringTable.Strings.DriveBrowserTitleDirMode);
                if (driveBrowser.descTextDirMode == null)
                    driveBrowser.descTextDirMode = StringTable.Get(StringTable.Strings.DriveBrowserDescDirMode);
                if (driveBrowser.chooseBtnText == null)
                    driveBrowser.chooseBtnText = StringTable.Get(StringTable.Strings.Choose);
                if (driveBrowser.cancelBtnText == null)
                    driveBrowser.cancelBtnText = StringTable.Get(StringTable.Strings.Cancel);
                if (driveBrowser.nameHeaderText == null)
                    driveBrowser.nameHeaderText = StringTable.Get(StringTable.Strings.Name);
                if (driveBrowser.sizeHeaderText == null)
                    driveBrowser.sizeHeaderText = StringTable.Get(StringTable.Strings.Size);
                if (driveBrowser.modTimeHeaderText == null)
                    driveBrowser.modTimeHeaderText = StringTable.Get(StringTable.Strings.ModifyTime);
            }

            if (userSession == null)
                userSession = new UserSession();
            if (userSession.attractDisplays == null)
                userSession.attractDisplays = new KWObservableCollection<UserSession.AttractDisplay>();
            // At least one attract display always exists afterwards. Code below and in
            // OnLoadComplete indexes [0] directly and relies on this. The added display starts
            // with attract mode Disabled.
            if (userSession.attractDisplays.Count < 1)
                userSession.attractDisplays.Add(new UserSession.AttractDisplay() { attractMode = UserSession.AttractDisplay.AttractModes.Disabled });
            if (userSession.customTimeouts == null)
                userSession.customTimeouts = new KWObservableCollection<UserSession.CustomTimeout>();
            if (userSession.inactivityWarning == null)
                userSession.inactivityWarning = new UserSession.InactivityWarning();

            //
            // A warning that lasts as long as the inactivity timer itself makes no sense
            if (userSession.inactivityMode == UserSession.InactivityModes.UseTimer && userSession.inactivityWarning.enabled)
            {
                // Example: a 60-second timer with a 60-second warning disables the warning, since
                // it would start as soon as the timer does. A 90-second timer with the same
                // warning keeps it. The check only runs in timer mode with the warning on.
                if (userSession.inactivityTimerSec <= userSession.inactivityWarning.duration.TotalSeconds)
                    userSession.inactivityWarning.enabled = false;
            }

            if (string.IsNullOrWhiteSpace(userSession.MainDisplay.contextId))
            {
                // The main display gets a fixed context name, while the extra displays below get
                // random GUIDs. Outside the constructor, filling in this id marks the settings for
                // writing out.
                userSession.MainDisplay.contextId = "MainBrowserContext";
                if (!_callingOnDeserializedFromConstructor)
                    _writeOutAfterLoading = true;
            }

            // Index 0 is skipped; only the additional displays get GUID contexts here.
            for (int i = 1; i < userSession.attractDisplays.Count; i++)
            {
                UserSession.AttractDisplay display = userSession.attractDisplays[i];
                if (string.IsNullOrWhiteSpace(display.contextId))
                {
                    display.contextId = Guid.NewGuid().ToString();
                    if (!_callingOnDeserializedFromConstructor)
                        _writeOutAfterLoading = true;
                }
            }
        }

        //
        // Upgrade settings written by older versions of this class
        private void OnLoadComplete(JObject rawSettings)
        {
            // A null raw object, or a JSON null, skips every upgrade step. The version is still
            // stamped at the end, so such settings are treated as current from then on.
            if (rawSettings != null && rawSettings.Type != JTokenType.Null)
            {
                // Steps are cumulative and run in ascending order. Example: a file at version 12
                // runs the steps for below 13, below 14, below 15 and the final
                // SETTINGSCLASSVERSION step, while a version 2 file runs them all.
                if (__version < 3)
                {
                    // Legacy keyboards keep their saved sizes but get pixel units. With no
                    // keyboard, the sizes are reset to those of a newly constructed UserInterface.
                    if (userInterface.enableVirtualKeyboard == UserInterface.VirtualKeyboardType.Legacy)
                    {
                        userInterface.vkHeightUnitMeasureType = Utils.SizeUnit.UnitType.Pixels;
                        userInterface.vkWidthUnitMeasureType = Utils.SizeUnit.UnitType.Pixels;
                    }
                    else if (userInterface.enableVirtualKeyboard == UserInterface.VirtualKeyboardType.None)
                    {
                        UserInterface defaults = new UserInterface();
                        userInterface.virtualKeyboardWidth = defaults.virtualKeyboardWidth;
                        userInterface.virtualKeyboardHeight = defaults.virtualKeyboardHeight;
                    }
                }

                // The popup flags are read from the raw JSON because the object no longer has
                // properties for them. A missing or non-boolean token counts as false.
                if (__version < 4)
                {
                    bool disablePopups = false;
                    bool alwaysUseTabs = false;
                    JObject oldBrowser = rawSettings["browser"] as JObject;
                    if (oldBrowser != null && oldBrowser.Type != JTokenType.Null)
                    {
                        JToken disablePopupsToken = oldBrowser["disablePopups"];
                        if (disablePopupsToken != null && disablePopupsToken.Type == JTokenType.Boolean)
                            disablePopups = disablePopupsToken.ToObject<bool>();

                        JToken alwaysUseTabsToken = oldBrowser["alwaysUseTabs"];
                        if (alwaysUseTabsToken != null && alwaysUseTabsToken.Type == JTokenType.Boolean)
                            alwaysUseTabs = alwaysUseTabsToken.ToObject<bool>();
                    }

                    if (browser == null)
                        browser = new Browser();

                    // Disabling popups wins over forcing tabs. Example: both flags true gives
                    // Disabled, only alwaysUseTabs gives ForceTabs, and neither gives Normal.
                    if (disablePopups)
                        browser.popupMode = Browser.PopupModes.Disabled;
                    else if (alwaysUseTabs)
                        browser.popupMode = Browser.PopupModes.ForceTabs;
                    else
                        browser.popupMode = Browser.PopupModes.Normal;
                }

                // The first display gets AttractList only when it has at least one attract screen,
                // and Disabled otherwise. Every other display is forced to AttractList whatever
                // its screens.
                if (__version < 5 && userSession.attractDisplays != null && userSession.attractDisplays.Count > 0)
                {
                    UserSession.AttractDisplay mainDisplay = userSession.attractDisplays[0];
                    mainDisplay.attractMode = (mainDisplay.attractScreens == null || mainDisplay.attractScreens.Count < 1)
                        ? UserSession.AttractDisplay.AttractModes.Disabled
                        : UserSession.AttractDisplay.AttractModes.AttractList;

                    for (int i = 1; i < userSession.attractDisplays.Count; i++)
                        userSession.attractDisplays[i].attractMode = UserSession.AttractDisplay.AttractModes.AttractList;
                }

                if (__version < 6)
                {
                    // Legacy is replaced by HTML for both the main keyboard and the exit handler
                    // keyboard; other keyboard types are kept.
                    if (userInterface.enableVirtualKeyboard == UserInterface.VirtualKeyboardType.Legacy)
                        userInterface.enableVirtualKeyboard = UserInterface.VirtualKeyboardType.HTML;
                    if (security.exitHandlerKeyboardType == UserInterface.VirtualKeyboardType.Legacy)
                        security.exitHandlerKeyboardType = UserInterface.VirtualKeyboardType.HTML;
                }

                // The old browser-wide start page moves to the first attract display. Only a
                // string token is copied, and any other type leaves the display's page unchanged.
                if (__version < 7)
                {
                    JObject oldBrowser = rawSettings["browser"] as JObject;
                    if (oldBrowser != null && oldBrowser.Type != JTokenType.Null)
                    {
                        JToken startPageToken = oldBrowser["startPage"];
                        if (startPageToken != null && startPageToken.Type == JTokenType.String)
                            userSession.attractDisplays[0].startPage = startPageToken.ToObject<string>();
                    }
                }

                // keepAttractPlace moves from the session level to the main display; a missing or
                // non-boolean token leaves it unchanged.
                if (__version < 8)
                {
                    JObject oldUserSession = rawSettings["userSession"] as JObject;
                    if (oldUserSession != null && oldUserSession.Type != JTokenType.Null)
                    {
                        JToken keepAttractPlaceToken = oldUserSession["keepAttractPlace"];
                        if (keepAttractPlaceToken != null && keepAttractPlaceToken.Type == JTokenType.Boolean)
                            userSession.MainDisplay.keepAttractPlace = keepAttractPlaceToken.ToObject<bool>();
                    }
                }

                // Unlike the steps around it, this one always sets the inactivity mode. Without a
                // boolean inactivityTimerEnabled in the raw JSON, the mode becomes Disabled.
                if (__version < 9)
                {
                    bool inactivityTimerEnabled = false;
                    JObject oldUserSession = rawSettings["userSession"] as JObject;
                    if (oldUserSession != null && oldUserSession.Type != JTokenType.Null)
                    {
                        JToken timerEnabledToken = oldUserSession["inactivityTimerEnabled"];
                        if (timerEnabledToken != null && timerEnabledToken.Type == JTokenType.Boolean)
                            inactivityTimerEnabled = timerEnabledToken.ToObject<bool>();
                    }

                    if (userSession == null)
                        userSession = new UserSession();

                    userSession.inactivityMode = inactivityTimerEnabled ? UserSession.InactivityModes.UseTimer : UserSession.InactivityModes.Disabled;
                }

                // The old opticZoom accepts integer or float tokens and is copied to every attract
                // display, so each display starts at the same zoom.
                if (__version < 10)
                {
                    JObject oldBrowser = rawSettings["browser"] as JObject;
                    if (oldBrowser != null && oldBrowser.Type != JTokenType.Null)
                    {
                        JToken opticZoomToken = oldBrowser["opticZoom"];
                        if (opticZoomToken != null && (opticZoomToken.Type == JTokenType.Float || opticZoomToken.Type == JTokenType.Integer))
                        {
                            double opticZoom = opticZoomToken.ToObject<double>();
                            for (int i = 0; i < userSession.attractDisplays.Count; i++)
                                userSession.attractDisplays[i].opticZoom = opticZoom;
                        }
                    }
                }

                if (__version < 11)
                {
                    JObject oldUserInterface = rawSettings["userInterface"] as JObject;
                    if (oldUserInterface != null && oldUserInterface.Type != JTokenType.Null)
                    {
                        JObject oldDriveBrowser = oldUserInterface["driveBrowserSettings"] as JObject;
                        if (oldDriveBrowser != null && oldDriveBrowser.Type != JTokenType.Null)
                        {
                            // This step only runs when rootPaths is a non-empty array. The roots
                            // list is replaced, not appended to.
                            JArray rootPaths = oldDriveBrowser["rootPaths"] as JArray;
                            if (rootPaths != null && rootPaths.Type != JTokenType.Null && rootPaths.Count > 0)
                            {
                                userInterface.driveBrowserSettings.roots = new KWObservableCollection<UserInterface.DriveBrowserSettings.RootPath>();

                                //
                                // The first root becomes the default root and takes over the old filters
                                UserInterface.DriveBrowserSettings.RootPath root = userInterface.driveBrowserSettings.defaultRoot = new UserInterface.DriveBrowserSettings.RootPath();
                                root.path = rootPaths[0].ToObject<string>();
                                // With directories hidden, the filter becomes a regex that matches
                                // only an empty string. Otherwise the old directory regex is
                                // copied, and either way the filter is marked as a regex.
                                if (!oldDriveBrowser["showDirs"].ToObject<bool>())
                                    root.dirFilter.filter = "^$";
                                else
                                    root.dirFilter.filter = oldDriveBrowser["dirFilterRegex"].ToObject<string>();
                                root.dirFilter.isRegex = true;
                                root.fileFilter.filter = oldDriveBrowser["fileFilter"].ToObject<string>();
                                root.fileFilter.isRegex = oldDriveBrowser["fileFilterIsRegex"].ToObject<bool>();

                                for (int i = 1; i < rootPaths.Count; i++)
                                {
                                    root = new UserInterface.DriveBrowserSettings.RootPath();
                                    root.path = rootPaths[i].ToObject<string>();
                                    userInterface.driveBrowserSettings.roots.Add(root);
                                }
                            }
                        }
                    }
                }

                if (__version < 12)
                {
                    JObject oldUserInterface = rawSettings["userInterface"] as JObject;
                    if (oldUserInterface != null && oldUserInterface.Type != JTokenType.Null)
                    {
                        JObject oldHtmlVK = oldUserInterface["HtmlVirtKBSettings"] as JObject;
                        if (oldHtmlVK != null && oldHtmlVK.Type != JTokenType.Null)
                        {
                            // The old single-language setting becomes a one-entry Languages list
                            // that replaces any list already present. Language is copied only when
                            // its token exists and is not null.
                            userInterface.HtmlVirtKBSettings.Languages = new KWObservableCollection<UserInterface.HtmlVKSettings.LangSetting>();
                            UserInterface.HtmlVKSettings.LangSetting langSetting = new UserInterface.HtmlVKSettings.LangSetting();
                            JToken languageToken = oldHtmlVK["Language"];
                            if (languageToken != null && languageToken.Type != JTokenType.Null)
                                langSetting.Language = languageToken.ToObject<string>();
                            userInterface.HtmlVirtKBSettings.Languages.Add(langSetting);
                        }
                    }
                }

                if (__version < 13)
                {
                    JObject oldUserInterface = rawSettings["userInterface"] as JObject;
                    if (oldUserInterface != null && oldUserInterface.Type != JTokenType.Null)
                    {
                        JObject oldDriveBrowser = oldUserInterface["driveBrowserSettings"] as JObject;
                        if (oldDriveBrowser != null && oldDriveBrowser.Type != JTokenType.Null)
                        {
                            // The old window width and height become a SizeUnit with pixel units
                            // on both axes.
                            userInterface.driveBrowserSettings.windowSize = new Utils.SizeUnit(
                                oldDriveBrowser["windowWidth"].ToObject<int>(),
                                oldDriveBrowser["windowHeight"].ToObject<int>(),
                                Utils.SizeUnit.UnitType.Pixels,
                                Utils.SizeUnit.UnitType.Pixels);
                        }
                    }
                }

                if (__version < 14)
                {
                    // Version 14 moves the old vidyo section into communication.brironoCF. Each
                    // field is read through Utils.JTokenTo, with the property's current value
                    // passed as the second argument.
                    JObject oldCommunication = Utils.JTokenToJObject(rawSettings["communication"]);
                    if (oldCommunication != null)
                    {
                        JObject vidyo = Utils.JTokenToJObject(oldCommunication["vidyo"]);
                        if (vidyo != null)
                        {
                            Communication.BrironoCF conferencing = communication.brironoCF;

                            // The engine type is only set to Vidyo when the old enabled flag reads
                            // true; otherwise it is left as it was.
                            if (Utils.JTokenTo<bool>(vidyo["enabled"], false))
                                conferencing.engineType = Communication.BrironoCF.EngineType.Vidyo;

                            conferencing.windowTitle = Utils.JTokenTo<string>(vidyo["windowTitle"], conferencing.windowTitle);

                            // Black is only the starting value passed by reference. windowColor is
                            // assigned only when ColorFromRgbaString returns true, so a missing or
                            // unparsable text keeps the current color.
                            string text = Utils.JTokenTo<string>(vidyo["windowColor"], null);
                            Color windowColor = Color.Black;
                            if (Utils.ColorFromRgbaString(ref windowColor, text))
                                conferencing.windowColor = windowColor;

                            conferencing.windowClientSize = Utils.JTokenTo<Utils.SizeUnit>(vidyo["windowClientSize"], conferencing.windowClientSize);
                            conferencing.windowSystemDisplayNbr = Utils.JTokenTo<int>(vidyo["windowSystemDisplayNbr"], conferencing.windowSystemDisplayNbr);
                            conferencing.windowShowStyle = Utils.JTokenTo<Communication.BrironoCF.WindowShowStyle>(vidyo["windowShowStyle"], conferencing.windowShowStyle);
                            conferencing.speakerVolume = Utils.JTokenTo<double>(vidyo["speakerVolume"], conferencing.speakerVolume);
                            conferencing.micVolume = Utils.JTokenTo<double>(vidyo["micVolume"], conferencing.micVolume);
                            conferencing.showControlsPanel = Utils.JTokenTo<bool>(vidyo["showControlsPanel"], conferencing.showControlsPanel);
                            conferencing.controlsPanelControls = Utils.JTokenTo<KWObservableCollection<Communication.BrironoCF.ControlType>>(vidyo["controlsPanelControls"], conferencing.controlsPanelControls);
                            conferencing.vidyoEngine.serviceUrl = Utils.JTokenTo<string>(vidyo["serviceUrl"], conferencing.vidyoEngine.serviceUrl);

                            //
                            // Credentials were stored encoded by older versions
                            text = Utils.JTokenTo<string>(vidyo["userName"], null);
                            if (!string.IsNullOrEmpty(text))
                                text = BRIRONO.DormeRo.Licensing.LicenseServerLib.D2sPdMd5B64(text).Trim(new char[] { '"' });
                            conferencing.vidyoEngine.userName = text;

                            // The password goes through the same steps as the user name.
                            text = Utils.JTokenTo<string>(vidyo["password"], null);
                            if (!string.IsNullOrEmpty(text))
                                text = BRIRONO.DormeRo.Licensing.LicenseServerLib.D2sPdMd5B64(text).Trim(new char[] { '"' });
                            conferencing.vidyoEngine.password = text;

                            conferencing.vidyoEngine.incomingCallHandling = Utils.JTokenTo<Communication.BrironoCF.VidyoEngine.IncomingCallHandling>(vidyo["incomingCallHandling"], conferencing.vidyoEngine.incomingCallHandling);
                        }
                    }
                }

                if (__version < 15)
                {
                    // A default root filter that already has text is marked as not using the
                    // default, so a filter carried over by the step for below 11 stays in effect.
                    if (!string.IsNullOrEmpty(userInterface.driveBrowserSettings.defaultRoot.dirFilter.filter))
                        userInterface.driveBrowserSettings.defaultRoot.dirFilter.useDefault = false;
                    if (!string.IsNullOrEmpty(userInterface.driveBrowserSettings.defaultRoot.fileFilter.filter))
                        userInterface.driveBrowserSettings.defaultRoot.fileFilter.useDefault = false;
                }

                // The last step is tied to the current version constant, so it runs for every file
                // older than the current version. When the old direct flag is true, the all-pages
                // script moves to the inline property and the original is cleared.
                if (__version < SETTINGSCLASSVERSION)
                {
                    JObject oldBrowser = Utils.JTokenToJObject(rawSettings["browser"]);
                    if (oldBrowser != null)
                    {
                        bool isDirect = Utils.JTokenTo<bool>(oldBrowser["customJavaScriptAllPagesIsDirect"], false);
                        if (isDirect)
                        {
                            browser.customJavaScriptAllPagesInline = browser.customJavaScriptAllPages;
                            browser.customJavaScriptAllPages = null;
                        }
                    }
                }
            }

            // The version is stamped and notified only when it differs, so loading current
            // settings raises no change. The notification uses the name _version.
            if (__version != SETTINGSCLASSVERSION)
            {
                __version = SETTINGSCLASSVERSION;
                OnPropertyChanged("_version");
            }
        }

        //
        // Settings for the browser
        public partial class Browser : PropertyNotifyBase
        {
            //
            // This property tells the browser control whether or not to hide the scrollbars ofthe main document window.
            private bool _hideMainScrollbars;

            //
            // Log JavaScript errors
            private bool _logScriptErrors;

            //
            // String to insert into user agent
            private string _userAgentInsert;

            //
            // Should we overwrite the user agent string?
            private bool _overwriteUserAgent;

            //
            // Should we ask for confirmation before printing?
            private bool _confirmPrint;

            //
            // Popup mode
            private PopupModes _popupMode = PopupModes.Normal;

            //
            // Confirm print message
            private string _confirmPrintMsg = "Are you sure you want to print?";

            //
            // Show printed message?
            private bool _showPrintedMsg;

            //
            // Printed message
            private string _printedMsg = "Attempting to print.";

            //
            // Geolocation settings
            private GeoLocation _geoLocation = new GeoLocation();

            //
            // JavaScript to inject into custom pages
            private string _customJavaScriptAllPages;

            //
            // JavaScript to inject as inline <script> tag
            private string _customJavaScriptAllPagesInline;

            //
            // JavaScript to inject only after DOM is populated. Not available via JavaScript injection, only available in Chromium
            private string _customJavaScriptAllPagesNoDocReady;

            //
            // The parent element for inline JavaScript injection. For example "body", or "head"
            private string _parentElCustomJavaScriptAllPages = "body";

            //
            // Override DOM file picker. This setting does nothing if no DOM file picker is active (via Chrominum DOM upload capture). Firefox doesn't use DOM upload capturing.
            private bool _overrideDomUploadCapture;

            //
            // Disable pinch zoom
            private bool _disablePinchZoom;

            //
            // Debugging port
            private int _debuggingPort;

            //
            // Disable error redirection of network errors
            private bool _disableErrorRedirection;

            //
            // Chrome flags
            private string _chromeFlags;

            //
            // JavaScript injection poll rate
            private int _enginePollMs = 100;

            //
            // Max number of open browsers
            private int _maxOpenBrowsers = 5;

            //
            // SSL error behavior
            private bool _ignoreSSLErrors = false;

            //
            // Download manager settings
            private DownloadManager _downloadManager = new DownloadManager();

            /// <summary>
            /// Every property in Browser follows one pattern: the getter returns the backing field,
            /// and the setter stores the value and raises OnPropertyChanged with the property's
            /// name.
            /// </summary>
            public bool hideMainScrollbars
            {
                get { return _hideMainScrollbars; }
                set
                {
                    // The setter does not compare with the old value, so assigning the same value
                    // still raises a change notification. The same holds for every setter in this
                    // class.
                    _hideMainScrollbars = value;
                    OnPropertyChanged("hideMainScrollbars");
                }
            }

            /// <summary>
            /// Defaults to Normal. The step for below version 4 in OnLoadComplete derives this from
            /// the retired disablePopups and alwaysUseTabs flags.
            /// </summary>
            public PopupModes popupMode
            {
                get { return _popupMode; }
                set
                {
                    _popupMode = value;
                    OnPropertyChanged("popupMode");
                }
            }

            /// <summary>
            /// Defaults to 5, and the setter does not check the range, so zero or negative values
            /// are stored as given.
            /// </summary>
            public int maxOpenBrowsers
            {
                get { return _maxOpenBrowsers; }
                set
                {
                    _maxOpenBrowsers = value;
                    OnPropertyChanged("maxOpenBrowsers");
                }
            }

            /// <summary>
            /// Defaults to false; the setter stores whatever value it receives.
            /// </summary>
            public bool ignoreSSLErrors
            {
                get { return _ignoreSSLErrors; }
                set
                {
                    _ignoreSSLErrors = value;
                    OnPropertyChanged("ignoreSSLErrors");
                }
            }

            public bool logScriptErrors
            {
                get { return _logScriptErrors; }
                set
                {
                    _logScriptErrors = value;
                    OnPropertyChanged("logScriptErrors");
                }
            }

            /// <summary>
            /// Defaults to null, and the setter stores any text as given.
            /// </summary>
            public string userAgentInsert
            {
                get { return _userAgentInsert; }
                set
                {
                    _userAgentInsert = value;
                    OnPropertyChanged("userAgentInsert");
                }
            }

            public bool overwriteUserAgent
            {
                get { return _overwriteUserAgent; }
                set
                {
                    _overwriteUserAgent = value;
                    OnPropertyChanged("overwriteUserAgent");
                }
            }

            public bool confirmPrint
            {
                get { return _confirmPrint; }
                set
                {
                    _confirmPrint = value;
                    OnPropertyChanged("confirmPrint");
                }
            }

            /// <summary>
            /// Has a fixed English default and is not filled from StringTable, unlike the media
            /// capture and drive browser texts in OnDeserialized.
            /// </summary>
            public string confirmPrintMsg
            {
                get { return _confirmPrintMsg; }
                set
                {
                    _confirmPrintMsg = value;
                    OnPropertyChanged("confirmPrintMsg");
                }
            }

            public bool showPrintedMsg
            {
                get { return _showPrintedMsg; }
                set
                {
                    _showPrintedMsg = value;
                    OnPropertyChanged("showPrintedMsg");
                }
            }

            /// <summary>
            /// Has a fixed English default in the same way as confirmPrintMsg.
            /// </summary>
            public string printedMsg
            {
                get { return _printedMsg; }
                set
                {
                    _printedMsg = value;
                    OnPropertyChanged("printedMsg");
                }
            }

            /// <summary>
            /// The property name differs in case from its backing field, and the notification uses
            /// the property name. The setter accepts null.
            /// </summary>
            public GeoLocation geolocation
            {
                get { return _geoLocation; }
                set
                {
                    _geoLocation = value;
                    OnPropertyChanged("geolocation");
                }
            }

            /// <summary>
            /// For settings older than the current version with the old direct flag set,
            /// OnLoadComplete moves this value into customJavaScriptAllPagesInline and sets this
            /// one to null.
            /// </summary>
            public string customJavaScriptAllPages
            {
                get { return _customJavaScriptAllPages; }
                set
                {
                    _customJavaScriptAllPages = value;
                    OnPropertyChanged("customJavaScriptAllPages");
                }
            }

            /// <summary>
            /// Receives the script moved from customJavaScriptAllPages during the final upgrade
            /// step.
            /// </summary>
            public string customJavaScriptAllPagesInline
            {
                get { return _customJavaScriptAllPagesInline; }
                set
                {
                    _customJavaScriptAllPagesInline = value;
                    OnPropertyChanged("customJavaScriptAllPagesInline");
                }
            }

            public string customJavaScriptAllPagesNoDocReady
            {
                get { return _customJavaScriptAllPagesNoDocReady; }
                set
                {
                    _customJavaScriptAllPagesNoDocReady = value;
                    OnPropertyChanged("customJavaScriptAllPagesNoDocReady");
                }
            }

            /// <summary>
            /// Defaults to body; the setter accepts any string, including null, without checking
            /// it.
            /// </summary>
            public string parentElCustomJavaScriptAllPages
            {
                get { return _parentElCustomJavaScriptAllPages; }
                set
                {
                    _parentElCustomJavaScriptAllPages = value;
                    OnPropertyChanged("parentElCustomJavaScriptAllPages");
                }
            }

            /// <summary>
            /// When this is true after deserialization, OnDeserialized creates userInterface if
            /// needed and fills the missing media capture texts.
            /// </summary>
            public bool overrideDomUploadCapture
            {
                get { return _overrideDomUploadCapture; }
                set
                {
                    _overrideDomUploadCapture = value;
                    OnPropertyChanged("overrideDomUploadCapture");
                }
            }

            public bool disablePinchZoom
            {
                get { return _disablePinchZoom; }
                set
                {
                    _disablePinchZoom = value;
                    OnPropertyChanged("disablePinchZoom");
                }
            }

            /// <summary>
            /// Defaults to 0 and is not range checked, so any integer can be stored.
            /// </summary>
            public int debuggingPort
            {
                get { return _debuggingPort; }
                set
                {
                    _debuggingPort = value;
                    OnPropertyChanged("debuggingPort");
                }
            }

            public bool disableErrorRedirection
            {
                get { return _disableErrorRedirection; }
                set
                {
                    _disableErrorRedirection = value;
                    OnPropertyChanged("disableErrorRedirection");
                }
            }

            public string chromeFlags
            {
                get { return _chromeFlags; }
                set
                {
                    _chromeFlags = value;
                    OnPropertyChanged("chromeFlags");
                }
            }

            /// <summary>
            /// Defaults to 100 milliseconds, and the setter allows zero or negative values.
            /// </summary>
            public int enginePollMs
            {
                get { return _enginePollMs; }
                set
                {
                    _enginePollMs = value;
                    OnPropertyChanged("enginePollMs");
                }
            }

            /// <summary>
            /// The setter accepts null. OnDeserialized replaces a null download manager with a new
            /// one and then calls Init and EnsureDefaultsListed on it.
            /// </summary>
            public DownloadManager downloadManager
            {
                get { return _downloadManager; }
                set
                {
                    _downloadManager = value;
                    OnPropertyChanged("downloadManager");
                }
            }

            /// <summary>
            /// The constructor does nothing; all defaults come from the field initializers, which
            /// run before this body.
            /// </summary>
            public Browser()
            {
            }

            public partial class DownloadManager : PropertyNotifyBase
            {
                //
                // MIME from extension overrides
                private KWObservableDictionaryIgnoreCase<string> _mimeFromExtOverrides;

                //
                // Should we log to the debug log?
                private bool _enableLogging;
            }
        }
    }
}
