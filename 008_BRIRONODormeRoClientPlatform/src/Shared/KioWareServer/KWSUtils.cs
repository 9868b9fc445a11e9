using System;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Web;
using System.Diagnostics;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  /// <summary>
  /// Miscellaneous utility functions for KioWare.
  /// </summary>
  internal static class KWSUtils
  {
    /// <summary>
    /// Treats the DateTime as UTC and returns it as a file time in ulong format.
    /// </summary>
    public static ulong FormatServerTime(this DateTime timestamp)
    {
      return (ulong)DateTime.SpecifyKind(timestamp, DateTimeKind.Utc).ToFileTimeUtc();
    }

    public static int GetCurrentVersionCode()
    {
      Assembly assmb = Assembly.GetEntryAssembly();
      string sPath = assmb.Location;
      FileVersionInfo info = FileVersionInfo.GetVersionInfo(sPath);
      Version ver = new Version(info.FileVersion);

      return ver.ToVersionCode();
    }

    /// <summary>
    /// Fixes retrieving a DateTime value from SQLite with a DateTimeKind of Local.
    /// </summary>
    public static DateTime FixUTCFromSQLite(this DateTime value)
    {
      return (DateTime)FixUTCFromSQLite(new DateTime?(value));
    }

    /// <summary>
    /// Fixes retrieving a DateTime value from SQLite with a DateTimeKind of Local.
    /// </summary>
    public static DateTime? FixUTCFromSQLite(this DateTime? value)
    {
      if (!value.HasValue || value.Value.Kind == DateTimeKind.Utc)
        return value;

      // Expect only times coming out as UTC, if it's Local it should have been converted.
      // If it's unspecified, it shouldn't have been backed up, assume it was UTC.
      if (value.Value.Kind == DateTimeKind.Local)
        return new DateTime?(value.Value.ToUniversalTime());
      else
        return new DateTime?(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc));
    }
  }
}
