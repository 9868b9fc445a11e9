/*
 * Static helpers used across the client platform: epoch-millisecond time conversion, whole-file
 * reading and writing, clearing and copying directories, enum-to-description trees cached per enum
 * type, array and percentage arithmetic, URL normalisation, print-queue clearing, synthetic
 * keyboard and mouse input through SendInput, a shared global named event, salted SHA-512 hashing,
 * registry probes, command-line parsing and retried file opens. The helpers are mostly independent
 * of one another. Shared state is limited to the per-type enum cache, the cached domain name and
 * one log throttle used by both print-queue methods. The keyboard helpers form a chain: a
 * character maps to a virtual key and a modifier mask, and SendKey expands that pair into press
 * and release events.
 */
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.Shared.UtilityLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.KioWareServer.Heartbeats;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{

    internal static class Utils
    {
        /// <summary>
        /// The Unix epoch in UTC. ToEpochMs subtracts its ticks to get milliseconds since 1970.
        /// </summary>
        public static readonly DateTime EPOCH_TIME_BEGIN = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [DllImport("kernel32.dll")]
        private static extern int LoadLibrary([MarshalAs(UnmanagedType.LPArray)] byte[] lpLibFileName);

        [DllImport("kernel32.dll")]
        private static extern int FreeLibrary(int hLibModule);

        [DllImport("user32.dll")]
        private static extern int LoadString(int hInstance, int wID, StringBuilder lpBuffer, int nBufferMax);

        /// <summary>
        /// Keyboard filter names that GetAltControlDelDriverStatus looks for in the UpperFilters
        /// registry list, and where they sit relative to the class driver entry.
        /// </summary>
        private const string KioKBFlt = "kiokbflt";
        private const string KioKBFlt64 = "kiokbflt64";
        private const string KBDClass = "kbdclass";

        /// <summary>
        /// HRESULTs that FileIsLocked compares against, after the exception's HRESULT is cast to
        /// uint.
        /// </summary>
        private const uint HRFileLocked = 0x80070020;
        private const uint HRPortionOfFileLocked = 0x80070021;

        /// <summary>
        /// Modifier bits for SendKey's mask. They use the same layout as the high byte returned by
        /// VkKeyScan, so SendKeyChar can pass that byte straight through.
        /// </summary>
        private const uint ModShift = 0x1;
        private const uint ModCtrl = 0x2;
        private const uint ModAlt = 0x4;

        #region time_utils

        /// <summary>
        /// ToUniversalTime treats a DateTime of Unspecified kind as local time. Integer division
        /// truncates toward zero, so 1970-01-01 00:00:01.5 UTC gives 1500, and times before 1970
        /// round toward the epoch.
        /// </summary>
        public static long ToEpochMs(this DateTime dt)
        {
            DateTime dtUtc = dt.ToUniversalTime();
            return (dtUtc.Ticks - EPOCH_TIME_BEGIN.Ticks) / (long)TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Same value as ToEpochMs: JavaScript Date values count milliseconds from the same epoch.
        /// </summary>
        public static long ToJavaScriptTime(this DateTime dt)
        {
            return ToEpochMs(dt);
        }

        public static long GetEpochTimeMs()
        {
            return ToEpochMs(DateTime.UtcNow);
        }

        /// <summary>
        /// Inverse of ToEpochMs. The result always has DateTimeKind.Utc; for example, 1500 gives
        /// 1970-01-01 00:00:01.500 UTC.
        /// </summary>
        public static DateTime DateTimeFromEpochMs(long epTime)
        {
            DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dtEpoch.AddMilliseconds(epTime);
        }

        #endregion

        #region io/dir_utils

        private static readonly string _dirPathSep = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// The target name is made by plain concatenation, so d must already end with a directory
        /// separator (see EndWithDirSlash). Any existing file of the same name is overwritten.
        /// </summary>
        public static void CopyFileToDir(string f, string d)
        {
            File.Copy(f, d + Path.GetFileName(f), true);
        }

        /// <summary>
        /// Sizes the buffer from the file length taken before opening. An empty file returns a
        /// zero-length array without reading.
        /// </summary>
        public static byte[] GetFileContents(string f)
        {
            FileInfo fi = new FileInfo(f);
            byte[] rv = new byte[(int)fi.Length];
            int offset = 0;

            using (var fs = fi.OpenRead())
            {
                while (true)
                {
                    int bytes_left = rv.Length - offset;
                    if (bytes_left <= 0)
                        break;

                    // Each Read must return every remaining byte. A short read throws instead of
                    // looping again, so a file that shrinks, or a stream that delivers data in
                    // pieces, ends with the "File length changed" exception.
                    int bytes_read = fs.Read(rv, offset, bytes_left);
                    if (bytes_read < bytes_left)
                        throw new Exception("File length changed: " + f);

                    offset += bytes_read;
                }
            }
            return rv;
        }

        public static string GetFileContentsUtf8(string f)
        {
            return System.Text.Encoding.UTF8.GetString(GetFileContents(f));
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so the file ends up holding exactly data.
        /// </summary>
        public static void WriteFile(string path, byte[] data)
        {
            using (var fo = new FileStream(path, FileMode.Create))
            {
                fo.Write(data, 0, data.Length);
            }
        }

        public static void WriteFileUtf8(string path, string data)
        {
            WriteFile(path, System.Text.Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Appends the platform separator only when it is missing. For example, "C:\temp" becomes
        /// "C:\temp\", and "C:\temp\" is left as is.
        /// </summary>
        public static void EndWithDirSlash(ref string s)
        {
            if (!s.EndsWith(_dirPathSep))
            {
                s = s + Path.DirectorySeparatorChar;
            }
        }

        public static string EndWithDirSlash(string s)
        {
            EndWithDirSlash(ref s);
            return s;
        }

        /// <summary>
        /// Deletes every subdirectory, then every file, directly under dir, and keeps dir itself.
        /// It returns false when the directory cannot be set up or any single delete fails.
        /// Remaining entries are still attempted after a failure.
        /// </summary>
        public static bool DelDirContents(string dir)
        {
            DirectoryInfo dirInfo = null;
            FileInfo[] fi = null;
            DirectoryInfo[] di = null;

            bool rv = true;

            try
            {
                // The trailing separator is needed because child paths below are built as dir +
                // name.
                EndWithDirSlash(ref dir);
                dirInfo = new DirectoryInfo(dir);

                // A failure to list files or subdirectories is swallowed, so that kind of entry is
                // skipped and the method can still return true.
                try
                {
                    fi = dirInfo.GetFiles();
                }
                catch (Exception) { /* ignored */ }

                try
                {
                    di = dirInfo.GetDirectories();
                }
                catch (Exception) { /* ignored */ }
            }
            catch (Exception) { return false; }

            string fn = null;

            if (di != null)
            {
                foreach (var d in di)
                {
                    fn = dir + d.Name;

                    try
                    {
                        Directory.Delete(fn, true);
                    }
                    catch (Exception)
                    {
                        rv = false;
                    }
                }
            }

            if (fi != null)
            {
                foreach (var f in fi)
                {
                    fn = dir + f.Name;

                    try
                    {
                        File.Delete(fn);
                    }
                    catch (Exception)
                    {
                        rv = false;
                    }
                }
            }
            return rv;
        }

        /// <summary>
        /// Cache of GetValuesAndDescriptions results per enum type. It is filled only for calls
        /// without a callback, because a callback can filter the output differently on each call.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, object[]> _ValuesAndDescriptions = new ConcurrentDictionary<Type, object[]>();

        /// <summary>
        /// Placed on an enum field to name a nested enum. GetValuesAndDescriptions recurses into
        /// that enum and stores its items as the field item's Children.
        /// </summary>
        [System.AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
        public class EnumChildrenAttribute : Attribute
        {
            public Type ChildType { get; private set; }
            public EnumChildrenAttribute(Type childType)
            {
                if (childType == null) throw new ArgumentNullException(nameof(childType));
                if (!childType.IsEnum) throw new ArgumentException("Child type must be an Enum.", nameof(childType));
                this.ChildType = childType;
            }
        }

        [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
        public class EnumIgnoreAttribute : Attribute
        {
            /// <summary>
            /// A null field counts as ignored, so the caller skips values with no matching named
            /// field.
            /// </summary>
            public static bool ShouldIgnore(FieldInfo field)
            {
                if (field == null) return true;
                var ignoreAttribute = Attribute.GetCustomAttribute(field, typeof(EnumIgnoreAttribute)) as EnumIgnoreAttribute;
                return ignoreAttribute != null;
            }
        }

        /// <summary>
        /// Return true to keep the item (and descend into its children), or false to drop it.
        /// Top-level items receive a null parent description and value.
        /// </summary>
        public delegate bool GetValuesAndDescriptionsCallback(string description, object value, string parentDescription, object parentValue);

        public static object[] GetValuesAndDescriptions(Type enumType, bool fSortAlphabetically = true, GetValuesAndDescriptionsCallback callback = null)
        {
            return GetValuesAndDescriptions(enumType, null, fSortAlphabetically, callback);
        }

        /// <summary>
        /// Builds an array of ExpandoObjects, each with Value, Description and Children, for every
        /// enum value not marked EnumIgnore. Without a callback the result is cached per type, so
        /// later callers share the same objects.
        /// </summary>
        private static object[] GetValuesAndDescriptions(Type enumType, dynamic parentValue, bool fSortAlphabetically = true, GetValuesAndDescriptionsCallback callback = null)
        {
            if (enumType == null) throw new ArgumentNullException("enumType");
            if (!enumType.IsEnum) throw new ArgumentException("Enum type must be an Enum.", "enumType");

            Func<Type, object[]> func = tp =>
            {
                // The closure captures parentValue. A top-level call replaces null with an empty
                // parent, so the callback can always read Description and Value.
                if (parentValue == null)
                {
                    parentValue = new ExpandoObject();
                    parentValue.Description = null;
                    parentValue.Value = null;
                }

                var v_EnumValues = System.Enum.GetValues(enumType).Cast<object>();
                var rv = new List<dynamic>(v_EnumValues.Count());

                foreach (var val in v_EnumValues)
                {
                    dynamic item = new ExpandoObject();
                    item.Value = val;

                    // Finds the field by the value's name. Aliased values share one name, so each
                    // of them resolves to the same field and produces a duplicate entry.
                    var fi = val.GetType().GetField(val.ToString());

                    if (!EnumIgnoreAttribute.ShouldIgnore(fi))
                    {
                        DescriptionAttribute attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));

                        // Falls back to the field name when there is no Description attribute or
                        // it is empty. For example, Pixels with [Description("px")] gets "px".
                        if (attribute == null || string.IsNullOrEmpty(attribute.Description))
                        {
                            item.Description = fi.Name;
                        }
                        else
                        {
                            item.Description = attribute.Description;
                        }

                        if (callback == null || callback.Invoke(item.Description, val, parentValue.Description, parentValue.Value))
                        {
                            EnumChildrenAttribute enumChildren = (EnumChildrenAttribute)Attribute.GetCustomAttribute(fi, typeof(EnumChildrenAttribute));

                            if (enumChildren != null)
                            {
                                // Recurses with the current item as parent, so a callback sees the
                                // child's description together with the parent item's description
                                // and value.
                                item.Children = GetValuesAndDescriptions(enumChildren.ChildType, item, fSortAlphabetically, callback) ?? new object[] { };
                            }
                            else
                            {
                                item.Children = new object[] { };
                            }

                            rv.Add(item);
                        }
                    }
                }

                // string.Compare is culture-sensitive. Sorting applies at every level of the tree,
                // because the flag is passed down.
                if (fSortAlphabetically)
                    rv.Sort((x, y) => string.Compare(x.Description, y.Description));

                return rv.ToArray();
            };

            if (callback == null)
                return _ValuesAndDescriptions.GetOrAdd(enumType, func);

            return func(enumType);
        }

        /// <summary>
        /// Extension on any value. The field lookup uses ToString(), so a value with no field of
        /// its own, such as a combined flags value, gives a null field.
        /// </summary>
        public static string GetDescriptionAttribute<T>(this T EnumType)
        {
            Type type = typeof(T);
            FieldInfo fi = type.GetField(EnumType.ToString());
            DescriptionAttribute attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
            if (attribute == null || string.IsNullOrEmpty(attribute.Description)) return fi.Name;
            return attribute.Description;
        }

        #endregion

        #region value_conversion

        /// <summary>
        /// Example: 100 °C gives 9/5 × 100 + 32 = 212 °F.
        /// </summary>
        public static double ConvertCelsiusToFahrenheit(double c)
        {
            return ((9d / 5d) * c) + 32d;
        }

        /// <summary>
        /// Example: 212 °F gives 5/9 × (212 − 32) = 100 °C.
        /// </summary>
        public static double ConvertFahrenheitToCelsius(double f)
        {
            return (5d / 9d) * (f - 32d);
        }

        #endregion

        /// <summary>
        /// Packs major, minor and build as decimal digit groups. For example, 1.2.3 gives 10000 +
        /// 200 + 3 = 10203. Minor or build values of 100 or more spill into the next group.
        /// </summary>
        public static int GetVersionInt(Assembly asm)
        {
            var v = asm.GetName().Version;
            return (v.Major * 10000) + (v.Minor * 100) + v.Build;
        }

        public static int Low16(int v)
        {
            return v & 0xffff;
        }

        /// <summary>
        /// Arithmetic shift, so a negative v keeps its sign. For example,
        /// High16(unchecked((int)0xFFFF0001)) gives -1.
        /// </summary>
        public static int High16(int v)
        {
            return v >> 16;
        }

        /// <summary>
        /// Example: Make32(0x1234, 0x5678) gives 0x56781234. Only low16 is masked, so bits of
        /// high16 above 16 are shifted out.
        /// </summary>
        public static int Make32(int low16, int high16)
        {
            return (high16 << 16) + (low16 & 0xffff);
        }

        /// <summary>
        /// Removes only the first element equal to v and returns a new array. If nothing matches,
        /// the original array itself is returned. Equals is called on each element, so a null
        /// element before the match throws.
        /// </summary>
        public static T[] RemoveFromArray<T>(T[] src, T v)
        {
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i].Equals(v))
                {
                    return RemoveFromArrayAt(src, i);
                }
            }

            return src;
        }

        /// <summary>
        /// Copies the elements before ind, then shifts the elements after it down by one. Example:
        /// removing index 1 from [a,b,c] gives [a,c]. An empty source throws, because the new
        /// length would be -1.
        /// </summary>
        public static T[] RemoveFromArrayAt<T>(this T[] src, int ind)
        {
            var rv = new T[src.Length - 1];

            if (ind > 0)
            {
                Array.Copy(src, 0, rv, 0, ind);
            }

            if (ind < rv.Length)
            {
                Array.Copy(src, ind + 1, rv, ind, rv.Length - ind);
            }

            return rv;
        }

        /// <summary>
        /// Always allocates a new array one element longer, with v in the last slot.
        /// </summary>
        public static T[] AddToArray<T>(this T[] src, T v)
        {
            var rv = new T[src.Length + 1];
            Array.Copy(src, rv, src.Length);
            rv[src.Length] = v;
            return rv;
        }

        public static int GetPercentOf(int v, int percent)
        {
            return GetPercentOf(v, (float)percent);
        }

        /// <summary>
        /// The fraction is truncated toward zero. For example, GetPercentOf(7, 15) computes 1.05
        /// and returns 1.
        /// </summary>
        public static int GetPercentOf(int v, float percent)
        {
            return (int)(v * percent / 100);
        }

        public static float GetPercentOf(float v, float percent)
        {
            return v * percent / 100;
        }

        public static double GetPercentOf(double v, double percent)
        {
            return v * percent / 100;
        }

        /// <summary>
        /// ORs all defined values together, giving the mask of every flag. Conversion to UInt64
        /// throws OverflowException for a negative enum value.
        /// </summary>
        public static ulong GetHighestTotalEnumValue<T>()
            where T : struct
        {
            var etpye = typeof(T);
            var vals = Enum.GetValues(etpye);
            ulong rv = 0;
            foreach (var val in vals)
            {
                var uintval = (ulong)Convert.ChangeType(val, TypeCode.UInt64);
                rv = rv | uintval;
            }
            return rv;
        }

        public static byte[] GetRandomBytes(long length)
        {
            // Allocates a buffer of the requested length and fills it with cryptographically
            // strong random bytes.
            byte[] rv = new byte[length];
            GetRandomBytes(rv);
            return rv;
        }

        public static void GetRandomBytes(byte[] bytes)
        {
            using (var rgn = new RNGCryptoServiceProvider())
            {
                rgn.GetBytes(bytes);
            }
        }

        /// <summary>
        /// Writes each byte as a decimal followed by a comma, then drops the final comma. For
        /// example, {1,255} gives "1,255", and an empty array gives "".
        /// </summary>
        public static string ToCommaSepInts(byte[] arr)
        {
            var rv = new StringBuilder(arr.Length * 3);
            foreach (byte b in arr)
            {
                rv.Append((int)b);
                rv.Append(',');
            }

            if (arr.Length > 0)
            {
                rv.Remove(rv.Length - 1, 1); //remove right most comma delimiter
            }

            return rv.ToString();
        }

        #region file_system_ops

        /// <summary>
        /// Deletes everything inside target_dir and keeps the directory itself.
        /// </summary>
        public static void EmptyDirectory(string target_dir)
        {
            DeleteDirectory(target_dir, true);
        }

        public static void DeleteDirectory(string target_dir)
        {
            DeleteDirectory(target_dir, false);
        }

        /// <summary>
        /// Files are set to Normal before deletion so read-only files can be removed.
        /// Subdirectories use the public overload, so they are removed entirely. The first failure
        /// throws and stops the walk.
        /// </summary>
        private static void DeleteDirectory(string target_dir, bool keep_target)
        {
            var files = Directory.EnumerateFiles(target_dir);
            var dirs = Directory.EnumerateDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            if (!keep_target) Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// Recursively copies files, overwriting any existing ones in the destination, and creates
        /// destination directories as needed. With copySubDirs false, only the top-level files are
        /// copied.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            // The source is checked before anything is created, so a missing source leaves the
            // destination untouched.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            var files = dir.EnumerateFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                var dirs = dir.EnumerateDirectories();
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        #endregion

        #region file_utils

        /// <summary>
        /// Read-only attributes are cleared first, and failures there are ignored. Only the delete
        /// result decides the return value, so errors become false instead of exceptions.
        /// </summary>
        public static bool DeleteFileSafe(string filePath)
        {
            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
            }
            catch (Exception) { /* ignored */ }

            try
            {
                File.Delete(filePath);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The extra try also turns a null fileInfo (NullReferenceException on FullName) into
        /// false.
        /// </summary>
        public static bool DeleteFileSafe(this FileInfo fileInfo)
        {
            try
            {
                if (!DeleteFileSafe(fileInfo.FullName))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// A width and height, each either in pixels or as a percentage of a container. Property
        /// setters raise change notifications so bound views refresh.
        /// </summary>
        public class SizeUnit : PropertyNotifyBase
        {
            public enum UnitType
            {
                [Description("%")]
                Percentage = 0,
                [Description("px")]
                Pixels = 1
            }

            private double _width;
            public double Width
            {
                get { return _width; }
                set
                {
                    _width = value;
                    OnPropertyChanged("Width");
                }
            }

            private UnitType _widthUnitType;
            public UnitType WidthUnitType
            {
                get { return _widthUnitType; }
                set
                {
                    _widthUnitType = value;
                    OnPropertyChanged("WidthUnitType");
                }
            }

            private double _height;
            public double Height
            {
                get { return _height; }
                set
                {
                    _height = value;
                    OnPropertyChanged("Height");
                }
            }

            private UnitType _heightUnitType;
            public UnitType HeightUnitType
            {
                get { return _heightUnitType; }
                set
                {
                    _heightUnitType = value;
                    OnPropertyChanged("HeightUnitType");
                }
            }

            /// <summary>
            /// Setting values through the properties raises one notification per property during
            /// construction.
            /// </summary>
            public SizeUnit(double w = 0, double h = 0, UnitType wu = UnitType.Pixels, UnitType hu = UnitType.Pixels)
            {
                Width = w;
                Height = h;
                WidthUnitType = wu;
                HeightUnitType = hu;
            }

            /// <summary>
            /// Percentages scale the container size and truncate. For example, a width of 25% in an
            /// 801-pixel container gives 200. Pixel values are truncated from double to int.
            /// </summary>
            public System.Drawing.Size GetPixelSize(int containerWidth, int containerHeight)
            {
                System.Drawing.Size rv = new System.Drawing.Size();
                rv.Width = 0;
                rv.Height = 0;

                if (WidthUnitType == UnitType.Pixels)
                {
                    rv.Width = (int)_width;
                }
                else
                {
                    rv.Width = (int)(containerWidth * _width / 100);
                }

                if (HeightUnitType == UnitType.Pixels)
                {
                    rv.Height = (int)_height;
                }
                else
                {
                    rv.Height = (int)(containerHeight * _height / 100);
                }

                return rv;
            }

            /// <summary>
            /// Same width rule as GetPixelSize, for callers that need only one dimension.
            /// </summary>
            public int GetPixelWidth(int containerWidth)
            {
                if (WidthUnitType == UnitType.Pixels)
                {
                    return (int)_width;
                }
                else
                {
                    return (int)(containerWidth * _width / 100);
                }
            }

            public int GetPixelHeight(int containerHeight)
            {
                if (HeightUnitType == UnitType.Pixels)
                {
                    return (int)_height;
                }
                else
                {
                    return (int)(containerHeight * _height / 100);
                }
            }
        }

        #region extensions

        /// <summary>
        /// ParseQueryString decodes the existing query. Assigning nvp[name] replaces any earlier
        /// value with that name, and ToString re-encodes all pairs.
        /// </summary>
        public static Uri AddQueryParam(this Uri uri, string name, string val)
        {
            var ub = new UriBuilder(uri);
            var nvp = HttpUtility.ParseQueryString(ub.Query);
            nvp[name] = val;
            ub.Query = nvp.ToString();

            return new Uri(ub.ToString());
        }

        public static bool HasValidProtocol(string url)
        {
            try
            {
                Uri uri = new Uri(url);

                if (uri.Scheme.Length < 1)
                    return false;

                if (!Uri.CheckSchemeName(uri.Scheme))
                    return false;

                if (uri.HostNameType == UriHostNameType.Unknown)
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string EnsureValidProtocol(this string url)
        {
            var old_url = url;

            string url_sub = Globals.UrlReplacement.DoUrlSubsitution(old_url, Globals.UrlReplacementMode.UriUnescaped);

            // When substitution changes the URL, the original string is the one kept or prefixed.
            // The substituted form only decides whether a prefix is needed.
            if (url_sub != old_url)
            {
                return string.IsNullOrEmpty(url_sub) || HasValidProtocol(url_sub) ? old_url : "http://" + old_url;
            }

            if (!string.IsNullOrEmpty(url) && !HasValidProtocol(url))
            {
                url = "http://" + url;
            }

            return url;
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void ValidateObservableCollectionsAsync(Type t, bool IsTop = true)
        {
            Action a = () =>
            {
                Utils.ValidateObservableCollectionsSync(t);
            };

            var validate_thread = new Thread(new ThreadStart(a)) { Priority = ThreadPriority.Lowest, IsBackground = true };
            validate_thread.Start();
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void ValidateObservableCollectionsSync(Type t, bool IsTop = true)
        {
        }

        [DebuggerStepThrough]
        [Conditional("DEBUG")]
        private static void ValidateObservableCollections(Type t, bool IsTop, List<Type> typesProc)
        {
            if (typesProc.Contains(t))
            {
                return;
            }
            typesProc.Add(t);

            try
            {
                if (IsTop && t.IsSubclassOfRawGeneric(typeof(ObservableCollection<>)))
                {
                    t.IsSubclassOfRawGeneric(typeof(KWObservableCollection<>));
                }

                MemberInfo[] mis = t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                foreach (var mi in mis)
                {
                    Type ft;

                    switch (mi.MemberType)
                    {
                        case MemberTypes.Field:
                            var fi = mi as FieldInfo;
                            ft = fi.FieldType;
                            break;
                        case MemberTypes.Property:
                            var pi = mi as PropertyInfo;
                            ft = pi.PropertyType;
                            break;
                        default:
                            Thread.Yield();
                            continue;
                    }

                    if (ft.IsSubclassOfRawGeneric(typeof(ObservableCollection<>)))
                    {
                        ft.IsSubclassOfRawGeneric(typeof(KWObservableCollection<>));
                    }

                    Thread.Yield();
                }
            }
            finally
            {
                typesProc.Remove(t);
            }
        }

        /// <summary>
        /// Walks the base-type chain and compares each generic type definition, so a class deriving
        /// from a closed form such as ObservableCollection&lt;int&gt; matches the open
        /// ObservableCollection&lt;&gt;. Interfaces are not checked.
        /// </summary>
        private static bool IsSubclassOfRawGeneric(this Type toCheck, Type generic)
        {
            while (toCheck != null && toCheck != typeof(object))
            {
                var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == cur)
                {
                    return true;
                }
                toCheck = toCheck.BaseType;
            }
            return false;
        }

        #endregion

        #region Get Domain Name/Machine Name

        /// <summary>
        /// Filled on the first successful call. Concurrent first calls may each perform the lookup;
        /// the last write wins.
        /// </summary>
        private static string _cacheGetDomainOrWorkgroupName = null;

        public static string GetDomainOrWorkgroupName()
        {
            if (_cacheGetDomainOrWorkgroupName != null)
                return _cacheGetDomainOrWorkgroupName;

            // Environment.UserDomainName is the fallback when the Netapi32 helper returns null.
            string szDomainOrWorkgroupName = BRIRONO.Shared.UtilityLib.WinAPI.Netapi32.TryGetDomainOrWorkgroupName();
            if (szDomainOrWorkgroupName == null)
            {
                szDomainOrWorkgroupName = Environment.UserDomainName;
            }

            _cacheGetDomainOrWorkgroupName = szDomainOrWorkgroupName;

            return szDomainOrWorkgroupName;
        }

        #endregion

        #region Get Process Handle Tree

        /// <summary>
        /// Chooses the candidate processes (same name as this process, or all processes), then
        /// hands them with the current process to OS_Win.GetProcAndChildren, which fills procs.
        /// </summary>
        public static Process[] GetCurrentProcessTree(bool filterByCurrentName = true)
        {
            Process curproc = Process.GetCurrentProcess();
            List<Process> procs = new List<Process>();

            Process[] localById;

            if (filterByCurrentName)
            {
                localById = Process.GetProcessesByName(curproc.ProcessName);
            }
            else
            {
                localById = Process.GetProcesses();
            }

            OS_Win.GetProcAndChildren(localById, curproc, procs);

            return procs.ToArray();
        }

        #endregion

        /// <summary>
        /// Same grouping as GetVersionInt, but an unset build (-1) counts as 0. For example,
        /// version 2.5 gives 20500.
        /// </summary>
        public static int ToVersionCode(this Version version)
        {
            return (int)(version.Major * 1E4 + version.Minor * 1E2
                                + (version.Build > 0 ? version.Build : 0));
        }

        public static JsonSerializerSettings GetJSONSerializerSettings()
        {
            // Replace makes deserialisation build fresh objects and collections instead of merging
            // into defaults set by constructors. The contract resolver governs which members take
            // part.
            JsonSerializerSettings rv = new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                Formatting = Formatting.Indented,
                ContractResolver = JSONConverters.KioSettingsContractResolver.Default,
            };

            return rv;
        }

        public static JsonSerializer GetJSONSerializer()
        {
            JsonSerializer rv = JsonSerializer.CreateDefault(GetJSONSerializerSettings());
            return rv;
        }

        /// <summary>
        /// Enums and Nullable&lt;T&gt; are not primitive, so they return false.
        /// </summary>
        public static bool IsSimpleType(this Type type)
        {
            return
                type.IsPrimitive ||
                type == typeof(string) ||
                type == typeof(decimal) ||
                type == typeof(DateTime) ||
                type == typeof(DateTimeOffset) ||
                type == typeof(TimeSpan) ||
                type == typeof(Guid);
        }

        public static void RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> condition)
        {
            // Iterates from the end so RemoveAt does not shift the indexes still to be visited.
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                if (condition(collection[i]))
                {
                    collection.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns the action from the first monitor that gives a non-null result. Later monitors
        /// are not consulted. A record without a Level is not checked at all.
        /// </summary>
        public static EventLogMonitor.EventLogFilterAction? CheckEventLogRecord(this IEnumerable<EventLogMonitor> elm, EventRecord evt)
        {
            if (elm == null || evt == null || (evt.Level.HasValue == false))
                return null;

            EventLogMonitor.EventLogFilterAction? rv = null;

            foreach (var elm_ in elm)
            {
                var rv_ = elm_.CheckLogRecord(evt);

                if (rv_.HasValue)
                {
                    rv = rv_;
                    break;
                }
            }

            return rv;
        }

        /// <summary>
        /// One throttle shared by both print-queue methods, so their repeated failures are
        /// rate-limited together.
        /// </summary>
        private static Log.SimpleThrottle _printClearLogThrottle = new Log.SimpleThrottle(3600, LogType.Warn | LogType.Err);

        public static bool ClearDefaultPrintQueue()
        {
            try
            {
                // Errors reaching the default queue, such as there being no default printer, are
                // logged and give false.
                return ClearPrintQueue(LocalPrintServer.GetDefaultPrintQueue().Name);
            }
            catch (Exception ex)
            {
                Log.Err("ClearDefaultPrintQueue failed.  " + ex, _printClearLogThrottle);
            }

            return false;
        }

        public static bool ClearPrintQueue(string prName)
        {
            try
            {
                using (PrintServer printServer = new PrintServer())
                using (PrintQueue pq = new PrintQueue(printServer, prName, PrintSystemDesiredAccess.UsePrinter))
                {
                    // Each job is cancelled independently, and a job that refuses is skipped. True
                    // means the queue was opened and walked, not that every job was removed.
                    var pq_info = pq.GetPrintJobInfoCollection();
                    foreach (var pqj in pq_info)
                    {
                        try { pqj.Cancel(); }
                        catch (Exception) { /* ignored */ }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Err("ClearPrintQueue (" + prName + ") failed.  " + ex, _printClearLogThrottle);
            }

            return false;
        }

        /// <summary>
        /// Builds up to eight INPUT records: up to three modifier presses, the key press and
        /// release, then the modifier releases in reverse order. That is why the array holds eight.
        /// Returns true only when SendInput reports that every record was injected.
        /// </summary>
        public static bool SendKey(int k, uint m = 0)
        {
            OS_Win.GetFocus();

            OS_Win.INPUT[] Input = new OS_Win.INPUT[8];
            int nInputs = 0;

            if ((m & ModShift) != 0)
            {
                Input[nInputs].type = OS_Win.INPUT_KEYBOARD;
                Input[nInputs].U.ki.wVk = OS_Win.VK_LSHIFT;
                ++nInputs;
            }

            if ((m & ModCtrl) != 0)
            {
                Input[nInputs].type = OS_Win.INPUT_KEYBOARD;
                Input[nInputs].U.ki.wVk = OS_Win.VK_LCONTROL;
                ++nInputs;
            }

            if ((m & ModAlt) != 0)
            {
                Input[nInputs].type = OS_Win.INPUT_KEYBOARD;
                Input[nInputs].U.ki.wVk = OS_Win.VK_LMENU;
                ++nInputs;
            }

            Input[nInputs].type = OS_Win.INPUT_KEYBOARD;
            Input[nInputs].U.ki.wVk = (short)k;
            ++nInputs;

            Input[nInputs].type = OS_Win.INPUT_KEYBOARD;
            Input[nInputs].U.ki.wVk = (short)k;
            Input[nInputs].U.ki.dwFlags = OS_Win.KEYEVENTF_KEYUP;
            ++nInputs;

            if ((m & ModAlt) != 0)
            {
                Input[nInputs].type = OS_Win.INPUT_KEYBOARD;
                Input[nInputs].U.ki.wVk = OS_Win.VK_LMENU;
                Input[nInputs].U.ki.dwFlags = OS_Win.KEYEVENTF_KEYUP;
                ++nInputs;
            }

            if ((m & ModCtrl) != 0)
            {
                Input[nInputs].type = OS_Win.INPUT_KEYBOARD;
                Input[nInputs].U.ki.wVk = OS_Win.VK_LCONTROL;
                Input[nInputs].U.ki.dwFlags = OS_Win.KEYEVENTF_KEYUP;
                ++nInputs;
            }

            if ((m & ModShift) != 0)
            {
                Input[nInputs].type = OS_Win.INPUT_KEYBOARD;
                Input[nInputs].U.ki.wVk = OS_Win.VK_LSHIFT;
                Input[nInputs].U.ki.dwFlags = OS_Win.KEYEVENTF_KEYUP;
                ++nInputs;
            }

            uint num = OS_Win.SendInput(nInputs, Input, Marshal.SizeOf(Input[0]));

            if (num == (uint)nInputs)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Stops at the first character that cannot be mapped or injected. Characters before it
        /// have already been typed.
        /// </summary>
        public static bool SendKeyString(string v)
        {
            foreach (char c in v)
            {
                if (SendKeyChar(c) == false)
                    return false;
            }

            return true;
        }

        public static bool SendKeyChar(char v)
        {
            // VkKeyScan puts the virtual key in the low byte and the shift state in the high byte.
            // 0xffff means the character has no key in the current layout. For example, 'A' gives
            // key 0x41 with Shift, so Shift, A down, A up and Shift up are sent.
            ushort key_scan = OS_Win.VkKeyScan(v);

            if (key_scan == 0xffff)
                return false;

            int virtualKey = (key_scan & 0xFF);
            int shiftStateFlags = (key_scan >> 8);

            return SendKey(virtualKey, (uint)shiftStateFlags);
        }

        /// <summary>
        /// Clipboard.SetText needs an STA thread and may fail while another process holds the
        /// clipboard. Any such failure gives false.
        /// </summary>
        public static bool SetClipboard(string v)
        {
            try
            {
                Clipboard.SetText(v, TextDataFormat.UnicodeText);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uppercase letters share their code with virtual key codes, so 'V' with ModCtrl sends
        /// Ctrl+V.
        /// </summary>
        public static bool Paste()
        {
            return SendKey((int)'V', ModCtrl);
        }

        /// <summary>
        /// With relative true, dx and dy are pixel offsets from the current position.
        /// </summary>
        public static void MoveMouse(int x, int y, bool relative)
        {
            var Input = new OS_Win.INPUT[1];
            Input[0].type = OS_Win.INPUT_MOUSE;
            Input[0].U.mi.dx = x;
            Input[0].U.mi.dy = y;
            Input[0].U.mi.dwFlags = relative ? OS_Win.MOUSEEVENTF_MOVE : OS_Win.MOUSEEVENTF_ABSOLUTE;
            OS_Win.SendInput(1, Input, Marshal.SizeOf(Input[0]));
        }

        /// <summary>
        /// Moves the pointer diagonally by px and then back by the same amount, so the net position
        /// is unchanged. sleepmillis holds the offset position in between.
        /// </summary>
        public static void NudgeMouse(int sleepmillis = 0, int px = 1)
        {
            Utils.MoveMouse(px, px, relative: true);
            if (sleepmillis > 0)
            {
                Thread.Sleep(sleepmillis);
            }
            Utils.MoveMouse(-px, -px, relative: true);
        }

        /// <summary>
        /// Handler for WM_GETMINMAXINFO. It reads the structure from lParam, sets the maximised
        /// position and size to the work area of the monitor nearest the window, and writes the
        /// structure back in place.
        /// </summary>
        public static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            var mmi = (OS_Win.MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(OS_Win.MINMAXINFO));

            // Adjust the maximized size and position to fit the work area of the correct monitor
            IntPtr monitor = OS_Win.MonitorFromWindow(hwnd, OS_Win.MONITOR_DEFAULTTONEAREST);

            if (monitor != IntPtr.Zero)
            {
                OS_Win.MONITORINFO monitorInfo = new OS_Win.MONITORINFO();
                monitorInfo.cbSize = Marshal.SizeOf(typeof(OS_Win.MONITORINFO));
                if (OS_Win.GetMonitorInfo(monitor, ref monitorInfo))
                {
                    var rcWorkArea = monitorInfo.rcWork;
                    var rcMonitorArea = monitorInfo.rcMonitor;

                    // Position is relative to the monitor's origin. For example, a taskbar 40
                    // pixels tall at the top gives work top 40 and monitor top 0, so y = 40, and
                    // the height is the work area's bottom minus 40.
                    mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.l - rcMonitorArea.l);
                    mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.t - rcMonitorArea.t);
                    mmi.ptMaxSize.x = Math.Abs(rcWorkArea.r - rcWorkArea.l);
                    mmi.ptMaxSize.y = Math.Abs(rcWorkArea.b - rcWorkArea.t);
                }
            }

            Marshal.StructureToPtr(mmi, lParam, true);
        }

        /// <summary>
        /// Opens or creates a machine-wide named event. The "Global\" prefix is added when missing.
        /// handleOwner is true only when this call created the event.
        /// </summary>
        public static EventWaitHandle GetGlobalEventWaitHandle(string name, bool autoReset, bool signaled, out bool handleOwner)
        {
            var szHandleName = name;

            if (szHandleName.StartsWith("Global\\") == false)
            {
                szHandleName = "Global\\" + szHandleName;
            }

            handleOwner = false;
            EventWaitHandle ewh = null;
            Exception lastEx = null;

            // Opening is attempted first on every pass. If creation fails once, the loop yields
            // and starts again, which allows another process to win the creation race. A second
            // creation failure rethrows.
            while (true)
            {
                //Open the named event, if it exists
                try
                {
                    ewh = EventWaitHandle.OpenExisting(szHandleName,
                        EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                    // Any of the three caught exceptions means the event could not be opened, and
                    // creation is tried next.
                    handleOwner = false;
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException)
                {
                    ewh = null;
                }
                catch (System.IO.IOException)
                {
                    ewh = null;
                }
                catch (System.UnauthorizedAccessException)
                {
                    ewh = null;
                }

                if (ewh != null)
                {
                    break;
                }

                //create an event object security that
                //gives full control to everybody
                //and explicitly denies everybody to
                //change security rights and delete the event
                var securityObj = new EventWaitHandleSecurity();
                var whoSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                var accessRule1 = new EventWaitHandleAccessRule(
                    whoSid,
                    EventWaitHandleRights.FullControl,
                    AccessControlType.Allow);
                securityObj.AddAccessRule(accessRule1);

                var accessRule2 = new EventWaitHandleAccessRule(
                    whoSid,
                    EventWaitHandleRights.ChangePermissions,
                    AccessControlType.Deny);
                securityObj.AddAccessRule(accessRule2);

                var accessRule3 = new EventWaitHandleAccessRule(
                    whoSid,
                    EventWaitHandleRights.Delete,
                    AccessControlType.Deny);
                securityObj.AddAccessRule(accessRule3);

                //create the named event
                try
                {
                    ewh = new EventWaitHandle(
                        signaled,
                        autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset,
                        szHandleName,
                        out handleOwner,
                        securityObj);
                }
                catch (Exception ex)
                {
                    ewh = null;

                    if (lastEx != null)
                        throw;

                    lastEx = ex;
                    Thread.Yield();
                    continue;
                }

                break;
            }

            return ewh;
        }

        #region FileVersionInfoUtils

        /// <summary>
        /// Only a missing file maps to "N/A". Other errors propagate.
        /// </summary>
        static internal string GetCopyrightFromFileVersionInfo(string filename)
        {
            System.Diagnostics.FileVersionInfo ver_info = null;

            try
            {
                ver_info = System.Diagnostics.FileVersionInfo.GetVersionInfo(filename);
                return ver_info.LegalCopyright;
            }
            catch (System.IO.FileNotFoundException)
            {
                return "N/A";
            }
        }

        /// <summary>
        /// The Version constructor throws when FileVersion is null or not in dotted numeric form.
        /// Only a missing file yields "N/A" and 0.0.0.0.
        /// </summary>
        static internal void GetVersionAndSVNRevisionFromFileVersionInfo(string filename, out string szRevision, out Version v)
        {
            System.Diagnostics.FileVersionInfo ver_info = null;

            try
            {
                ver_info = System.Diagnostics.FileVersionInfo.GetVersionInfo(filename);
                szRevision = ver_info.ProductVersion;
                v = new Version(ver_info.FileVersion);
            }
            catch (System.IO.FileNotFoundException)
            {
                szRevision = "N/A";
                v = new Version(0, 0, 0, 0);
            }
        }

        #endregion

        #region Network Helpers

        /// <summary>
        /// Resolves this host's addresses through DNS and returns the first IPv4 one.
        /// </summary>
        internal static string GetFirstIPv4Address()
        {
            return GetFirstIPv4Address(System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList);
        }

        internal static string GetFirstIPv4Address(System.Net.IPAddress[] addrs)
        {
            if (addrs == null)
            {
                return System.Net.IPAddress.None.ToString();
            }

            foreach (var addr in addrs)
            {
                // IPv4 doesn't support scope.
                if (addr.GetAddressBytes().Length == 4)  //Its an IPv4 address
                {
                    return addr.ToString();
                }
            }

            return System.Net.IPAddress.None.ToString();
        }

        #endregion

        /// <summary>
        /// The stored value is base64 of a 16-byte salt followed by a 64-byte SHA-512 digest. The
        /// salt is reused to hash szData again, and all 80 bytes are compared. Empty, non-base64 or
        /// wrong-length input gives false.
        /// </summary>
        internal static bool CompareSHA512Hash(string szData, string szHash)
        {
            if (string.IsNullOrEmpty(szHash)) return false;

            byte[] bHash;

            try
            {
                bHash = Convert.FromBase64String(szHash);
            }
            catch (Exception)
            {
                return false;
            }

            if (bHash.Length != 16 + 64)
            {
                return false;
            }

            var rgbSalt = new byte[16];

            Buffer.BlockCopy(bHash, 0, rgbSalt, 0, rgbSalt.Length);

            var bHash_recomputed = Utils.CreateSHA512Hash(rgbSalt, szData);

            return Enumerable.SequenceEqual(bHash_recomputed, bHash);
        }

        /// <summary>
        /// Each call draws a new salt, so hashing the same text twice gives different strings.
        /// Compare them with CompareSHA512Hash, not by string equality.
        /// </summary>
        internal static string CreateSHA512HashString(string szDataToHash)
        {
            byte[] bHash = Utils.CreateSHA512Hash(szDataToHash);
            string szHash = Convert.ToBase64String(bHash);
            return szHash;
        }

        internal static byte[] CreateSHA512Hash(string szDataToHash)
        {
            var rgbSalt = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                // Fill the salt with cryptographically strong byte values.
                rng.GetBytes(rgbSalt);
            }

            return CreateSHA512Hash(rgbSalt, szDataToHash);
        }

        /// <summary>
        /// Hashes salt followed by UTF-8 data, with null data hashed as empty text. The salt is
        /// returned ahead of the digest so verification can recover it.
        /// </summary>
        internal static byte[] CreateSHA512Hash(byte[] rgbSalt, string szDataToHash)
        {
            byte[] rgbData = System.Text.Encoding.UTF8.GetBytes(szDataToHash ?? "");
            var rgbHashSource = new byte[rgbSalt.Length + rgbData.Length];

            Buffer.BlockCopy(rgbSalt, 0, rgbHashSource, 0, rgbSalt.Length);
            Buffer.BlockCopy(rgbData, 0, rgbHashSource, rgbSalt.Length, rgbData.Length);

            using (var hasher = new System.Security.Cryptography.SHA512Cng())
            {
                var hashBytes = hasher.ComputeHash(rgbHashSource, 0, rgbHashSource.Length);

                var rgbResult = new byte[rgbSalt.Length + hashBytes.Length];

                Buffer.BlockCopy(rgbSalt, 0, rgbResult, 0, rgbSalt.Length);
                Buffer.BlockCopy(hashBytes, 0, rgbResult, rgbSalt.Length, hashBytes.Length);

                return rgbResult;
            }
        }

        /// <summary>
        /// NotSet is -1, which has every bit set, so it cannot be combined with the other values as
        /// a flag.
        /// </summary>
        [Flags]
        public enum AltControlDelStatusTypes
        {
            NotSet = -1,
            InstallOK = 0,
            IsMultiUserTerminalServer = 1,
            NoDriverFoundInRegistry = 2,
        }

        /// <summary>
        /// Starts at InstallOK and ORs in a flag for a Terminal Services RemoteAdmin mode and for a
        /// missing filter. Only a SecurityException from the registry read is caught and logged.
        /// </summary>
        public static AltControlDelStatusTypes GetAltControlDelDriverStatus()
        {
            AltControlDelStatusTypes rv = AltControlDelStatusTypes.InstallOK;
            var regGetVal = null as Object;
            ArrayList arlKeyboardFilters = null;

            try
            {
                using (
                var hKbdFltKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"System\CurrentControlSet\Control\Class\{4D36E96B-E325-11CE-BFC1-08002BE10318}",
                    false)) //read-only is default
                {
                    regGetVal = hKbdFltKey.GetValue("UpperFilters", null);
                }
            }
            catch (System.Security.SecurityException ex)
            {
                Log.Err("Failed to open or read keyboard filter key: " + ex.ToString());
                regGetVal = null;
            }

            if (regGetVal != null)
            {
                // Only a multi-string value is used. A value of any other type leaves the list
                // null, which counts as no driver found.
                if (regGetVal.GetType() == typeof(string[]))
                {
                    arlKeyboardFilters = new ArrayList((string[])(regGetVal));
                }
                regGetVal = null;
            }

            if (OSVersionInfo.TerminalServicesMode == OSVersionInfo.TerminalServicesModes.RemoteAdmin)
            {
                rv |= AltControlDelStatusTypes.IsMultiUserTerminalServer;
            }

            // The filter counts as installed only when one of the two names is listed before the
            // class driver. If the class driver is absent, its index is -1, so any listed filter
            // counts as after it.
            if (arlKeyboardFilters == null ||
                (
                    (arlKeyboardFilters.Contains(KioKBFlt) == false || (arlKeyboardFilters.IndexOf(KioKBFlt) > arlKeyboardFilters.IndexOf(KBDClass))) &&
                    (arlKeyboardFilters.Contains(KioKBFlt64) == false || (arlKeyboardFilters.IndexOf(KioKBFlt64) > arlKeyboardFilters.IndexOf(KBDClass)))
                )
            )
            {
                rv |= AltControlDelStatusTypes.NoDriverFoundInRegistry;
            }

            arlKeyboardFilters = null;
            return rv;
        }

        public static bool ParseDomainUser(string szDomainBackslashUser, string szDefaultDomainIfNotPresent, ref string szDomain, ref string szUser)
        {
            var p = (szDomainBackslashUser ?? "").Split('\\');

            if (p.Length > 2)
            {
                return false;
            }

            if (p.Length == 1)
            {
                szDomain = szDefaultDomainIfNotPresent;
                szUser = p[0];
            }

            if (p.Length == 2)
            {
                szDomain = p[0];
                szUser = p[1];
            }

            return true;
        }

        /// <summary>
        /// Reads the 64-bit registry view so a 32-bit process is not redirected. Any error, or a
        /// blank value, falls back to the default path. Environment variables are expanded last in
        /// every case.
        /// </summary>
        public static string TryGetWWWRoot()
        {
            string wwwroot;
            Microsoft.Win32.RegistryKey hklm = null;
            Microsoft.Win32.RegistryKey inet_stp = null;

            try
            {
                hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                inet_stp = hklm.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                wwwroot = inet_stp.GetValue("PathWWWRoot") as string;

                if (string.IsNullOrWhiteSpace(wwwroot))
                {
                    wwwroot = @"%SystemDrive%\inetpub\wwwroot";
                }
            }
            catch (Exception)
            {
                wwwroot = @"%SystemDrive%\inetpub\wwwroot";
            }
            finally
            {
                if (inet_stp != null)
                {
                    inet_stp.Dispose();
                }

                if (hklm != null)
                {
                    hklm.Dispose();
                }
            }

            wwwroot = Environment.ExpandEnvironmentVariables(wwwroot);
            return wwwroot;
        }

        /// <summary>
        /// Builds a new dictionary, case-insensitive when requested, and fills it through the
        /// overload below.
        /// </summary>
        public static Dictionary<string, string> ParseCommandLineArgs(IList<string> args, bool ignoreCase = false)
        {
            var rv = new Dictionary<string, string>(args == null ? 0 : args.Count, ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            Utils.ParseCommandLineArgs(args, rv);
            return rv;
        }

        /// <summary>
        /// Splits each argument at its first '=' and strips one leading "--", "/" or "-" from the
        /// key. Examples: "--port=80" gives port "80", "/v" gives v null, "-x=" gives x "". A
        /// repeated key keeps the last value.
        /// </summary>
        public static void ParseCommandLineArgs(IList<string> args, Dictionary<string, string> cmdparams)
        {
            if (cmdparams == null)
                cmdparams = new Dictionary<string, string>(args == null ? 0 : args.Count);

            if (args == null)
                return;

            foreach (var item in args)
            {
                string key = null;
                string val = null;

                var ei = item.IndexOf('=');

                if (ei < 0)
                {
                    key = item;
                }
                else
                {
                    key = item.Substring(0, ei);

                    if (item.Length > ei + 1)
                    {
                        val = item.Substring(ei + 1);
                    }
                    else
                    {
                        val = "";
                    }
                }

                // "--" is checked before "-", so "--a" becomes "a" rather than "-a".
                if (key.StartsWith("--"))
                {
                    key = key.Length > 2 ? key.Substring(2) : "";
                }
                else if (key.StartsWith("/") || key.StartsWith("-"))
                {
                    key = key.Length > 1 ? key.Substring(1) : "";
                }

                cmdparams[key] = val;
            }
        }

        /// <summary>
        /// With the ellipsis the result is maxLength characters including "...". For example,
        /// "abcdefgh" with 5 gives "ab...". Below 3, only "..." remains. Null and empty strings are
        /// returned unchanged.
        /// </summary>
        public static string TruncateString(this string str, int maxLength, bool addEllipsis = false)
        {
            if (string.IsNullOrEmpty(str)) return str;
            if (str.Length <= maxLength) return str;

            int sublen = Math.Max(0, addEllipsis ? maxLength - 3 : maxLength);
            string rv = str.Substring(0, sublen);

            if (addEllipsis)
            {
                rv += "...";
            }

            return rv;
        }

        /// <summary>
        /// Parses "rgba(r, g, b, a)", where a is 0 to 1 and is scaled to 0–255. For example, 0.5
        /// gives Math.Round(127.5), which is 128. Malformed parts throw rather than returning
        /// false. False means only that the "rgba(" prefix is missing.
        /// </summary>
        public static bool ColorFromRgbaString(ref System.Drawing.Color rv, string s)
        {
            if (s != null && s.StartsWith("rgba("))
            {
                s = s.Substring(5).TrimEnd(')');

                string[] rgba = s.Split(',');

                // These components parse with the current culture, while alpha uses the invariant
                // culture so "0.5" reads the same everywhere.
                byte r = byte.Parse(rgba[0].Trim());
                byte g = byte.Parse(rgba[1].Trim());
                byte b = byte.Parse(rgba[2].Trim());
                byte a = (byte)Math.Max(0, Math.Min(0xff, Math.Round(0xff * double.Parse(rgba[3].Trim(), System.Globalization.CultureInfo.InvariantCulture), 0)));

                rv = System.Drawing.Color.FromArgb(a, r, g, b);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null for a missing token or any non-object token, such as an array or a
        /// primitive.
        /// </summary>
        public static JObject JTokenToJObject(JToken jt)
        {
            if (jt == null || jt.Type != JTokenType.Object)
                return null;

            return (JObject)jt;
        }

        /// <summary>
        /// A missing token or an explicit JSON null gives defaultValue. Any other token is
        /// converted, and conversion errors propagate.
        /// </summary>
        public static T JTokenTo<T>(JToken jt, T defaultValue)
        {
            if (jt == null || jt.Type == JTokenType.Null)
                return defaultValue;

            return jt.ToObject<T>();
        }

        public static bool FileIsLocked(this IOException ioException)
        {
            // see also:
            // http://stackoverflow.com/questions/2576211/how-do-i-check-if-an-excel-file-is-locked-using-c/19912923#19912923
            // https://support.microsoft.com/en-us/help/155290/good-programming-practices-for-visual-c----and-visual-c-and-file-handling

            var errorCode = (uint)Marshal.GetHRForException(ioException);
            return errorCode == HRFileLocked || errorCode == HRPortionOfFileLocked;
        }

        public static FileStream OpenLockedFile(string filePath, FileMode mode, FileAccess access, FileShare share)
        {
            return OpenLockedFile(filePath, mode, access, share, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Retries every 10 ms while the failure is a lock error, until the process-uptime clock
        /// passes the deadline. Other IOExceptions are rethrown at once. A zero timeout still makes
        /// one attempt, because the check uses &lt;=.
        /// </summary>
        public static FileStream OpenLockedFile(string filePath, FileMode mode, FileAccess access, FileShare share, TimeSpan timeout)
        {
            var timeEnd = Globals.GetProcUptimeMs() + (long)timeout.TotalMilliseconds;

            while (Globals.GetProcUptimeMs() <= timeEnd)
            {
                try
                {
                    return new FileStream(filePath, mode, access, share);
                }
                catch (IOException ioEx)
                {
                    if (ioEx.FileIsLocked() == false)
                        throw;

                    Thread.Sleep(10);
                }
            }

            throw new TimeoutException();
        }

        /// <summary>
        /// Moves the file only when it exists, has at least two bytes and does not start with a
        /// zero byte. The stream is closed before the move. An existing target is deleted first,
        /// and any exception gives false.
        /// </summary>
        public static bool VerifyMoveJsonFile(string from, string to)
        {
            try
            {
                if (File.Exists(from) == false)
                    return false;

                using (var fsFrom = new FileStream(from, FileMode.Open, FileAccess.Read))
                {
                    if (fsFrom.Length < 2)
                        return false;

                    if (fsFrom.ReadByte() == 0)
                        return false;
                }

                if (File.Exists(to))
                {
                    File.Delete(to);
                }

                File.Move(from, to);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
