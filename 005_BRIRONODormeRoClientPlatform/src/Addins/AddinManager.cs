/*
 * Finds addins on disk, gives each addin folder its own AppDomain, and passes host events on to
 * every loaded addin. Init must run first: it scans each subfolder of the default addin directory,
 * creates a domain for that folder, and loads addin types through a loader object created inside
 * that domain. The domain is kept only if at least one addin came out of it. Load then gives each
 * addin a host object and calls the addin's Load, the On* and Get* methods fan out across
 * LoadedAddins in list order, and UnLoad tells the addins to unload before it tears down their
 * domains. Every public method locks on the type, so none of these calls overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Security.Policy;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser.DownloadManager;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Security;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.Shared.UtilityLib;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    static class AddinManager
    {
        /// <summary>
        /// Backing store for Loading; it is read and written only through that property's
        /// synchronized accessors.
        /// </summary>
        static bool er;

        /// <summary>
        /// Holds one entry per addin instance, and a single domain may supply several; Init fills
        /// it and UnLoad empties it.
        /// </summary>
        static ConcurrentList<AddinWrapper> LoadedAddins { get; set; }
        /// <summary>
        /// Holds only the domains that produced at least one addin; Init unloads any domain that
        /// produced none, and such a domain never reaches this list.
        /// </summary>
        static ConcurrentList<AppDomain> LoadedAppDomains { get; set; }

        static AddinManager()
        {
            LoadedAddins = new ConcurrentList<AddinWrapper>();
            LoadedAppDomains = new ConcurrentList<AppDomain>();
        }

        /// <summary>
        /// Synchronized on a static method locks the AddinManager type, so Init, Load, UnLoad and
        /// every dispatcher below exclude one another and nest safely on the same thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Init()
        {
            try
            {
                // A missing addin directory is not an error: nothing is loaded, and later
                // dispatchers iterate an empty list.
                if (!Directory.Exists(Globals.DefaultAddinDirectory)) return;
                var addinRootDirs = Directory.EnumerateDirectories(Globals.DefaultAddinDirectory);
                foreach (var addinRootDir in addinRootDirs)
                {
                    AppDomain addinDom = null;
                    // This stays true until some addin from this folder is stored; while it is
                    // true the finally block below unloads the domain, so a folder that is empty
                    // or that fails leaves no domain behind.
                    var destroyNow = true;
                    try
                    {
                        try
                        {
                            // The new domain reuses the host's base path, config file and
                            // application name, so addin code resolves the host's own assemblies
                            // and settings; MultiDomainHost lets strong-named assemblies be shared
                            // between domains.
                            var setup = new AppDomainSetup
                            {
                                ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
                                ApplicationName = AppDomain.CurrentDomain.SetupInformation.ApplicationName,
                                LoaderOptimization = LoaderOptimization.MultiDomainHost,
                            };
                            var adEvidence = AppDomain.CurrentDomain.Evidence;
                            // The domain is named after the folder, so an addin folder ending in
                            // \Weather yields a domain named 'Weather'.
                            addinDom = AppDomain.CreateDomain(Path.GetFileName(addinRootDir), adEvidence, setup);
                            // addinDom_DomainUnload removes these two handlers again when the
                            // domain goes away.
                            addinDom.DomainUnload += addinDom_DomainUnload;
                            addinDom.UnhandledException += DormeRo.Client.Platform.Client.Program.AppDomain_UnhandledException;
                            // The initializer is created inside the new domain and reached through
                            // a proxy, so its Init opens logging in that domain rather than in
                            // this one.
                            var init = (AppDomainInitializer)addinDom.CreateInstanceAndUnwrap(typeof(AppDomainInitializer).Assembly.FullName, typeof(AppDomainInitializer).FullName);
                            try
                            {
                                // If the host's own log source was never set, a fixed source name
                                // is used instead.
                                init.Init(new AppDomainInitializer.InitParams { DefaultEventLogSource = Log._defLogSrc ?? "DormeRo Client", });
                            }
                            finally
                            {
                                // Dispose makes the initializer's self-sponsored lease stop
                                // renewing, so the remote object can expire.
                                if (init != null) ((IDisposable)init).Dispose();
                            }
                        }
                        catch (Exception ex)
                        { throw new Exception("Failed to create new AppDomain for addins.", ex); }
                        // Only files directly inside the folder are examined; subfolders are not
                        // searched.
                        var addinPaths = Directory.EnumerateFiles(addinRootDir);
                        foreach (var addinPath in addinPaths)
                        {
                            try
                            {
                                // The suffix check ignores case: 'Foo.Addin.DLL' is accepted and
                                // 'Foo.dll' is skipped.
                                if (!addinPath.EndsWith(".addin.dll", StringComparison.CurrentCultureIgnoreCase) &&
                                    !addinPath.EndsWith(".addin.exe", StringComparison.CurrentCultureIgnoreCase)) continue;
                                DormeRoAddinLoader addLoad = null;
                                DormeRoAddin[] loadedAddins;
                                try
                                {
                                    // A fresh loader is created for each file inside the folder's
                                    // domain, so the assembly loads there and not in the host
                                    // domain; the addins it returns are proxies into that domain.
                                    addLoad = (DormeRoAddinLoader)addinDom.CreateInstanceAndUnwrap(typeof(DormeRoAddinLoader).Assembly.FullName, typeof(DormeRoAddinLoader).FullName);
                                    loadedAddins = addLoad.LoadAddinsFromFile(addinPath);
                                }
                                finally { if (addLoad != null) ((IDisposable)addLoad).Dispose(); }
                                // All addins from one file share the folder's domain, and any
                                // single stored addin is enough to keep that domain alive.
                                foreach (var loadedAddin in loadedAddins)
                                {
                                    var wrapper = new AddinWrapper
                                    {
                                        Domain = addinDom,
                                        Addin = loadedAddin,
                                    };
                                    LoadedAddins.Add(wrapper);
                                    destroyNow = false;
                                }
                            }
                            catch (Exception ex)
                            { Log.Err($"Error 204059745 while loading addins from '{addinPath}':\r\n\r\n{ex}"); }
                        }
                        // The domain is recorded before the finally block runs, so UnLoad can
                        // unload it later.
                        if (!destroyNow) LoadedAppDomains.Add(addinDom);
                    }
                    catch (Exception ex)
                    { Log.Err($"Error 167275144 while loading addins from '{addinRootDir}':\r\n\r\n{ex}"); }
                    finally
                    {
                        // This branch runs when the folder finished with no addins and also after
                        // any exception above; unload failures are ignored, and the reference is
                        // cleared in both cases.
                        if (destroyNow && addinDom != null)
                        {
                            try
                            {
                                try
                                {
                                    AppDomain.Unload(addinDom);
                                }
                                catch (Exception) { }
                            }
                            finally { addinDom = null; }
                        }
                    }
                }
            }
            catch (Exception ex)
            { Log.Err($"Error 3582645 while loading addins:\r\n\r\n{ex}"); }
        }

        /// <summary>
        /// Runs when an addin domain unloads, whether the unload came from Init or from UnLoad, and
        /// detaches the handlers that Init attached to it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        static void addinDom_DomainUnload(object sender, EventArgs e)
        {
            try
            {
                var dom = sender as AppDomain;
                // The sender is expected to be the unloading domain; any other sender is ignored.
                if (dom == null) return;
                dom.DomainUnload -= addinDom_DomainUnload;
                dom.UnhandledException -= DormeRo.Client.Platform.Client.Program.AppDomain_UnhandledException;
            }
            catch (Exception) { }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Load()
        {
            // Load holds the type lock throughout, so another thread calling the synchronized
            // getter waits until Load ends; true is therefore seen only by code on this thread,
            // such as callbacks made during an addin's Load.
            Loading = true;
            try
            {
                try
                {
                    foreach (var wrapper in LoadedAddins)
                    {
                        try
                        {
                            // Each addin gets its own host. If host.Init throws, Host stays null
                            // and later dispatches to this addin fail and are logged; if only
                            // Addin.Load throws, Host is already set and the addin still receives
                            // events.
                            var host = new DormeRoAddinHost();
                            host.Init(wrapper.Addin, wrapper.Domain);
                            wrapper.Host = host;
                            wrapper.Addin.Load(host);
                        }
                        catch (Exception ex)
                        {
                            // Every link in the chain is checked, so a null wrapper, addin or name
                            // still produces a log line labelled '[NULL]'.
                            var name = wrapper != null && wrapper.Addin != null && wrapper.Addin.Name != null ? wrapper.Addin.Name : "[NULL]";
                            Log.Err($"Error calling Load on addin named '{name}':\r\n\r\n{ex}");
                        }
                    }
                }
                catch (Exception ex)
                { Log.Err($"Error calling Load on AddinManager:\r\n\r\n{ex}"); }
            }
            finally
            {
                Loading = false;
            }
        }

        /// <summary>
        /// True only while Load is running; the setter is private, so only Load changes it.
        /// </summary>
        internal static bool Loading
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return er; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            private set { er = value; }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void UnLoad()
        {
            try
            {
                // Each addin's UnLoad runs before any domain is unloaded, while its domain can
                // still execute code; an addin that throws is logged and the rest continue.
                foreach (var wrapper in LoadedAddins)
                {
                    try
                    {
                        wrapper.Addin.UnLoad();
                    }
                    catch (Exception ex)
                    {
                        var name = wrapper != null && wrapper.Addin != null && wrapper.Addin.Name != null ? wrapper.Addin.Name : "[NULL]";
                        Log.Err($"Error calling UnLoad on addin named '{name}':\r\n\r\n{ex}");
                    }
                }
                // The list is cleared here, so later dispatchers find no addins whose domains are
                // about to be unloaded.
                LoadedAddins.Clear();
                foreach (var dom in LoadedAppDomains)
                {
                    try
                    {
                        // Each unload raises addinDom_DomainUnload; failures are ignored, so every
                        // remaining domain is still attempted.
                        AppDomain.Unload(dom);
                    }
                    catch (Exception) { }
                }
                LoadedAppDomains.Clear();
            }
            catch (Exception ex)
            { Log.Err($"Error calling UnLoad on AddinManager:\r\n\r\n{ex}"); }
        }

        /// <summary>
        /// Collects one script string per addin in list order, skipping addins that return null or
        /// empty text and addins whose host or script manager access throws; with no addins the
        /// result is an empty array.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string[] GetGlobalCustomJavaScript()
        {
            var lstStr = new System.Collections.Generic.List<string>();
            foreach (var wrapper in LoadedAddins)
            {
                string str = null;
                try
                {
                    // Reaches the script manager through the addin's own Host and unwraps the
                    // helper proxy's Instance; a failed cast or a null reference lands in the
                    // catch block and counts as no script.
                    str = ((DormeRoAddinHost.ScriptManagerHelperProxy)wrapper.Addin.Host.ScriptManager).Instance.GlobalCustomJavaScript;
                }
                catch (Exception)
                { str = null; }
                if (!string.IsNullOrEmpty(str)) lstStr.Add(str);
            }
            return lstStr.ToArray();
        }

        /// <summary>
        /// Uses the same collection rule as GetGlobalCustomJavaScript, but reads the inline script
        /// property.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string[] GetGlobalCustomInlineJavaScript()
        {
            var lstStr = new System.Collections.Generic.List<string>();
            foreach (var wrapper in LoadedAddins)
            {
                string str = null;
                try
                {
                    str = ((DormeRoAddinHost.ScriptManagerHelperProxy)wrapper.Addin.Host.ScriptManager).Instance.GlobalCustomInlineJavaScript;
                }
                catch (Exception)
                { str = null; }
                if (!string.IsNullOrEmpty(str)) lstStr.Add(str);
            }
            return lstStr.ToArray();
        }

        /// <summary>
        /// Uses the same collection rule as GetGlobalCustomJavaScript, but reads the executed
        /// script property.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string[] GetGlobalExecutedJavaScript()
        {
            var lstStr = new System.Collections.Generic.List<string>();
            foreach (var wrapper in LoadedAddins)
            {
                string str = null;
                try
                {
                    str = ((DormeRoAddinHost.ScriptManagerHelperProxy)wrapper.Addin.Host.ScriptManager).Instance.GlobalExecutedJavaScript;
                }
                catch (Exception)
                { str = null; }
                if (!string.IsNullOrEmpty(str)) lstStr.Add(str);
            }
            return lstStr.ToArray();
        }

        /// <summary>
        /// Notifies every addin in list order; an exception from one addin is logged and does not
        /// stop the others.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void OnSessionBegin(Guid sessionId)
        {
            if (LoadedAddins == null) return;
            foreach (var wrapper in LoadedAddins)
            {
                try
                {
                    ((DormeRoAddinHost.UserSessionHelperProxy)wrapper.Host.UserSession).Instance.OnSessionBegin(sessionId);
                }
                catch (Exception ex)
                { Log.Err($"Unhandled error while invoking SessionBegin event:\r\n\r\n{ex}"); }
            }
        }

        /// <summary>
        /// Uses the same fan-out as OnSessionBegin, this time for the end of a session.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void OnSessionEnd(Guid sessionId)
        {
            if (LoadedAddins == null) return;
            foreach (var wrapper in LoadedAddins)
            {
                try
                {
                    ((DormeRoAddinHost.UserSessionHelperProxy)wrapper.Host.UserSession).Instance.OnSessionEnd(sessionId);
                }
                catch (Exception ex)
                { Log.Err($"Unhandled error while invoking SessionEnd event:\r\n\r\n{ex}"); }
            }
        }

        /// <summary>
        /// Passes a browser script error to each addin's browser manager; a failure in one addin is
        /// logged separately.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void OnScriptErrorOccurred(Client.KioBrowser browser, string message, int lineNumber, int columnNumber, string resourceName)
        {
            if (LoadedAddins == null) return;
            foreach (var wrapper in LoadedAddins)
            {
                try
                {
                    ((DormeRoAddinHost.BrowserManagerHelperProxy)wrapper.Host.BrowserManager).Instance.OnScriptErrorOccurred(browser, message, lineNumber, columnNumber, resourceName);
                }
                catch (Exception ex)
                { Log.Err($"Unhandled error while invoking ScriptErrorOccurred event:\r\n\r\n{ex}"); }
            }
        }

        /// <summary>
        /// The ref arguments are threaded through the addins in list order, so each addin sees, and
        /// may overwrite, the destination path, action and picker flag left by the previous one;
        /// the caller receives the last values.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void OnBeforeFileDownload(Client.KioBrowser br, int id, string mimeType, string url, string originalUrl, long size, DownloadRule rule, ref string destPath, ref DownloadRule.Action action, ref bool showPickLocation)
        {
            if (LoadedAddins == null) return;
            foreach (var wrapper in LoadedAddins)
            {
                try
                {
                    ((DormeRoAddinHost.BrowserManagerHelperProxy)wrapper.Host.BrowserManager).Instance.OnBeforeFileDownload(br, id, mimeType, url, originalUrl, size, rule, ref destPath, ref action, ref showPickLocation);
                }
                catch (Exception ex)
                { Log.Err($"Unhandled error while invoking BeforeFileDownload event:\n\n{ex}"); }
            }
        }

        /// <summary>
        /// cancel is shared the same way: any addin can set it, and a later addin can clear it
        /// again.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void OnFileDownloadProgress(Client.KioBrowser br, int id, bool isComplete, long nDownloaded, long nTotal, string destPath, ref bool cancel)
        {
            if (LoadedAddins == null) return;
            foreach (var wrapper in LoadedAddins)
            {
                try
                {
                    ((DormeRoAddinHost.BrowserManagerHelperProxy)wrapper.Host.BrowserManager).Instance.OnFileDownloadProgress(br, id, isComplete, nDownloaded, nTotal, destPath, ref cancel);
                }
                catch (Exception ex)
                { Log.Err($"Unhandled error while invoking FileDownloadProgress event:\n\n{ex}"); }
            }
        }

        /// <summary>
        /// Cancel starts false and goes by ref to each addin in turn, so its final value is
        /// whatever the last addin to touch it left; with no addins it stays false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void OnBeforeExitDialog(out bool Cancel)
        {
            // An out parameter must be assigned before the early return below.
            Cancel = false;
            if (LoadedAddins == null) return;
            foreach (var wrapper in LoadedAddins)
            {
                try
                {
                    ((DormeRoAddinHost.ExitManagerHelperProxy)wrapper.Host.ExitManager).Instance.OnBeforeExitDialog(ref Cancel);
                }
                catch (Exception ex)
                { Log.Err($"Unhandled error while invoking BeforeExitDialog event:\r\n\r\n{ex}"); }
            }
        }

        /// <summary>
        /// Each addin receives the current values as an args object and returns an edited copy;
        /// unless the exit is forced, the edits are written back before the next addin runs, so the
        /// addins form a chain.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void OnExitDialogResult(ref string passValue, ref bool passValid, ref ExitHandler.ExitActions actionType, ref bool dismissDialog, ref string actionData, bool forced, bool silent)
        {
            if (LoadedAddins == null) return;
            foreach (var wrapper in LoadedAddins)
            {
                try
                {
                    // ActionData travels as a list: a null or empty string becomes an empty list,
                    // and any other string becomes a one-element list.
                    var args = new DormeRoAddinHost.ExitManagerHelper.OnExitDialogResultResult
                    {
                        ForcedAction = forced,
                        Silent = silent,
                        PasswordValue = passValue,
                        PasswordValid = passValid,
                        ActionType = (ExitActions)actionType,
                        DismissDialog = dismissDialog,
                        ActionData = string.IsNullOrEmpty(actionData) ? new System.Collections.Generic.List<string>() : new System.Collections.Generic.List<string>(new[] { actionData }),
                    };
                    // The returned object replaces args; ActionType moves between the two exit
                    // action enums by cast, so the conversion relies on their numeric values.
                    args = ((DormeRoAddinHost.ExitManagerHelperProxy)wrapper.Host.ExitManager).Instance.OnExitDialogResult(args);
                    // Forced exits still notify every addin but ignore what each one returns, so
                    // the caller's ref values stay unchanged.
                    if (forced) continue;
                    passValue = args.PasswordValue;
                    passValid = args.PasswordValid;
                    actionType = (ExitHandler.ExitActions)args.ActionType;
                    dismissDialog = args.DismissDialog;
                    // Only the first list entry comes back. An empty list yields an empty string,
                    // so a null actionData that the addin leaves as an empty list returns as "".
                    actionData = args.ActionData.Count > 0 ? args.ActionData[0] : "";
                }
                catch (Exception ex)
                { Log.Err($"Unhandled error while invoking AfterExitDialog event:\r\n\r\n{ex}"); }
            }
        }
    }
}
