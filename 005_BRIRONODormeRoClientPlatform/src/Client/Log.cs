/*
 * Routes client log calls to the shared logger and, in the main process, also shows them on
 * screen. Each level method checks the optional throttle first. It then shows the message through
 * _PublicLog in a colour for that level, and passes source, message and throttle on to the shared
 * Log method of the same name. The short overloads supply a null throttle or the shared _defLogSrc
 * source. The nested throttle classes only forward their constructor arguments to the shared base
 * classes, adding default values.
 */
using System;
using System.Drawing;

using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Client {

	internal static class Log {

		/// <summary>
		/// Main calls this before any other logging.
		/// </summary>
		public static void _Open(string defaultLogSrc) {
			BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log._Open(defaultLogSrc);
		}

		public static void Info(string src, string msg, BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.IThrottle t) {
			// A throttle that refuses this level drops the message from both the screen and the
			// shared log. With a null throttle, every call is shown and logged.
			if (t != null && !t.CanLog(LogType.Info))
				return;

			_PublicLog("Info", msg, Color.Black);
			BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.Info(src, msg, t);
		}
		public static void Info(string src, string msg) { Info(src, msg, null); }
		public static void Info(string msg, BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.IThrottle t = null) { Info(BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log._defLogSrc, msg, t); }

		public static void Warn(string src, string msg, BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.IThrottle t) {
			if (t != null && !t.CanLog(LogType.Warn))
				return;

			// Shown as "Warn: " plus the message, in dark yellow (RGB 120,120,0).
			_PublicLog("Warn", msg, Color.FromArgb(120, 120, 0));
			BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.Warn(src, msg, t);
		}
		public static void Warn(string src, string msg) { Warn(src, msg, null); }
		public static void Warn(string msg, BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.IThrottle t = null) { Warn(BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log._defLogSrc, msg, t); }

		public static void Err(string src, string msg, BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.IThrottle t) {
			if (t != null && !t.CanLog(LogType.Err))
				return;

			_PublicLog("Err", msg, Color.Red);
			BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.Err(src, msg, t);
		}
		public static void Err(string src, string msg) { Err(src, msg, null); }
		public static void Err(string msg, BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.IThrottle t = null) { Err(BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log._defLogSrc, msg, t); }

		public static void Diag(string src, string msg, BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.IThrottle t) {
			if (t != null && !t.CanLog(LogType.Diag))
				return;

			_PublicLog("Diag", msg, Color.Purple);
			BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.Diag(src, msg, t);
		}

		public static void Diag(string src, string msg) { Diag(src, msg, null); }
		public static void Diag(string msg, BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.IThrottle t = null) { Diag(BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log._defLogSrc, msg, t); }

		/// <summary>
		/// Shows "t: m" in the message control only when all three hold: the sub-process type is 0,
		/// settings are loaded, and the public log level is Full. Any exception is swallowed, so a
		/// display failure cannot stop the shared log call that follows in the caller.
		/// </summary>
		private static void _PublicLog(string t, string m, Color color) {
			try {
				if (KioApp.GetSubProcType() == 0 && Globals.Settings != null && Globals.Settings.userInterface.publicLogLevel ==
					(KioSettings.UserInterface.PublicLogLevel)Shared.KioSettings.UserInterface.PublicLogLevel.Full) {
					KioMessageControl.ShowMessage(t + ": " + m, color);
				}
			}catch(Exception) {
				// shouldn't happen, but if it does - don't let this exception propigate further
			}
		}
		/// <summary>
		/// Suppress logging based upon time and/or limit per session
		/// </summary>
		public class SimpleThrottle : BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.SimpleThrottle {
			/// <summary>
			/// Defaults to a 300 second throttle over all log types; PollableList uses these
			/// defaults.
			/// </summary>
			public SimpleThrottle(int throttleSec = 300, LogType logTypeMask = LogType.All) : base(throttleSec, logTypeMask) { }
		}

		/// <summary>
		/// Supress logging based upon maximum number of log entries
		/// </summary>
		public class ManualThrottle : BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.ManualThrottle {
			/// <summary>
			/// Defaults to one entry for all log types.
			/// </summary>
			public ManualThrottle(int maxLogs = 1, LogType logTypeMask = LogType.All) : base(maxLogs, logTypeMask) { }
		}

		/// <summary>
		/// Supress logging based upon maximum number of log entires over an interval period in seconds
		/// </summary>
		public class SlidingThrottle : BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.SlidingThrottle {
			/// <summary>
			/// Defaults to 10 entries per 10 second interval; the byte parameter caps the count at
			/// 255.
			/// </summary>
			public SlidingThrottle(byte maxLogsPerInterval = 10, int throttleSec = 10, LogType logTypeMask = LogType.All)
				: base(maxLogsPerInterval, throttleSec, logTypeMask) { }
		}
	}
}
