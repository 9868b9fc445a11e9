/*
 * Holds process-wide state and path defaults for the client. A stopwatch is started when the class
 * is first used and measures uptime. A lock-guarded main-thread sync object answers whether the
 * caller is on the UI thread, and a settings object is stored beside it. Most directory and file
 * paths are built lazily from DefaultDataDirectory or DefaultUserDataDirectory and cached in
 * static fields, so changing a base directory after a dependent path has been read leaves that
 * path unchanged. UrlReplacement expands $$...$$ tokens into these paths and machine values, and
 * RuntimeStats counts pages, errors and active session time against the uptime stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.Shared.UtilityLib;
using System.ComponentModel;
using System.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Shared {
	internal static class Globals {

		public const long TicksPerMs = TimeSpan.TicksPerMillisecond;
		/// <summary>
		/// TimeSpan.TicksPerMillisecond is 10,000, so this is 10,000,000 ticks per second.
		/// </summary>
		public const long TicksPerSec = TimeSpan.TicksPerMillisecond * 1000;

		/// <summary>
		/// Static field initializers run before this body, so the stopwatch already exists here
		/// even though it is declared below. Uptime therefore counts from the first use of Globals,
		/// not from process start.
		/// </summary>
		static Globals() {
			_procUptimeStopWatch.Start();
		}

		static Stopwatch _procUptimeStopWatch = new Stopwatch();
		static readonly object _mainThreadSyncObjectLock = new object();
		static volatile object _mainThreadSyncObject = null;
		/// <summary>
		/// Only a DispatcherObject or an ISynchronizeInvoke is kept. Any other non-null value is
		/// stored as null, so callers read null rather than an object they cannot marshal through.
		/// </summary>
		public static object MainThreadSyncObject {
			get {
				// Use same lock as setter becuase it is possible for a different thread to be setting the object at the same time
				// The volatile modifier prevents this memory variable from being optimized into a register during compiling, guaranteeing the most current value is read here,
				// but also means there is no mechanism to control when teh value is read - so without a lock, the read might happen after writing, but before the write is physically committed to memory
				lock (_mainThreadSyncObjectLock) {
					var val = _mainThreadSyncObject;

					if (val == null) {
						return null;
					}

					if (val is DispatcherObject || val is ISynchronizeInvoke) {
						return val;
					}

					return null;
				}
			}
			set {
				// Use same lock as getter because it is possible for a different thread to be getting the objet at the same time
				lock (_mainThreadSyncObjectLock) {
					if (value == null || value is DispatcherObject || value is ISynchronizeInvoke) {
						_mainThreadSyncObject = value;
					} else {
						_mainThreadSyncObject = null;
					}
				}
			}
		}

		/// <summary>
		/// Returns null when no sync object has been set. ISynchronizeInvoke is tested first, so an
		/// object that is both types is judged by InvokeRequired. True means the caller is on the
		/// thread that owns the object.
		/// </summary>
		public static bool? IsOnMainThread {
			get {
				lock (_mainThreadSyncObjectLock) {
					var val = _mainThreadSyncObject;
					var sync = val as ISynchronizeInvoke;
					if (sync != null) {
						return !sync.InvokeRequired;
					}

					var dispobj = val as DispatcherObject;
					if (dispobj != null) {
						return dispobj.Dispatcher.CheckAccess();
					}

					return null;
				}
			}
		}

		static readonly object _currentSettingsLock = new object();
		static volatile KioSettings _currentSettings = null;
		/// <summary>
		/// No default is supplied, so this reads null until some caller assigns settings. The lock
		/// orders these reads and writes the same way as the sync object above.
		/// </summary>
		public static KioSettings Settings {
			get {
				lock (_currentSettingsLock) {
					return _currentSettings;
				}
			}
			set {
				lock (_currentSettingsLock) {
					_currentSettings = value;
				}
			}
		}
		public static TimeSpan GetProcUptime() {
			return _procUptimeStopWatch.Elapsed;
		}
		public static long GetProcUptimeMs() {
			return _procUptimeStopWatch.ElapsedMilliseconds;
		}
		/// <summary>
		/// Integer division truncates, so 2,999 ms reports as 2 seconds.
		/// </summary>
		public static long GetProcUptimeSec() {
			return _procUptimeStopWatch.ElapsedMilliseconds / 1000;
		}
		public static long GetProcUptimeTicks() {
			return _procUptimeStopWatch.Elapsed.Ticks;
		}

		static Func<TimeSpan?> _GetTotalRuntime = null;
		/// <summary>
		/// Never hands back a null delegate. When unset, each read creates a delegate that returns
		/// null, so callers can invoke it without a null check but must handle a null TimeSpan.
		/// </summary>
		public static Func<TimeSpan?> GetTotalRuntime {
			get {
				return _GetTotalRuntime ?? new Func<TimeSpan?>(() => { return null; });
			}
			set {
				_GetTotalRuntime = value;
			}
		}

		static string _instDir;
		/// <summary>
		/// The result is the directory of the executing assembly plus a trailing separator,
		/// computed once and cached. Concurrent first calls just compute the same string.
		/// </summary>
		public static string GetInstallDir() {
			if (_instDir != null) {
				return _instDir;
			}

			_instDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

			return _instDir;
		}

		public static string DefaultToolbarItemString {
			get { return "[Use Default Toolbar]"; }
		}
		public static string DefaultKeyboardItemString {
			get { return "[Default Keyboard]"; }
		}
		public static string MaterialKeyboardItemString {
			get { return "[Material Keyboard]"; }
		}

		static string _defDataDir;
		/// <summary>
		/// Defaults to the common application data folder plus "DormeRo Client" and a trailing
		/// separator. Assigning null makes the next read rebuild that default. Paths already cached
		/// from the old value, such as DefaultSettingsPath or DefaultDocsDirectory, keep it.
		/// </summary>
		public static string DefaultDataDirectory {
			get {
				if (_defDataDir != null) {
					return _defDataDir;
				}

				_defDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
							  + Path.DirectorySeparatorChar
							  + "DormeRo Client" + Path.DirectorySeparatorChar;

				return _defDataDir;
			}
			set {
				_defDataDir = value;
			}
		}

		static string _defSettsFileName = "DormeRoClientSettings.kwconfig";
		public static string DefaultSettingsFilename {
			get {
				return _defSettsFileName;
			}
			set {
				_defSettsFileName = value;
			}
		}

		static string _defSettsPath;
		/// <summary>
		/// Joined from the data directory and file name at first read. Later changes to
		/// DefaultSettingsFilename have no effect unless this is reset to null.
		/// </summary>
		public static string DefaultSettingsPath {
			get {
				if (_defSettsPath != null) {
					return _defSettsPath;
				}

				_defSettsPath = DefaultDataDirectory + DefaultSettingsFilename;

				return _defSettsPath;
			}
			set {
				_defSettsPath = value;
			}
		}

		public static readonly string DefaultKeyboardFilename = "default.keyboard.html";
		public static readonly string MaterialKeyboardFilename = "material.keyboard.html";

		public interface IUrlReplacement {
			string Constant { get; }
			string UrlValue { get; }
			string LocalValue { get; }
		}

		/// <summary>
		/// Local selects LocalValue and UriUnescaped selects UrlValue. UriEscaped passes UrlValue
		/// through Uri.EscapeUriString.
		/// </summary>
		public enum UrlReplacementMode {
			Local,
			UriEscaped,
			UriUnescaped,
		}

		/// <summary>
		/// Each built-in instance pairs a token with a GetValue delegate whose argument is true for
		/// the local-path form. The value is recomputed on every read, so it reflects current
		/// settings and directories.
		/// </summary>
		public class UrlReplacement : IUrlReplacement {
			#region constants
			public static readonly UrlReplacement AppDataDirectory = new UrlReplacement() { Constant = "$$KIO_PROGDATA$$", GetValue = (treatAsLocalFilePath) => { return cleanupDirPath(Globals.DefaultDataDirectory, treatAsLocalFilePath); }, };
			/// <summary>
			/// Maps to the same directory as AppDataDirectory, so both tokens expand identically;
			/// the same holds for the two user data tokens below.
			/// </summary>
			public static readonly UrlReplacement AppDataDirectory_Old = new UrlReplacement() { Constant = "$$PROGDATA$$", GetValue = (treatAsLocalFilePath) => { return cleanupDirPath(Globals.DefaultDataDirectory, treatAsLocalFilePath); }, };

			public static readonly UrlReplacement UserDataDirectory = new UrlReplacement() { Constant = "$$KIO_USERDATA$$", GetValue = (treatAsLocalFilePath) => { return cleanupDirPath(Globals.DefaultUserDataDirectory, treatAsLocalFilePath); }, };
			public static readonly UrlReplacement UserDataDirectory_Old = new UrlReplacement() { Constant = "$$USERDATA$$", GetValue = (treatAsLocalFilePath) => { return cleanupDirPath(Globals.DefaultUserDataDirectory, treatAsLocalFilePath); }, };

			public static readonly UrlReplacement UserKeyboardsDirectory = new UrlReplacement() { Constant = "$$KIO_USERKEYBOARDS$$", GetValue = (treatAsLocalFilePath) => { return cleanupDirPath(Globals.DefaultUserDataKeyboardDirectory, treatAsLocalFilePath); }, };

			public static readonly UrlReplacement UserToolbarsDirectory = new UrlReplacement() { Constant = "$$KIO_USERTOOLBARS$$", GetValue = (treatAsLocalFilePath) => { return cleanupDirPath(Globals.DefaultUserDataToolbarsDirectory, treatAsLocalFilePath); }, };

			/// <summary>
			/// Read through Globals.Settings at substitution time, not when this field is built.
			/// </summary>
			public static readonly UrlReplacement ContentUpdateRoot = new UrlReplacement() { Constant = "$$KIO_UPDATEROOT$$", GetValue = (treatAsLocalFilePath) => { return cleanupDirPath(Globals.Settings.kwServer.contentUpdating.updateRoot, treatAsLocalFilePath); }, };

			/// <summary>
			/// Appends "Downloads\" to the per-session temp directory before normalising it.
			/// </summary>
			public static readonly UrlReplacement DownloadRoot = new UrlReplacement() { Constant = "$$KIO_DOWNLOADS$$", GetValue = (treatAsLocalFilePath) => { return cleanupDirPath(Globals.DefaultSessionTempDataDirectory + "Downloads\\", treatAsLocalFilePath); }, };

			public static readonly UrlReplacement SiteName = new UrlReplacement() { Constant = "$$KIO_SITENAME$$", GetValue = (treatAsLocalFilePath) => { return Globals.Settings.kwServer.siteName; }, };

			public static readonly UrlReplacement KioskName = new UrlReplacement() { Constant = "$$KIO_KIOSKNAME$$", GetValue = (treatAsLocalFilePath) => { return MachineSettings.Current.kioskName; }, };
			public static readonly UrlReplacement UnitName = new UrlReplacement() { Constant = "$$KIO_UNITNAME$$", GetValue = (treatAsLocalFilePath) => { return MachineSettings.Current.unitName; }, };

			public static readonly UrlReplacement DomainName = new UrlReplacement() { Constant = "$$KIO_DOMAINNAME$$", GetValue = (treatAsLocalFilePath) => { return Utils.GetDomainOrWorkgroupName(); }, };
			public static readonly UrlReplacement ComputerName = new UrlReplacement() { Constant = "$$KIO_COMPUTERNAME$$", GetValue = (treatAsLocalFilePath) => { return Environment.MachineName; }, };
			#endregion

			/// <summary>
			/// Filled once by the static constructor. It holds the public static UrlReplacement
			/// fields followed by the custom entries from MachineSettings.
			/// </summary>
			private static readonly IUrlReplacement[] urlReplacements;

			public string Constant { get; protected set; }

			public string UrlValue {
				get { return GetValue(false); }
			}

			public string LocalValue {
				get { return GetValue(true); }
			}

			/// <summary>
			/// Private and set only in the initializers above, so instances from outside the class
			/// cannot supply a value this way.
			/// </summary>
			Func<bool, string> GetValue { get; set; }

			/// <summary>
			/// Blank input yields "". Otherwise the path is parsed as an absolute Uri, so a
			/// relative path makes the Uri constructor throw. Both forms end in exactly one
			/// separator.
			/// </summary>
			private static string cleanupDirPath(string dirpath, bool treatAsLocalFilePath) {
				if (string.IsNullOrWhiteSpace(dirpath)) {
					return "";
				}

				var uri = new Uri(dirpath);

				if (treatAsLocalFilePath) {
					// The local form always ends in one backslash. Spaces come out as plain
					// spaces, for example "C:\Data\DormeRo Client\".
					return uri.LocalPath.TrimEnd('\\') + "\\";
				} else {
					return (uri.ToString().TrimEnd('/') + "/");
				}
			}

			public static string DoUrlSubsitution(string input, UrlReplacementMode mode = UrlReplacementMode.UriUnescaped) {
				// This implementation requires that a replacement variable may not containt the replacement constant of another
				// replacement variable.  For example, if there is a replacement constant that is $$A$$, and another with the constant
				// $$B$$, then a replacement input value may not include a variable with a value types $$A$$; as doing so could cause
				// $$A$$ to be substituted and produce an invalid value after any substitution of $$B$$ - and it is possible for the
				// value of $$A$$ to then be substituted in the input.  The imlplementation would have to be changed into a 'single pass'
				// method to fix this.

				if (string.IsNullOrWhiteSpace(input)) {
					// Null, empty and whitespace-only input come back unchanged rather than as "".
					return input;
				}

				string before = null;
				string after = input;

				// Full passes repeat until one changes nothing, so a value that contains another
				// token is expanded on a later pass. The first pass always runs because before
				// starts as null, and any non-blank input takes at least two passes.
				while (after != before) {
					before = after;

					foreach (var urlrep in urlReplacements) {
						// Matching is ordinal and case-sensitive. Every replacement value is
						// evaluated on every pass, even when its token is absent, and a null value
						// becomes "".
						after = after.Replace(urlrep.Constant, getValueFromInterface(urlrep, mode) ?? "");
					}
				}

				return after;
			}

			/// <summary>
			/// "[ERR]" is reached only for a mode value outside the three named members.
			/// </summary>
			private static string getValueFromInterface(IUrlReplacement urlrep, UrlReplacementMode mode) {
				switch (mode) {
					case UrlReplacementMode.Local: return urlrep.LocalValue;
					case UrlReplacementMode.UriUnescaped: return urlrep.UrlValue;
					case UrlReplacementMode.UriEscaped: return Uri.EscapeUriString(urlrep.UrlValue ?? "");
				}

				return "[ERR]";
			}

			/// <summary>
			/// Reflection picks only public static fields whose declared type is exactly
			/// UrlReplacement. Built-ins are placed before custom entries, so within a pass a
			/// built-in token is replaced first. An exception here, including one from
			/// MachineSettings.Current, surfaces as TypeInitializationException on every later use
			/// of UrlReplacement.
			/// </summary>
			static UrlReplacement() {
				List<IUrlReplacement> urlreps;
				Type t = typeof(UrlReplacement);
				urlreps = t.GetFields(BindingFlags.Static | BindingFlags.Public).Where(fi => fi.FieldType == t).Select(fi => fi.GetValue(null) as IUrlReplacement).ToList();
				

				if (MachineSettings.Current.customUrlReplacements != null && MachineSettings.Current.customUrlReplacements.Count > 0) {
					foreach (var cur in MachineSettings.Current.customUrlReplacements) {
						if (cur != null) {
							// Custom entries are changed in place to a $$-wrapped token. For
							// example, "SITE" becomes "$$SITE$$", while a null or empty constant
							// ends up as just "$$". Null values become "" so substitution never
							// inserts null.
							if (cur.Constant == null) {
								cur.Constant = "";
							}
							if (!cur.Constant.StartsWith("$$")) {
								cur.Constant = "$$" + cur.Constant;
							}
							if (!cur.Constant.EndsWith("$$")) {
								cur.Constant += "$$";
							}
							if (cur.LocalValue == null) {
								cur.LocalValue = "";
							}
							if (cur.UrlValue == null) {
								cur.UrlValue = "";
							}
							urlreps.Add(cur);
						}
					}
				}

				urlReplacements = urlreps.ToArray();
			}
		}

		private static string _contentUpdateTempDir;

		/// <summary>
		/// The stats database file name is fixed; only its directory comes from
		/// DefaultDataDirectory.
		/// </summary>
		public static string DefaultStatsDBFilename {
			get {
				return "ClientStats.db";
			}
		}

		static string _defStatsDBPath;
		public static string DefaultStatsDBPath {
			get {
				if (_defStatsDBPath != null) {
					return _defStatsDBPath;
				}

				_defStatsDBPath = DefaultDataDirectory + DefaultStatsDBFilename;

				return _defStatsDBPath;
			}
		}

		static string _defDocsDir;
		/// <summary>
		/// This and the other Default*Directory properties without setters are built from their
		/// base directory at first read and cached for the life of the process.
		/// </summary>
		public static string DefaultDocsDirectory {
			get {
				if (_defDocsDir != null) {
					return _defDocsDir;
				}

				_defDocsDir = DefaultDataDirectory + "Docs" + Path.DirectorySeparatorChar;

				return _defDocsDir;
			}
		}

		static string _defDocsPage;
		public static string DefaultDocsPage {
			get {
				if (_defDocsPage != null) {
					return _defDocsPage;
				}

				_defDocsPage = DefaultDocsDirectory + "default.htm";

				return _defDocsPage;
			}
		}

		static string _defUserDataDir;
		/// <summary>
		/// Can be overridden. The keyboards, toolbars and attract-looper paths are derived from it
		/// and cached on first read, so any override must happen before those paths are read.
		/// </summary>
		public static string DefaultUserDataDirectory {
			get {
				if (_defUserDataDir != null) {
					return _defUserDataDir;
				}

				_defUserDataDir = DefaultDataDirectory + "UserData" + Path.DirectorySeparatorChar;

				return _defUserDataDir;
			}
			set { _defUserDataDir = value; }
		}

		static string _defSystemUserDataDirectory;
		/// <summary>
		/// Built per user from the local application data folder, with the Windows session id as
		/// the last folder. Separate sessions on one machine therefore get separate folders, e.g.
		/// "...\SystemSessions\2\" for session 2.
		/// </summary>
		public static string DefaultSystemUserDataDirectory {
			get {
				if (_defSystemUserDataDirectory != null) {
					return _defSystemUserDataDirectory;
				}

				_defSystemUserDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
											  + Path.DirectorySeparatorChar
											  + "DormeRo_Client_Platform" + Path.DirectorySeparatorChar
											  + "SystemSessions" + Path.DirectorySeparatorChar
											  + Process.GetCurrentProcess().SessionId + Path.DirectorySeparatorChar;

				return _defSystemUserDataDirectory;
			}
		}

		static string _defSessionTempDataDir;
		public static string DefaultSessionTempDataDirectory {
			get {
				if (_defSessionTempDataDir != null) {
					return _defSessionTempDataDir;
				}

				// Nested under the per-session folder, so the session temp data, including
				// DownloadRoot, is never shared between sessions.
				_defSessionTempDataDir = DefaultSystemUserDataDirectory
										 + "SessionTempData" + Path.DirectorySeparatorChar;

				return _defSessionTempDataDir;
			}
		}

		static string _defAttractLooperDataDir;
		public static string DefaultAttractLooperDataDirectory {
			get {
				if (_defAttractLooperDataDir != null) {
					return _defAttractLooperDataDir;
				}

				_defAttractLooperDataDir = DefaultUserDataDirectory + "AttractLooper" + Path.DirectorySeparatorChar;

				return _defAttractLooperDataDir;
			}

		}

		static string _defAssetsDir;
		public static string DefaultAssetsDirectory {
			get {
				if (_defAssetsDir != null) {
					return _defAssetsDir;
				}

				_defAssetsDir = DefaultDataDirectory + "Assets" + Path.DirectorySeparatorChar;

				return _defAssetsDir;
			}
		}

		static string _defAddinDir;
		public static string DefaultAddinDirectory {
			get {
				if (_defAddinDir != null) {
					return _defAddinDir;
				}

				_defAddinDir = DefaultDataDirectory + "Addins" + Path.DirectorySeparatorChar;

				return _defAddinDir;
			}
		}

		static string _defKeyboardDir;
		public static string DefaultKeyboardDirectory {
			get {
				if (_defKeyboardDir != null) {
					return _defKeyboardDir;
				}

				_defKeyboardDir = DefaultDataDirectory + "Keyboards" + Path.DirectorySeparatorChar;

				return _defKeyboardDir;
			}
		}

		static string _defUserDataKeyboardDir;
		public static string DefaultUserDataKeyboardDirectory {
			get {
				if (_defUserDataKeyboardDir != null) {
					return _defUserDataKeyboardDir;
				}

				_defUserDataKeyboardDir = DefaultUserDataDirectory + "Keyboards" + Path.DirectorySeparatorChar;

				return _defUserDataKeyboardDir;
			}
		}

		static string _defUserDataToolbarsDir;
		public static string DefaultUserDataToolbarsDirectory {
			get {
				if (_defUserDataToolbarsDir != null) {
					return _defUserDataToolbarsDir;
				}

				_defUserDataToolbarsDir = DefaultUserDataDirectory + "Toolbars" + Path.DirectorySeparatorChar;

				return _defUserDataToolbarsDir;
			}
		}

		public static string ContentUpdateTempDirectory {
			get {
				if (_contentUpdateTempDir != null) {
					return _contentUpdateTempDir;
				}

				_contentUpdateTempDir = DefaultDataDirectory + "UpdTemp" + Path.DirectorySeparatorChar;

				return _contentUpdateTempDir;
			}
		}


		/// <summary>
		/// Lookup order is the user data root, then its Assets subfolder, then the shared assets
		/// folder. The last path is returned without checking that the file exists. For example,
		/// "logo.png" found nowhere yields DefaultAssetsDirectory + "logo.png".
		/// </summary>
		public static string GetAssetFilePath(string f) {
			var p = DefaultUserDataDirectory + f;
			if (File.Exists(p)) {
				return p;
			}

			p = DefaultUserDataDirectory + "Assets" + Path.DirectorySeparatorChar + f;
			if (File.Exists(p)) {
				return p;
			}

			return DefaultAssetsDirectory + f;
		}

		/// <summary>
		/// The synchronized static getter locks on the type object, so concurrent callers compute
		/// the name once. The result is cached in MemoryCache.Default for 2.5 seconds, and "" is
		/// cached too. A client name is looked up only in RemoteApp mode outside the console
		/// session; every other case gives "".
		/// </summary>
		public static string RemoteSessionName {
			[MethodImpl(MethodImplOptions.Synchronized)]
			get {

				var cache = MemoryCache.Default;
				const string key = "BRIRONO.DormeRo.Client.Platform.Client.Globals.RemoteSessionName";
				string result = cache[key] as string;
				if (result != null) {
					return result;
				}

				if (OSVersionInfo.TerminalServicesMode != OSVersionInfo.TerminalServicesModes.RemoteApp) {
					result = "";
				} else if (OS_Win.GetIsCurrentSessionConsoleSession()) {
					result = "";
				} else {
					result = OS_Win.GetSessionClientName() ?? "";
				}
				cache.Set(key, result, DateTimeOffset.UtcNow.AddSeconds(2.5));
				return result;

			}
		}


		/// <summary>
		/// Counters shared across threads. The page fields are guarded by lastPageLockObj and the
		/// session timing fields by activeTimeLockObj. The three public counters are only volatile,
		/// so callers updating them get no lock from this class.
		/// </summary>
		internal static class RuntimeStats {
			static volatile int pageCount = 0;
			static string lastPageUrl = "";
			static DateTime lastPageTime;
			static string lastErrorUrl = "";
			static volatile int errorPageCount = 0;
			static volatile int activeMs = 0;
			static long sessionBeginMs = 0;
			static object activeTimeLockObj = new object();
			static readonly object lastPageLockObj = new object();

			public static volatile int blockedPageCount = 0;
			public static volatile int printCount = 0;
			public static volatile int scriptErrorCount = 0;


			internal static void SetLastPage(string url) {
				lock (lastPageLockObj) {
					++pageCount;
					lastPageUrl = url;
					// SetLastErrorPage also writes lastPageTime, so the time returned by
					// GetLastPage may belong to an error page.
					lastPageTime = DateTime.Now;
				}
			}

			public static string GetLastPage(out int cnt, out DateTime time) {
				lock (lastPageLockObj) {
					cnt = pageCount;
					time = lastPageTime;
					return lastPageUrl;
				}
			}

			internal static void SetLastErrorPage(string url) {
				lock (lastPageLockObj) {
					++errorPageCount;
					lastErrorUrl = url;
					lastPageTime = DateTime.Now;
				}
			}

			public static string GetLastErrorPage(out int cnt) {
				lock (lastPageLockObj) {
					cnt = errorPageCount;
					return lastErrorUrl;
				}
			}


			/// <summary>
			/// The value must be on the GetProcUptimeMs scale, because end and read both subtract
			/// it from that clock. A stored 0 means no session is open.
			/// </summary>
			internal static void OnSessionBegin(long ms) {
				lock (activeTimeLockObj) {
					sessionBeginMs = ms;
				}
			}

			internal static void OnSessionEnd() {
				lock (activeTimeLockObj) {
					// Example: begin at 5,000 ms and end at 12,000 ms adds 7,000 to activeMs. When
					// no session was begun, sessionBeginMs is 0, so the whole uptime is added.
					activeMs += (int)(GetProcUptimeMs() - sessionBeginMs);
					sessionBeginMs = 0;
				}
			}

			/// <summary>
			/// Includes the time elapsed in an open session without closing it. At uptime 9,000 ms
			/// with a session begun at 5,000 ms and 7,000 ms stored, this returns 11,000.
			/// </summary>
			public static int GetActiveMs() {
				lock (activeTimeLockObj) {
					if (sessionBeginMs == 0) {
						return activeMs;
					} else {
						return activeMs + (int)(GetProcUptimeMs() - sessionBeginMs);
					}
				}
			}

		}

	}
}
