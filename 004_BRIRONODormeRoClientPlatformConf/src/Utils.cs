/*
 * Extension helpers: converting colors between System.Drawing and WPF, locating chrome.exe through
 * the Windows App Paths registry key, collecting descendants of a WPF element across its visual
 * and logical trees, and parsing text to a nullable int. The descendant search relies on
 * GetChildObjects, which merges both trees for one level, and a recursive walk that gathers
 * matches into one set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    static class ConfigToolUtils
    {
        /// <summary>
        /// All four channels, alpha included, are copied byte for byte, so the round trip is
        /// lossless.
        /// </summary>
        public static System.Windows.Media.Color ToMediaColor(this System.Drawing.Color dColor)
        {
            return System.Windows.Media.Color.FromArgb(dColor.A, dColor.R, dColor.G, dColor.B);
        }
        public static System.Drawing.Color ToDrawingColor(this System.Windows.Media.Color mColor)
        {
            return System.Drawing.Color.FromArgb(mColor.A, mColor.R, mColor.G, mColor.B);
        }

        /// <summary>
        /// Returns the default value of the App Paths entry for chrome.exe, checking the current
        /// user first and the local machine only when that yields nothing; an empty string means
        /// neither hive has it.
        /// </summary>
        public static string GetChromeInstallPath()
        {
            string subPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";

            string chromePath = string.Empty;

            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subPath))
            {
                if (key != null)
                {
                    chromePath = key.GetValue("", string.Empty).ToString();
                }
            }

            if (chromePath.Length == 0)
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subPath))
                {
                    if (key != null)
                    {
                        chromePath = key.GetValue("", string.Empty).ToString();
                    }
                }
            }

            return chromePath;
        }

        public static IEnumerable<DependencyObject> FindDescendants(this DependencyObject source, bool allowInheritence = true)
        {
            return FindDescendants<DependencyObject>(source, allowInheritence);
        }

        public static IEnumerable<T> FindDescendants<T>(this DependencyObject source, bool allowInheritence = true) where T : DependencyObject
        {
            // A set is used because an element reached through both trees, or from two parents,
            // would otherwise be listed twice.
            HashSet<T> childControls = new HashSet<T>();
            FindDescendants<T>(source, allowInheritence, childControls);
            return childControls;
        }
        private static void FindDescendants<T>(DependencyObject source, bool allowInheritence, HashSet<T> childControls) where T : DependencyObject
        {
            if (source == null)
            {
                return;
            }
            IEnumerable<DependencyObject> childDepObj = GetChildObjects(source);

            foreach (DependencyObject child in childDepObj)
            {
                if (child != null)
                {
                    // With allowInheritence false only the exact type matches; with true,
                    // subclasses of T match as well.
                    if (child.GetType() == typeof(T) || (allowInheritence && child is T))
                    {
                        childControls.Add((T)child);
                    }
                }
                // Recursion continues through children that do not match, so matches nested under
                // other elements are still found.
                FindDescendants<T>(child, allowInheritence, childControls);
            }
        }
        public static IEnumerable<DependencyObject> GetChildObjects(this DependencyObject parent)
        {

            HashSet<DependencyObject> logicalResults = new HashSet<DependencyObject>();

            if (parent == null)
            {
                return logicalResults;
            }

            // An element that is both visual and logical contributes children from both trees,
            // merged in one set.
            if (parent is Visual || parent is Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    logicalResults.Add(VisualTreeHelper.GetChild(parent, i));
                }
            }

            if (parent is ContentElement || parent is FrameworkElement)
            {
                foreach (object obj in LogicalTreeHelper.GetChildren(parent))
                {
                    // Logical children can be plain objects such as strings, which are skipped.
                    DependencyObject depObj = obj as DependencyObject;
                    if (depObj != null)
                    {
                        logicalResults.Add(depObj);
                    }
                }
            }
            return logicalResults;
        }

        public static int? ParseInt(this string value)
        {
            int returnInt;
            // Null or non-integer text gives null, e.g. "42" gives 42 while "4.2" and "abc" give
            // null.
            if (!Int32.TryParse(value, out returnInt))
            {
                return null;
            }
            return returnInt;
        }
    }

}
