/*
 * Keeps a license-server lease alive for this machine, but only when the machine's license type is
 * the license-server type. Init registers a shutdown-wait helper and schedules a first run ten
 * seconds later, which requests a lease or renews the existing one. Each success schedules a
 * renewal at half the lease TTL. Failures schedule retries with backoff, and a banned result stops
 * scheduling. The lease methods are synchronized on the class type, the lock that TryReleaseLease
 * also takes, so a release never overlaps them. The shutdown callbacks cancel the pending action
 * and release the lease on a background thread.
 */
using System;
using System.Threading;

using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.LicenseServer;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Licensing;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	internal static class KWLSHelper
	{
		/// <summary>
		/// Guards every read and write of _nextAction, which scheduled callbacks replace while
		/// shutdown callbacks read it.
		/// </summary>
		private static readonly object _nextActionLock = new object();
		private static ShutdownScheduledAction _nextAction = null;
		/// <summary>
		/// Consecutive failures driving the backoff delays; reset to zero on each success or
		/// release.
		/// </summary>
		private static long _retries = 0;
		private static StaticShutdownWaitHelper _iswShutdownWaitHelper;

		private static Thread _releaseThread = null;

		/// <summary>
		/// Type, function, code and uptime of the last logged error, which LogError uses to
		/// suppress repeats.
		/// </summary>
		private static Type _lastErrType = null;
		private static KwlsFunction _lastErrFunc = default(KwlsFunction);
		private static int _lastErrCode = 0;
		private static long _lastErrTime = 0;

		/// <summary>
		/// A counter rather than a flag, so nested calls such as FirstRun into TryRequestLease keep
		/// it above zero until the outer call ends.
		/// </summary>
		private static long _isRunning = 0;
		private static long _shouldShutdown = 0;
		/// <summary>
		/// In seconds; also the timeout TryReleaseLease waits for the class lock.
		/// </summary>
		private static long _minShutdownWaitTime = 150L;

		private static LicenseInfo LicenseInfo { get => MachineSettings.Current.licenseInfo; }

		public static void Init()
		{
			// For any other license type no wait helper is registered and nothing is scheduled.
			if (LicenseInfo.licenseType != LicenseInfo.KWLicenseTypes.LicenseServer)
				return;

			_iswShutdownWaitHelper = new StaticShutdownWaitHelper(ISW_Description, ISW_IsRunning, ISW_Shutdown, ISW_MinWaitTime, ISW_Kill);
			Globals.ShutdownWaitList.Add(_iswShutdownWaitHelper);

			lock (_nextActionLock)
				_nextAction = ShutdownScheduledAction.DoOnce(FirstRun, TimeSpan.FromSeconds(10));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private static void FirstRun()
		{
			IsRunning = true;
			try
			{
				if (LicenseServerHelper.CurrentLease == null)
					TryRequestLease();
				else
					TryRenewLease();
			}
			finally { IsRunning = false; }
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private static void TryRequestLease()
		{
			IsRunning = true;
			try
			{
				KwlsLease leaseCurrent = LicenseServerHelper.RequestLease();
				LicenseServerHelper.CurrentLease = leaseCurrent;
				_retries = 0;

				lock (_nextActionLock)
					_nextAction = ShutdownScheduledAction.DoOnce(TryRenewLease, TimeSpan.FromSeconds(leaseCurrent.TTL.TotalSeconds / 2));
			}
			catch (Exception exc)
			{
				LogError(KwlsFunction.Request, exc);
				// A banned result stops here with nothing rescheduled, since CheckExceptionReason
				// has already cleared the pending action.
				if (!CheckExceptionReason(exc))
					return;

				_retries++;
				LicenseServerHelper.CurrentLease = null;
				// The delay doubles from 30 seconds, so retries 1 to 5 give 30, 60, 120, 240 and
				// 480 seconds, and retry 6 would give 960, which is capped to 600.
				TimeSpan delayTime = TimeSpan.FromSeconds(30 * Math.Pow(2, _retries - 1));
				if (delayTime.TotalMinutes > 10)
					delayTime = TimeSpan.FromMinutes(10);

				lock (_nextActionLock)
					_nextAction = ShutdownScheduledAction.DoOnce(TryRequestLease, delayTime);
			}
			finally { IsRunning = false; }
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private static void TryRenewLease()
		{
			IsRunning = true;
			try
			{
				KwlsLease leaseCurrent = LicenseServerHelper.RenewLease();
				LicenseServerHelper.CurrentLease = leaseCurrent;
				_retries = 0;

				lock (_nextActionLock)
					_nextAction = ShutdownScheduledAction.DoOnce(TryRenewLease, TimeSpan.FromSeconds(leaseCurrent.TTL.TotalSeconds / 2));
			}
			catch (Exception exc)
			{
				LogError(KwlsFunction.Renew, exc);
				if (!CheckExceptionReason(exc))
					return;

				_retries++;
				bool isValid = false;
				TimeSpan delayTime;
				if (LicenseServerHelper.CurrentLease != null)
				{
					// Retries shrink as a fraction of the TTL: with 3600 seconds, retry 1 waits
					// 900, retry 2 450, retry 3 225, never below 30.
					delayTime = TimeSpan.FromSeconds(LicenseServerHelper.CurrentLease.TTL.TotalSeconds / Math.Pow(2, _retries + 1));
					if (delayTime.TotalSeconds < 30)
						delayTime = TimeSpan.FromSeconds(30);

					// Renewal continues only if the lease still holds after the delay; otherwise
					// it falls back to a fresh request.
					if (LicenseServerHelper.CurrentLease.IsValid(delayTime))
						isValid = true;
				}
				else
				{
					delayTime = TimeSpan.FromSeconds(30);
				}

				lock (_nextActionLock)
				{
					if (isValid)
					{
						_nextAction = ShutdownScheduledAction.DoOnce(TryRenewLease, delayTime);
					}
					else
					{
						// With retries set to 1, the next failed request increments to 2 and backs
						// off 60 seconds.
						_retries = 1;
						LicenseServerHelper.CurrentLease = null; // The thread might not have had a chance to reset it
						_nextAction = ShutdownScheduledAction.DoOnce(TryRequestLease, delayTime);
					}
				}
			}
			finally { IsRunning = false; }
		}

		private static void TryReleaseLease()
		{
			IsRunning = true;

			// If a synchronized lease method still holds the lock after the minimum wait, the
			// release is skipped.
			if (!Monitor.TryEnter(typeof(KWLSHelper), ISW_MinWaitTime()))
			{
				IsRunning = false;
				return;
			}

			try
			{
				if (LicenseServerHelper.CurrentLease != null)
					LicenseServerHelper.ReleaseLease();
			}
			catch (ThreadAbortException) { }
			catch (Exception exc)
			{
				LogError(KwlsFunction.Release, exc);
			}
			finally
			{
				// The lease is dropped locally and nothing is rescheduled even when the server
				// call failed.
				_retries = 0;
				LicenseServerHelper.CurrentLease = null;
				lock (_nextActionLock)
					_nextAction = null;

				Monitor.Exit(typeof(KWLSHelper));
				IsRunning = false;
			}
		}

		private static bool CheckExceptionReason(Exception exc)
		{
			// Any exception other than a result-code one counts as retryable.
			if (!(exc is ResultCodeException rce))
				return true;

			switch (rce.ResultCode)
			{
				case RESULTCODES.BANNED:
					{
						lock (_nextActionLock)
							_nextAction = null;
						// After this removal, shutdown no longer waits on or notifies this class.
						Globals.ShutdownWaitList.Remove(_iswShutdownWaitHelper);

						return false;
					}
				default:
					return true;
			}
		}

		private static void LogError(KwlsFunction errFunc, Exception exc)
		{
			Type errObjType;
			int errObjCode;

			if (exc is ResultCodeException rce)
			{
				errObjType = typeof(ResultCodeException);
				errObjCode = (int)rce.ResultCode;
			}
			else if (exc is System.Net.WebException we)
			{
				errObjType = typeof(System.Net.WebException);
				// An HTTP response contributes its status code; otherwise the WebException status
				// value is used.
				if (we.Response != null && we.Response is System.Net.HttpWebResponse hre)
					errObjCode = (int)hre.StatusCode;
				else
					errObjCode = (int)we.Status;
			}
			else
			{
				errObjType = exc.GetType();
				errObjCode = exc.HResult;
			}

			// The same type, code and function within 600000 ms of the last log is skipped;
			// anything else is logged and becomes the new reference.
			if (errObjType == _lastErrType && errObjCode == _lastErrCode && errFunc == _lastErrFunc && (_lastErrTime + 600000) > Shared.Globals.GetProcUptimeMs())
				return;

			_lastErrFunc = errFunc;
			_lastErrTime = Shared.Globals.GetProcUptimeMs();
			_lastErrCode = errObjCode;
			_lastErrType = errObjType;

			string logMsg = $"Communicating to KioWare License Server for '{errFunc}' has failed with error type '{errObjType.FullName}' and error code '{errObjCode}'.\r\n\r\n{exc}";
			Log.Err(logMsg);
		}

		#region ISW stuff

		private static string ISW_Description()
		{
			return typeof(KWLSHelper).Name;
		}

		private static bool IsRunning
		{
			get => Interlocked.Read(ref _isRunning) > 0;
			set
			{
				if (value)
					Interlocked.Increment(ref _isRunning);
				else
					Interlocked.Decrement(ref _isRunning);
			}
		}

		private static bool ISW_IsRunning()
		{
			if (IsRunning)
				return true;

			lock (_nextActionLock)
				return _nextAction != null && _nextAction.IsRunning;
		}

		private static bool ShouldShutdown { get => !(Interlocked.Read(ref _shouldShutdown) == 0L); set => Interlocked.Exchange(ref _shouldShutdown, value ? 1L : 0L); }

		private static void ISW_Shutdown()
		{
			ShouldShutdown = true;

			lock (_nextActionLock)
			{
				if (_nextAction != null)
					_nextAction.Shutdown();
			}

			// Only the first shutdown starts the release thread; later calls, including from
			// ISW_Kill, reuse it.
			if (_releaseThread == null)
			{
				_releaseThread = new Thread(TryReleaseLease);
				_releaseThread.IsBackground = true;
				_releaseThread.Start();
			}
		}

		private static TimeSpan ISW_MinWaitTime()
		{
			return TimeSpan.FromSeconds(Interlocked.Read(ref _minShutdownWaitTime));
		}

		private static void ISW_Kill()
		{
			ISW_Shutdown();

			lock (_nextActionLock)
			{
				if (_nextAction != null)
					_nextAction.Kill();
			}

			// Abort interrupts a release in progress; TryReleaseLease swallows the
			// ThreadAbortException, and its finally still clears the lease and exits the lock.
			if (_releaseThread != null && _releaseThread.IsAlive)
				_releaseThread.Abort();
		}

		#endregion
	}
}
