/*
 * Gives one add-in its host services through six proxy pairs plus a direct event log. Init must
 * run first, because every service property stays null until it is set. For each service, Init
 * builds a helper in the current domain and creates a matching proxy inside the add-in's AppDomain
 * with CreateInstanceAndUnwrap. It links the two both ways and publishes only the proxy. Add-in
 * calls then flow from proxy to helper to the client globals, mostly on the main thread. Host
 * events flow back from helper to proxy to add-in handlers, and some event arguments carry changed
 * values back by ref.
 */
using BRIRONO.DormeRo.Client.Platform.Addins.Configuration;
using BRIRONO.DormeRo.Client.Platform.Addins.JavaScript;
using BRIRONO.DormeRo.Client.Platform.Addins.DormeRoServer;
using BRIRONO.DormeRo.Client.Platform.Client;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using Log = BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log;
using BRIRONO.Shared.UtilityLib;
using BRIRONO.Shared.UtilityLib.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Host object handed to a single add-in as its IDormeRoHost. All service properties have
    /// private setters and are assigned only in Init, so they read null until Init has completed.
    /// </summary>
    internal class DormeRoAddinHost : KioMarshalByRefObject, IDormeRoHost
    {
        #region Object lifetime

        /// <summary>
        /// Every helper and proxy in this class returns Infinite here, so they all report the same
        /// lifetime mode to their KioMarshalByRefObject base; a new helper or proxy added to the
        /// pattern should match.
        /// </summary>
        protected override LifetimeModes LifetimeMode
        {
            get
            {
                return LifetimeModes.Infinite;
            }
        }

        #endregion

        #region IDormeRoHost implementation

        public IDormeRoAddin Addin { get; private set; }
        public Version Version { get; private set; }
        public int Revision { get { return 1595; } }
        /// <summary>
        /// Reads the shared global on each access instead of caching it, so a later change to the
        /// global is seen by the add-in.
        /// </summary>
        public string UserDataDirectory { get { return Shared.Globals.DefaultUserDataDirectory; } }
        /// <summary>
        /// The event log is the only service created without a proxy pair; the add-in gets the
        /// EventLogHelper itself.
        /// </summary>
        public IEventLog EventLog { get; private set; }
        public IUserSession UserSession { get; private set; }
        public IScriptManager ScriptManager { get; private set; }
        public IBrowserManager BrowserManager { get; private set; }
        public ISettingsManager SettingsManager { get; private set; }
        public IDormeRoServer DormeRoServer { get; private set; }
        public IExitManager ExitManager { get; private set; }

        /// <summary>
        /// Init has no try/catch, so an exception in any region stops it partway and leaves the
        /// later service properties null. The add-in must be a DormeRoAddin, because the settings
        /// region casts to it.
        /// </summary>
        public void Init(IDormeRoAddin addin, AppDomain addinDomain)
        {
            this.Addin = addin;
            Version = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);

            #region EventLogHelper

            // The add-in's name is captured once here and used as the prefix for every message
            // this log writes.
            EventLog = new EventLogHelper(addin.Name);

            #endregion

            #region UserSession

            var us = new UserSessionHelper();
            // The proxy type is looked up by its assembly's full name and its own full name, and
            // is instantiated inside addinDomain; the cast makes Init fail right away if the
            // returned object is not that proxy type.
            var usp = (UserSessionHelperProxy)addinDomain.CreateInstanceAndUnwrap(typeof(UserSessionHelperProxy).Assembly.FullName, typeof(UserSessionHelperProxy).FullName);

            // The helper and proxy are linked both ways. The Instance setter subscribes the proxy
            // to the helper's session events, so events raised by the helper reach the add-in only
            // from this point on.
            us.Proxy = usp;
            usp.Instance = us;
            // The add-in is given the proxy, never the helper itself.
            UserSession = usp;

            #endregion

            #region ScriptManager

            var sm = new ScriptManagerHelper();
            var smp = (ScriptManagerHelperProxy)addinDomain.CreateInstanceAndUnwrap(typeof(ScriptManagerHelperProxy).Assembly.FullName, typeof(ScriptManagerHelperProxy).FullName);

            sm.Proxy = smp;
            smp.Instance = sm;
            ScriptManager = smp;

            #endregion

            #region BrowserManager

            var bm = new BrowserManagerHelper();
            // The BrowserManagerHelperProxy.Instance setter hooks three helper events: script
            // errors, download start and download progress.
            var bmp = (BrowserManagerHelperProxy)addinDomain.CreateInstanceAndUnwrap(typeof(BrowserManagerHelperProxy).Assembly.FullName, typeof(BrowserManagerHelperProxy).FullName);

            bm.Proxy = bmp;
            bmp.Instance = bm;
            BrowserManager = bmp;

            #endregion

            #region SettingsManager

            var settingsManager = new SettingsManagerHelper();
            var smProxy = (SettingsManagerHelperProxy)addinDomain.CreateInstanceAndUnwrap(typeof(SettingsManagerHelperProxy).Assembly.FullName, typeof(SettingsManagerHelperProxy).FullName);

            // The add-in must be a DormeRoAddin here; any other implementation makes the cast
            // yield null and Init throws at this line. The path is the add-in path plus the
            // suffix, e.g. "C:\Addins\Foo.dll" becomes "C:\Addins\Foo.dll.kwaddinconf". It is set
            // before Instance so the proxy is complete once published.
            smProxy.SettingsFilePath = (addin as DormeRoAddin).AddinPath + ".kwaddinconf";
            settingsManager.Proxy = smProxy;
            smProxy.Instance = settingsManager;
            // SettingsManager is published only after SettingsFilePath has been set, because
            // OpenSettings reads that path directly.
            SettingsManager = smProxy;

            #endregion

            #region KioWareServer

            // Builds the app-log server pair; this pair has no events, so linking it only stores
            // the references.
            var kws = new KioWareServerHelper();
            var kwsp = (KioWareServerHelperProxy)addinDomain.CreateInstanceAndUnwrap(typeof(KioWareServerHelperProxy).Assembly.FullName, typeof(KioWareServerHelperProxy).FullName);

            kws.Proxy = kwsp;
            kwsp.Instance = kws;
            DormeRoServer = kwsp;

            #endregion

            #region ExitManager

            var em = new ExitManagerHelper();
            var emp = (ExitManagerHelperProxy)addinDomain.CreateInstanceAndUnwrap(typeof(ExitManagerHelperProxy).Assembly.FullName, typeof(ExitManagerHelperProxy).FullName);

            // Setting Instance subscribes the proxy to both exit-dialog events of the helper.
            em.Proxy = emp;
            emp.Instance = em;
            ExitManager = emp;

            #endregion
        }

        #endregion

        #region EventLogHelper inner class

        public class EventLogHelper : KioMarshalByRefObject, IEventLog
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            /// <summary>
            /// The setter is internal, so host code may rename the add-in later; PrepareMessage
            /// reads the current value on every message.
            /// </summary>
            public string AddinName { get; internal set; }

            public EventLogHelper(string addinName)
            {
                AddinName = addinName;
            }

            /// <summary>
            /// Tags each message with the add-in name, e.g. AddinName "Foo" and msg "started" give
            /// "[ADDIN:Foo] started".
            /// </summary>
            private string PrepareMessage(string msg)
            {
                return string.Format("[ADDIN:{0}] {1}", AddinName, msg);
            }

            #endregion

            #region IEventLog implementation

            /// <summary>
            /// All three log methods pass null as the second Log argument and differ only in the
            /// severity of the call.
            /// </summary>
            public void LogInfo(string msg)
            {
                Log.Info(PrepareMessage(msg), null);
            }

            public void LogWarn(string msg)
            {
                Log.Warn(PrepareMessage(msg), null);
            }

            public void LogError(string msg)
            {
                Log.Err(PrepareMessage(msg), null);
            }

            #endregion
        }

        #endregion

        #region UserSessionHelper inner class

        /// <summary>
        /// Host-side session helper. It reads and writes Client.UserSession on the main thread and
        /// raises session events that its proxy relays to the add-in.
        /// </summary>
        public class UserSessionHelper : KioMarshalByRefObject, IUserSession
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region Proxy object

            public UserSessionHelperProxy Proxy { get; internal set; }

            #endregion

            #region IUserSession implementation

            public event EventHandler<SessionBeginEventArgs> SessionBegin;
            public event EventHandler<SessionEndEventArgs> SessionEnd;

            /// <summary>
            /// The getter captures the value inside the lambda that EventInvoker.Raise runs with
            /// MainThreadSyncObject. The value returned is the session state only if that lambda
            /// has finished before Raise returns; otherwise the initial false is returned.
            /// </summary>
            public bool SessionActive
            {
                get
                {
                    bool rv = false;

                    EventInvoker.Raise<object>((o) =>
                    {
                        rv = Client.UserSession.Active;
                    }, null, Shared.Globals.MainThreadSyncObject);

                    return rv;
                }
                set
                {
                    // The new value is passed to Raise as the lambda's argument b instead of being
                    // captured, and is then written to Client.UserSession.Active by the lambda.
                    EventInvoker.Raise<bool>((b) =>
                    {
                        Client.UserSession.Active = b;
                    }, value, Shared.Globals.MainThreadSyncObject);
                }
            }

            #endregion

            #region Events implementation

            /// <summary>
            /// Called by host code with the Guid of the session that began. The helper is the
            /// sender, and the proxy's handler re-raises the same args object to the add-in.
            /// </summary>
            internal void OnSessionBegin(Guid sessionId)
            {
                EventInvoker.Raise(SessionBegin, this, new SessionBeginEventArgs()
                {
                    SessionId = sessionId,
                });
            }

            internal void OnSessionEnd(Guid sessionId)
            {
                EventInvoker.Raise(SessionEnd, this, new SessionEndEventArgs()
                {
                    SessionId = sessionId,
                });
            }

            #endregion
        }

        #endregion

        #region UserSessionHelperProxy inner class

        /// <summary>
        /// Add-in-facing session object. It forwards SessionActive to the helper and re-raises the
        /// helper's two events with itself as the sender.
        /// </summary>
        public class UserSessionHelperProxy : KioMarshalByRefObject, IUserSession
        {
            /// <summary>
            /// Backing field for Instance, so the setter can detach handlers from the previous
            /// helper before attaching them to the new one.
            /// </summary>
            private UserSessionHelper _instance = null;

            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region UserSessionHelper instance property

            /// <summary>
            /// Links this proxy to its helper. Switching to a different helper unhooks the old one
            /// first, so events are never relayed from two helpers at once.
            /// </summary>
            public UserSessionHelper Instance
            {
                get
                {
                    return _instance;
                }
                internal set
                {
                    if (value == _instance)
                    {
                        // If value is already the set instance don't bother doing anything.
                        return;
                    }

                    if (_instance != null)
                    {
                        // If there is an existing instance remove the event handler.
                        _instance.SessionBegin -= Instance_SessionBegin;
                        _instance.SessionEnd -= Instance_SessionEnd;
                    }

                    // The field is replaced before subscribing, so the handlers are attached to
                    // the new helper and not the old one.
                    _instance = value;
                    _instance.SessionBegin += Instance_SessionBegin;
                    _instance.SessionEnd += Instance_SessionEnd;
                }
            }

            #endregion

            #region IUserSession implementation

            public event EventHandler<SessionBeginEventArgs> SessionBegin;
            public event EventHandler<SessionEndEventArgs> SessionEnd;

            /// <summary>
            /// Both accessors forward to Instance with no catch, so an unset Instance or a failure
            /// in the helper reaches the add-in as an exception.
            /// </summary>
            public bool SessionActive
            {
                get
                {
                    return Instance.SessionActive;
                }
                set
                {
                    Instance.SessionActive = value;
                }
            }

            /// <summary>
            /// Re-raises the helper's SessionBegin with this proxy as the sender and the same event
            /// args object, so add-in handlers see the proxy they subscribed to.
            /// </summary>
            private void Instance_SessionBegin(object sender, SessionBeginEventArgs e)
            {
                EventInvoker.Raise(SessionBegin, this, e);
            }

            /// <summary>
            /// Same relay for SessionEnd, with this proxy as the sender.
            /// </summary>
            private void Instance_SessionEnd(object sender, SessionEndEventArgs e)
            {
                EventInvoker.Raise(SessionEnd, this, e);
            }

            #endregion
        }

        #endregion

        #region ScriptManagerHelper inner class

        /// <summary>
        /// Holds the three global script strings that an add-in may set only while it loads, and
        /// registers add-in JavaScript handlers on the main thread.
        /// </summary>
        public class ScriptManagerHelper : KioMarshalByRefObject, IScriptManager
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region Proxy object

            public ScriptManagerHelperProxy Proxy { get; set; }

            #endregion

            #region Variables

            /// <summary>
            /// Backing fields for the three script properties. Each stays null until a setter
            /// succeeds during Load, and each keeps its value after Load because nothing here
            /// clears it.
            /// </summary>
            private string _GlobalCustomJavaScript;
            private string _GlobalCustomInlineJavaScript;
            private string _GlobalExecutedJavaScript;

            #endregion

            #region IScriptManager implementation

            public string GlobalCustomJavaScript
            {
                get
                {
                    return _GlobalCustomJavaScript;
                }
                // Only accepted while AddinManager.Loading is true, that is during
                // IDormeRoAddin.Load. Outside it the exception is caught and logged, the value
                // stays as it was and the caller sees no error.
                set
                {
                    try
                    {
                        if(!AddinManager.Loading)
                        {
                            throw new InvalidOperationException("set_GlobalCustomJavaScript cannot be called outside of IDormeRoAddin.Load.");
                        }


                        _GlobalCustomJavaScript = value;
                    }
                    catch (Exception ex)
                    {
                        Log.Err("Error in ScriptManagerHelper.set_GlobalCustomJavaScript:\r\n\r\n" + ex.ToString());
                    }
                }
            }

            /// <summary>
            /// The same Load-only rule as GlobalCustomJavaScript applies: a set outside Load is
            /// logged and dropped, and the old value stays.
            /// </summary>
            public string GlobalCustomInlineJavaScript
            {
                get
                {
                    return _GlobalCustomInlineJavaScript;
                }
                set
                {
                    try
                    {
                        if (!AddinManager.Loading)
                        {
                            throw new InvalidOperationException("set_GlobalCustomInlineJavaScript cannot be called outside of IDormeRoAddin.Load.");
                        }

                        _GlobalCustomInlineJavaScript = value;
                    }
                    catch (Exception ex)
                    {
                        Log.Err("Error in ScriptManagerHelper.set_GlobalCustomInlineJavaScript:\r\n\r\n" + ex.ToString());
                    }
                }
            }

            /// <summary>
            /// The same Load-only rule applies here as well; a rejected value is logged and not
            /// stored.
            /// </summary>
            public string GlobalExecutedJavaScript
            {
                get
                {
                    return _GlobalExecutedJavaScript;
                }
                set
                {
                    try
                    {
                        if (!AddinManager.Loading)
                        {
                            throw new InvalidOperationException("set_GlobalExecutedJavaScript cannot be called outside of IDormeRoAddin.Load.");
                        }

                        _GlobalExecutedJavaScript = value;
                    }
                    catch (Exception ex)
                    {
                        Log.Err("Error in ScriptManagerHelper.set_GlobalExecutedJavaScript:\r\n\r\n" + ex.ToString());
                    }
                }
            }

            public bool RegisterJavaScriptInterface(Type type, string interfaceName = null)
            {
                throw new NotImplementedException("This should never be called.");
            }

            public bool RegisterJavaScriptInterface(object instance, string interfaceName = null)
            {
                throw new NotImplementedException("This should never be called.");
            }

            /// <summary>
            /// Returns false in three cases: the call comes outside Load, the proxy is null, or
            /// registration fails. Because the Loading check comes first, a null proxy outside Load
            /// is also logged as an error, while a null proxy during Load returns false quietly.
            /// </summary>
            public bool RegisterJavaScriptInterface(AddinJSHandlerProxy proxy)
            {
                try
                {
                    if (!AddinManager.Loading)
                    {
                        throw new InvalidOperationException("RegisterJavaScriptInterface cannot be called outside of IDormeRoAddin.Load.");
                    }

                    if(proxy == null)
                    {
                        return false;
                    }

                    // The add-in's AddinJSHandlerProxy is wrapped in a host-side AddinJSHandler,
                    // which is the object actually registered with KioJavaScript.
                    var handler = new AddinJSHandler();
                    handler.Proxy = proxy;

                    bool rv = false;

                    // Registration runs through EventInvoker with MainThreadSyncObject. The
                    // returned rv is whatever RegisterHandler set before Raise returned, and stays
                    // false otherwise.
                    EventInvoker.Raise<AddinJSHandler>((h) =>
                    {
                        rv = KioJavaScript.RegisterHandler(h);
                    }, handler, Shared.Globals.MainThreadSyncObject);

                    return rv;
                }
                catch (Exception ex)
                {
                    Log.Err("Error in ScriptManagerHelper.RegisterJavaScriptInterface:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            #endregion
        }

        #endregion

        #region ScriptManagerHelperProxy inner class

        /// <summary>
        /// Add-in-facing script manager. It forwards the properties and turns a Type or an object
        /// into an AddinJSHandlerProxy before handing it to the helper.
        /// </summary>
        public class ScriptManagerHelperProxy : KioMarshalByRefObject, IScriptManager
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region IScriptManager instance property

            /// <summary>
            /// A plain auto property with no event wiring, because ScriptManagerHelper exposes no
            /// events.
            /// </summary>
            public ScriptManagerHelper Instance { get; set; }

            #endregion

            #region IScriptManager implementation

            /// <summary>
            /// The setters forward to the helper, which catches its own Load-only exception. An
            /// add-in setting a script outside Load therefore sees no error, and the value is not
            /// stored.
            /// </summary>
            public string GlobalCustomJavaScript
            {
                get
                {
                    return Instance.GlobalCustomJavaScript;
                }
                set
                {
                    Instance.GlobalCustomJavaScript = value;
                }
            }

            public string GlobalCustomInlineJavaScript
            {
                get
                {
                    return Instance.GlobalCustomInlineJavaScript;
                }
                set
                {
                    Instance.GlobalCustomInlineJavaScript = value;
                }
            }

            public string GlobalExecutedJavaScript
            {
                get
                {
                    return Instance.GlobalExecutedJavaScript;
                }
                set
                {
                    Instance.GlobalExecutedJavaScript = value;
                }
            }

            /// <summary>
            /// A null type returns false before any proxy is built. Otherwise the Load-only check
            /// and the registration happen in the helper, so a call outside Load also ends in
            /// false, with the error logged by the helper.
            /// </summary>
            public bool RegisterJavaScriptInterface(Type type, string interfaceName = null)
            {
                try
                {
                    if (type == null)
                    {
                        return false;
                    }

                    // interfaceName is passed through unchanged, including null.
                    var proxy = new AddinJSHandlerProxy(type, interfaceName);

                    return Instance.RegisterJavaScriptInterface(proxy);
                }
                catch (Exception ex)
                {
                    Log.Err("Error in ScriptManagerHelperProxy.RegisterJavaScriptInterface(Type):\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Same flow as the Type overload, but it wraps an existing object instead of a type; a
            /// null instance returns false without logging.
            /// </summary>
            public bool RegisterJavaScriptInterface(object instance, string interfaceName = null)
            {
                try
                {
                    if(instance == null)
                    {
                        return false;
                    }

                    var proxy = new AddinJSHandlerProxy(instance, interfaceName);

                    return Instance.RegisterJavaScriptInterface(proxy);
                }
                catch (Exception ex)
                {
                    Log.Err("Error in ScriptManagerHelperProxy.RegisterJavaScriptInterface(Object):\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            #endregion
        }

        #endregion

        #region BrowserManagerHelper inner class

        /// <summary>
        /// Host-side browser access. Every public method except JavaScriptStringEncode must run on
        /// the main thread, and all lookups go through FindBrowserById.
        /// </summary>
        public class BrowserManagerHelper : KioMarshalByRefObject, IBrowserManager
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region Proxy object

            internal BrowserManagerHelperProxy Proxy { get; set; }

            #endregion

            #region IBrowserManager Implementation

            /// <summary>
            /// Returns null when there is no active browser window, when that window has no active
            /// browser, or when an error occurs. A call from another thread throws inside the try,
            /// so it is logged and also returns null.
            /// </summary>
            public Guid? ActiveBrowserId
            {
                get
                {
                    try
                    {
                        // This guard recurs in every browser method. Its exception is caught by
                        // the same try, so off-main-thread callers never see it; they only get the
                        // method's failure value, null or false, plus a log entry.
                        if (!Shared.Globals.IsOnMainThread.Value)
                        {
                            throw new InvalidOperationException("Browser access must be from the main thread.");
                        }

                        if (Client.Globals.ActiveBrowserWnd == null)
                        {
                            return null;
                        }

                        if (Client.Globals.ActiveBrowserWnd.ActiveBrowser == null)
                        {
                            return null;
                        }

                        return Client.Globals.ActiveBrowserWnd.ActiveBrowser.UniqueId;
                    }
                    catch (Exception ex)
                    {
                        Log.Err("Error while calling BrowserManagerHelper.ActiveBrowserId:\r\n\r\n" + ex.ToString());

                        return null;
                    }
                }
            }

            /// <summary>
            /// A null browserId means the active browser. The method returns null when no browser
            /// or main frame is found or an error occurs.
            /// </summary>
            public string GetUrl(Guid? browserId)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return null;
                    }

                    if (br.MainFrame == null)
                    {
                        return null;
                    }

                    // A frame whose GetUrl returns null gives "" here, so the caller can tell
                    // "page without a URL" ("") from "no browser or frame" (null).
                    return br.MainFrame.GetUrl() ?? "";
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.GetUrl:\r\n\r\n" + ex.ToString());
                    return null;
                }
            }

            /// <summary>
            /// true means only that InjectJavaScript was called without throwing; nothing here
            /// reports whether the script itself ran or succeeded.
            /// </summary>
            public bool ExecuteScriptOnPage(Guid? browserId, string script)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return false;
                    }

                    if (br.MainFrame == null)
                    {
                        return false;
                    }

                    br.MainFrame.InjectJavaScript(script);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.ExecuteScriptOnPage:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Needs no main thread and no browser. HttpUtility escapes the text for a JavaScript
            /// string literal without adding quotes, e.g. a"b becomes a\"b, and a null value gives
            /// an empty string.
            /// </summary>
            public string JavaScriptStringEncode(string value)
            {
                string rv = System.Web.HttpUtility.JavaScriptStringEncode(value);

                return rv;
            }

            /// <summary>
            /// Resolves the browser like the other methods and returns true once LoadUrl has been
            /// called; loading itself is not awaited.
            /// </summary>
            public bool Navigate(Guid? browserId, string url)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return false;
                    }

                    br.MainFrame.LoadUrl(url);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.Navigate:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Looks up the browser, then calls Navigate with that browser's own UniqueId and its
            /// default page. The thread check and lookup therefore run a second time, and the
            /// result is Navigate's.
            /// </summary>
            public bool Home(Guid? browserId)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return false;
                    }

                    return Navigate(br.UniqueId, br.GetDefaultPage());
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.Home:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// false covers three cases: the browser cannot go forward, no browser was found, or an
            /// error was logged. The caller cannot tell these apart.
            /// </summary>
            public bool CanGoForward(Guid? browserId)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return false;
                    }

                    return br.CanGoForward();
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.CanGoForward:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// true means GoForward was called, not that there was history to go forward to;
            /// CanGoForward answers that.
            /// </summary>
            public bool Forward(Guid? browserId)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return false;
                    }

                    br.GoForward();

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.Forward:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// The mirror of CanGoForward: false can mean no back history, no browser or an error.
            /// </summary>
            public bool CanGoBack(Guid? browserId)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return false;
                    }

                    return br.CanGoBack();
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.CanGoBack:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            public bool Back(Guid? browserId)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return false;
                    }

                    br.GoBack();

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.Back:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// ignoreCache is passed as given to Reload; the default false allows cached content.
            /// </summary>
            public bool Refresh(Guid? browserId, bool ignoreCache = false)
            {
                try
                {
                    if (!Shared.Globals.IsOnMainThread.Value)
                    {
                        throw new InvalidOperationException("Browser access must be from the main thread.");
                    }

                    var br = FindBrowserById(browserId);

                    if (br == null)
                    {
                        return false;
                    }

                    br.Reload(ignoreCache);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelper.Refresh:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Resolves which browser a call targets: the given id, else the active browser's id,
            /// else Guid.Empty. E.g. a null id with active browser X searches for X; a null id with
            /// no active browser searches for Guid.Empty, and a null result makes the caller return
            /// null or false.
            /// </summary>
            private Client.KioBrowser FindBrowserById(Guid? browserId)
            {
                var bid = browserId ?? ActiveBrowserId ?? Guid.Empty;

                return Client.Globals.FindBrowserById(bid, BrowserSearchFlags.Default);
            }

            public event EventHandler<ScriptErrorEventArgs> ScriptErrorOccurred;

            /// <summary>
            /// Raised by host code when a page reports a script error. The browser is reduced to
            /// its UniqueId so that only plain values go to the add-in.
            /// </summary>
            internal void OnScriptErrorOccurred(Client.KioBrowser browser, string message, int lineNumber, int columnNumber, string resourceName)
            {
                EventInvoker.Raise(ScriptErrorOccurred, this, new ScriptErrorEventArgs()
                {
                    BrowserId = browser.UniqueId,
                    Message = message,
                    LineNumber = lineNumber,
                    ColumnNumber = columnNumber,
                    ResourceName = resourceName
                });
            }

            public event BeforeFileDownloadDelegate BeforeFileDownload;

            /// <summary>
            /// Lets add-in handlers change a pending download before it starts. destPath, action
            /// and showPickLocation are written back through ref parameters.
            /// </summary>
            internal void OnBeforeFileDownload(Client.KioBrowser br, int id, string mimeType, string url, string originalUrl, long size, Shared.KioSettings.Browser.DownloadManager.DownloadRule rule, ref string destPath, ref Shared.KioSettings.Browser.DownloadManager.DownloadRule.Action action, ref bool showPickLocation)
            {
                var e = new BeforeFileDownloadEventArgs()
                {
                    BrowserId = br.UniqueId,
                    Id = id,
                    MimeType = mimeType,
                    Url = url,
                    OriginalUrl = originalUrl,
                    Size = size,
                    DestinationPath = destPath
                };

                // Map KioSettings.Browser.DownloadManager.DownloadRule.Action to DownloadRuleAction and assign to BeforeFileDownload.Action
                e.Action = (DownloadRuleAction)action;

                // Invoked with no null check. Init's proxy link always subscribes the proxy's
                // relay to this event, so a handler is present once Init has run.
                BeforeFileDownload(e);

                // A handler may replace DestinationPath, and whatever it holds afterwards becomes
                // the download's target path.
                destPath = e.DestinationPath;

                // Map DownloadRuleAction.DownloadToUserLocation to DownloadRuleAction.Download and either true or false to showPickLocation
                if (e.Action == DownloadRuleAction.DownloadToUserLocation)
                {
                    e.Action = DownloadRuleAction.Download;
                    showPickLocation = true;
                }
                else
                {
                    showPickLocation = false;
                }

                // Map BeforeFileDownload.Action to ref action.
                action = (Shared.KioSettings.Browser.DownloadManager.DownloadRule.Action)e.Action;
            }

            public event FileDownloadProgressDelegate FileDownloadProgress;

            /// <summary>
            /// The incoming cancel flag is seeded into the args. Handlers may set Cancel, and the
            /// final value is written back to the caller.
            /// </summary>
            internal void OnFileDownloadProgress(Client.KioBrowser br, int id, bool isComplete, long nDownloaded, long nTotal, string destPath, ref bool cancel)
            {
                var e = new FileDownloadProgressEventArgs()
                {
                    BrowserId = br.UniqueId,
                    Id = id,
                    IsComplete = isComplete,
                    SizeDownloaded = nDownloaded,
                    SizeTotal = nTotal,
                    DestinationPath = destPath,
                    Cancel = cancel
                };

                // Like BeforeFileDownload, this is invoked without a null check and relies on the
                // proxy subscribing in Init.
                FileDownloadProgress(e);

                cancel = e.Cancel;
            }
            #endregion
        }

        #endregion

        #region BrowserManagerHelperProxy inner class

        /// <summary>
        /// Add-in-facing browser manager. It forwards each call to the helper inside a second
        /// try/catch and relays the helper's three events to add-in handlers.
        /// </summary>
        public class BrowserManagerHelperProxy : KioMarshalByRefObject, IBrowserManager
        {
            private BrowserManagerHelper _instance = null;

            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region BrowserManagerHelper instance property

            /// <summary>
            /// Attaches the proxy to a helper's three events. Switching helpers detaches all three
            /// from the old one first, so no event is relayed twice.
            /// </summary>
            public BrowserManagerHelper Instance
            {
                get
                {
                    return _instance;
                }
                internal set
                {
                    if (value == _instance)
                    {
                        // If value is already the set instance don't bother doing anything.
                        return;
                    }

                    if (_instance != null)
                    {
                        // If there is an existing instance remove the event handler.
                        _instance.ScriptErrorOccurred -= Instance_ScriptErrorOccurred;
                        _instance.BeforeFileDownload -= Instance_BeforeFileDownload;
                        _instance.FileDownloadProgress -= Instance_FileDownloadProgress;
                    }

                    _instance = value;
                    _instance.ScriptErrorOccurred += Instance_ScriptErrorOccurred;
                    _instance.BeforeFileDownload += Instance_BeforeFileDownload;
                    _instance.FileDownloadProgress += Instance_FileDownloadProgress;
                }
            }

            #endregion

            #region IBrowserManager implementation

            /// <summary>
            /// This outer try logs failures that the helper did not catch itself, such as a
            /// NullReferenceException when Instance was never set, and returns the same failure
            /// value the helper would.
            /// </summary>
            public Guid? ActiveBrowserId
            {
                get
                {
                    try
                    {
                        return Instance.ActiveBrowserId;
                    }
                    catch (Exception ex)
                    {
                        Log.Err("Error while calling BrowserManagerHelperProxy.ActiveBrowserId:\r\n\r\n" + ex.ToString());
                        return null;
                    }
                }
            }

            public string GetUrl(Guid? browserId)
            {
                try
                {
                    return Instance.GetUrl(browserId);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.GetUrl:\r\n\r\n" + ex.ToString());
                    return null;
                }
            }

            public bool ExecuteScriptOnPage(Guid? browserId, string script)
            {
                try
                {
                    return Instance.ExecuteScriptOnPage(browserId, script);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.ExecuteScriptOnPage:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Encodes locally rather than calling the helper; the result is the same HttpUtility
            /// call with no thread requirement.
            /// </summary>
            public string JavaScriptStringEncode(string value)
            {
                string rv = System.Web.HttpUtility.JavaScriptStringEncode(value);

                return rv;
            }

            public bool Navigate(Guid? browserId, string url)
            {
                try
                {
                    return Instance.Navigate(browserId, url);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.Navigate:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            public bool Home(Guid? browserId)
            {
                try
                {
                    return Instance.Home(browserId);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.Home:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            public bool CanGoForward(Guid? browserId)
            {
                try
                {
                    return Instance.CanGoForward(browserId);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.CanGoForward:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            public bool Forward(Guid? browserId)
            {
                try
                {
                    return Instance.Forward(browserId);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.Forward:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            public bool CanGoBack(Guid? browserId)
            {
                try
                {
                    return Instance.CanGoBack(browserId);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.CanGoBack:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            public bool Back(Guid? browserId)
            {
                try
                {
                    return Instance.Back(browserId);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.Back:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            public bool Refresh(Guid? browserId, bool ignoreCache = false)
            {
                try
                {
                    return Instance.Refresh(browserId, ignoreCache);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling BrowserManagerHelperProxy.Refresh:\r\n\r\n" + ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Script errors from the helper are re-raised with this proxy as the sender and the
            /// same args object.
            /// </summary>
            public event EventHandler<ScriptErrorEventArgs> ScriptErrorOccurred;
            private void Instance_ScriptErrorOccurred(object sender, ScriptErrorEventArgs e)
            {
                EventInvoker.Raise(ScriptErrorOccurred, this, e);
            }

            public event BeforeFileDownloadDelegate BeforeFileDownload;
            /// <summary>
            /// With no add-in handler, the args are left untouched, so the helper maps back the
            /// action it sent in. E.g. an incoming Download stays Download, and showPickLocation
            /// becomes false.
            /// </summary>
            private void Instance_BeforeFileDownload(BeforeFileDownloadEventArgs e)
            {
                if (BeforeFileDownload != null)
                {
                    BeforeFileDownload(e);
                }
            }

            public event FileDownloadProgressDelegate FileDownloadProgress;
            /// <summary>
            /// A handler's change to Cancel lands on the same args object the helper reads
            /// afterwards, which is how an add-in stops a download.
            /// </summary>
            private void Instance_FileDownloadProgress(FileDownloadProgressEventArgs e)
            {
                if (FileDownloadProgress != null)
                {
                    FileDownloadProgress(e);
                }
            }
            #endregion
        }

        #endregion

        #region SettingsManagerHelper inner class

        public class SettingsManagerHelper : KioMarshalByRefObject, ISettingsManager
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region Proxy object

            internal SettingsManagerHelperProxy Proxy { get; set; }

            #endregion

            #region ISettingsManager Implementation

            public SettingsCollectionFile OpenSettings()
            {
                throw new NotImplementedException("This should never be called.");
            }

            #endregion
        }

        #endregion

        #region SettingsManagerHelperProxy inner class

        /// <summary>
        /// Add-in-facing settings manager. OpenSettings reads its own SettingsFilePath directly and
        /// does not go through Instance.
        /// </summary>
        public class SettingsManagerHelperProxy : KioMarshalByRefObject, ISettingsManager
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region SettingsManagerHelper Instance

            internal SettingsManagerHelper Instance { get; set; }

            /// <summary>
            /// Set once by Init to the add-in's path plus ".kwaddinconf".
            /// </summary>
            internal string SettingsFilePath { get; set; }

            #endregion

            #region ISettingsManager Implementation

            /// <summary>
            /// Loads the settings file on every call. Any exception from LoadFromDisk is logged and
            /// turned into a null return, so callers must check for null.
            /// </summary>
            public SettingsCollectionFile OpenSettings()
            {
                try
                {
                    return SettingsCollectionFile.LoadFromDisk(SettingsFilePath);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling SettingsManagerHelperProxy.OpenSettings:\r\n\r\n" + ex.ToString());
                    return null;
                }
            }

            #endregion
        }

        #endregion

        #region KioWareServerHelper inner class

        /// <summary>
        /// Host-side app-log writer. Entries and their data rows are inserted through
        /// ClientStatsHelper on the main thread.
        /// </summary>
        public class KioWareServerHelper : KioMarshalByRefObject, IDormeRoServer
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region Proxy object

            internal KioWareServerHelperProxy Proxy { get; set; }

            #endregion

            #region IDormeRoServer Implementation

            /// <summary>
            /// Returns the new entry's Id only when InsertAppLogEntry reports success. It returns
            /// null on failure, on an exception, or if the lambda has not run by the time Raise
            /// returns.
            /// </summary>
            public Guid? CreateAppLog(string groupName, string message)
            {
                try
                {
                    Guid? rv = null;

                    EventInvoker.Raise<object>((o) =>
                    {
                        // SessionId is null when there is no stats session. Null group names and
                        // messages are stored as "" rather than null.
                        var logEntry = new AppLogEntry()
                        {
                            SessionId = Client.UserSession.StatsSession?.SessionId,
                            GroupName = groupName ?? "",
                            Message = message ?? "",
                        };

                        // The entry is inserted with an empty data array; rows are added
                        // afterwards one at a time with AddAppLogData.
                        if (ClientStatsHelper.InsertAppLogEntry(logEntry, new AppLogData[0]))
                        {
                            rv = logEntry.Id;
                        }
                    }, null, Shared.Globals.MainThreadSyncObject);

                    return rv;
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling KioWareServerHelper.CreateAppLog:\r\n\r\n" + ex.ToString());
                    return null;
                }
            }

            /// <summary>
            /// Attaches one name/value row to the entry appLogId, such as an Id returned by
            /// CreateAppLog. It returns the row's Id on success and null otherwise; null names or
            /// values become "".
            /// </summary>
            public Guid? AddAppLogData(Guid appLogId, string name, string value)
            {
                try
                {
                    Guid? rv = null;

                    EventInvoker.Raise<object>((o) =>
                    {
                        var data = new AppLogData(appLogId)
                        {
                            Name = name ?? "",
                            Value = value ?? ""
                        };

                        if (ClientStatsHelper.InsertAppLogData(data))
                        {
                            rv = data.Id;
                        }
                    }, null, Shared.Globals.MainThreadSyncObject);

                    return rv;
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling KioWareServerHelper.AddAppLogData:\r\n\r\n" + ex.ToString());
                    return null;
                }
            }

            #endregion
        }

        #endregion

        #region KioWareServerHelperProxy inner class

        /// <summary>
        /// Add-in-facing app-log writer that forwards both calls. An unset Instance or a failure in
        /// the helper is logged here and returned as null.
        /// </summary>
        public class KioWareServerHelperProxy : KioMarshalByRefObject, IDormeRoServer
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region KioWareServerHelper Instance

            internal KioWareServerHelper Instance { get; set; }

            #endregion

            #region IDormeRoServer Implementation

            public Guid? CreateAppLog(string groupName, string message)
            {
                try
                {
                    return Instance.CreateAppLog(groupName, message);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling KioWareServerHelperProxy.CreateAppLog:\r\n\r\n" + ex.ToString());
                    return null;
                }
            }

            public Guid? AddAppLogData(Guid appLogId, string name, string value)
            {
                try
                {
                    return Instance.AddAppLogData(appLogId, name, value);
                }
                catch (Exception ex)
                {
                    Log.Err("Error while calling KioWareServerHelperProxy.AddAppLogData:\r\n\r\n" + ex.ToString());
                    return null;
                }
            }

            #endregion
        }

        #endregion

        #region ExitManagerHelper inner class

        /// <summary>
        /// Host-side exit control. It triggers exit or restart and checks exit passwords, and it
        /// raises the two exit-dialog events through which add-ins can change the dialog's outcome.
        /// </summary>
        public class ExitManagerHelper : KioMarshalByRefObject, IExitManager
        {
            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region Proxy object

            public ExitManagerHelperProxy Proxy { get; internal set; }

            #endregion

            #region IExitManager Implementation

            public void ExitDormeRo()
            {
                Client.KioApp.PostExitMsg();
            }

            /// <summary>
            /// Checks the password against the client's exit handler on the main thread and returns
            /// true only for a Valid result.
            /// </summary>
            public bool ProcessPassword(string password = null)
            {
                if(!Client.Globals.IsMainThread)
                {
                    // Off the main thread, the same method is re-run through
                    // MainBrowserWnd.Invoke, which then takes the main-thread branch. A result
                    // that is not a bool, or is null, gives false.
                    return Client.Globals.MainBrowserWnd.Invoke(new Func<string, bool>(ProcessPassword), password) as bool? ?? false;
                }

                return Client.KioApp.ExitActionHandler(password) == Client.KioApp.ExitActionHandlerResult.Valid;
            }

            /// <summary>
            /// Runs asynchronously through EventInvoker, so the method may return before the exit
            /// starts. waitForSessionEnd is passed through as wfse.
            /// </summary>
            public void RestartDormeRo(bool waitForSessionEnd = false)
            {
                EventInvoker.RaiseAsync<bool>((wfse) =>
                {
                    // The restart flag is set before Exit is called, so the exit path already sees
                    // the restart request when it runs.
                    Client.KioApp.RestartAfterExit = true;
                    Client.KioApp.Exit(wfse);
                }, waitForSessionEnd, Shared.Globals.MainThreadSyncObject);
            }

            public event BeforeExitDialogDelegate BeforeExitDialog;
            public event ExitDialogResultDelegate ExitDialogResult;
            #endregion

            #region Internal interface

            /// <summary>
            /// With no handlers, Cancel is returned unchanged. Otherwise handlers see the incoming
            /// value and may flip it, and the final value is written back through the ref
            /// parameter.
            /// </summary>
            internal void OnBeforeExitDialog(ref bool Cancel)
            {
                if(BeforeExitDialog == null)
                {
                    return;
                }

                var e = new BeforeExitDialogEventArgs()
                {
                    Cancel = Cancel
                };

                BeforeExitDialog(e);

                Cancel = e.Cancel;
            }

            /// <summary>
            /// Marked Serializable, so instances can be copied by value when passed across an
            /// AppDomain or remoting boundary.
            /// </summary>
            [Serializable]
            internal class OnExitDialogResultResult
            {
                public string PasswordValue;
                public bool PasswordValid;
                public ExitActions ActionType;
                public List<string> ActionData;
                public bool DismissDialog;
                public bool ForcedAction;
                public bool Silent;
            }

            /// <summary>
            /// Works on a copy, so the caller's object and its ActionData list are never modified;
            /// a null ActionData becomes an empty list. With no handlers, the copy is returned as
            /// it is.
            /// </summary>
            internal OnExitDialogResultResult OnExitDialogResult(OnExitDialogResultResult values)
            {
                values = new OnExitDialogResultResult()
                {
                    ForcedAction = values.ForcedAction,
                    Silent = values.Silent,
                    PasswordValue = values.PasswordValue,
                    PasswordValid = values.PasswordValid,
                    ActionType = values.ActionType,
                    DismissDialog = values.DismissDialog,
                    ActionData = values.ActionData != null ? new List<string>(values.ActionData) : new List<string>()
                };

                if (ExitDialogResult == null)
                {
                    return values;
                }

                // Handlers get ActionData as an array copy of the list, so their changes take
                // effect only through the copy-back below.
                var e = new ExitDialogResultEventArgs()
                {
                    ForcedAction = values.ForcedAction,
                    Silent = values.Silent,
                    PasswordValue = values.PasswordValue,
                    PasswordValid = values.PasswordValid,
                    ActionType = values.ActionType,
                    DismissDialog = values.DismissDialog,
                    ActionData = values.ActionData.ToArray()
                };

                ExitDialogResult(e);

                // Only five fields are copied back from the handlers; ForcedAction and Silent keep
                // the values that came in.
                values.PasswordValue = e.PasswordValue;
                values.PasswordValid = e.PasswordValid;
                values.ActionType = e.ActionType;
                values.DismissDialog = e.DismissDialog;
                // A handler that sets ActionData to null yields an empty list, never null.
                values.ActionData = (e.ActionData ?? new string[0]).ToList();

                return values;
            }

            #endregion
        }

        #endregion

        #region ExitManagerHelperProxy inner class

        /// <summary>
        /// Add-in-facing exit manager. It relays both exit-dialog events and forwards the three
        /// exit calls.
        /// </summary>
        public class ExitManagerHelperProxy : KioMarshalByRefObject, IExitManager
        {
            private ExitManagerHelper _instance = null;

            #region Object lifetime

            protected override LifetimeModes LifetimeMode
            {
                get
                {
                    return LifetimeModes.Infinite;
                }
            }

            #endregion

            #region ExitManagerHelper instance property

            /// <summary>
            /// Links the proxy to a helper's two dialog events, detaching them from any previous
            /// helper first so handlers never fire twice.
            /// </summary>
            public ExitManagerHelper Instance
            {
                get
                {
                    return _instance;
                }
                internal set
                {
                    if (value == _instance)
                    {
                        // If value is already the set instance don't bother doing anything.
                        return;
                    }

                    if (_instance != null)
                    {
                        // If there is an existing instance remove the event handler.
                        _instance.BeforeExitDialog -= Instance_BeforeExitDialog;
                        _instance.ExitDialogResult -= Instance_ExitDialogResult;
                    }

                    _instance = value;
                    _instance.BeforeExitDialog += Instance_BeforeExitDialog;
                    _instance.ExitDialogResult += Instance_ExitDialogResult;
                }
            }

            #endregion

            #region IExitManager Implementation

            public event BeforeExitDialogDelegate BeforeExitDialog;
            /// <summary>
            /// Passes the helper's own args object on, so handler changes such as setting Cancel
            /// are read by the helper after the call returns.
            /// </summary>
            private void Instance_BeforeExitDialog(BeforeExitDialogEventArgs args)
            {
                if (BeforeExitDialog != null)
                {
                    BeforeExitDialog(args);
                }
            }

            public event ExitDialogResultDelegate ExitDialogResult;
            /// <summary>
            /// The same pass-through applies here: the fields a handler changes are copied back by
            /// OnExitDialogResult.
            /// </summary>
            private void Instance_ExitDialogResult(ExitDialogResultEventArgs args)
            {
                if (ExitDialogResult != null)
                {
                    ExitDialogResult(args);
                }
            }

            /// <summary>
            /// These three calls forward with no try/catch, unlike the other proxies, so an unset
            /// Instance or a failure in the helper reaches the add-in as an exception.
            /// </summary>
            public void ExitDormeRo()
            {
                Instance.ExitDormeRo();
            }

            public bool ProcessPassword(string password = null)
            {
                return Instance.ProcessPassword(password);
            }

            public void RestartDormeRo(bool waitForSessionEnd = false)
            {
                Instance.RestartDormeRo(waitForSessionEnd);
            }
            #endregion
        }

        #endregion
    }
}
