/*
 * Two field-level attributes attach toolbar metadata to ToolbarAction members, and static helpers
 * read it back by reflection. Each helper looks up the field named by the action's ToString on the
 * action's type, then reads the attribute from that field. One attribute supplies a default image
 * path; the other says whether an action may act as a button, an indicator or both.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    [AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    internal class DefaultToolbarImageAttribute : Attribute
    {
        public String FileName { get; private set; }
        internal DefaultToolbarImageAttribute(String szFilename)
        {
            // Example: szFilename "back.png" with a backslash separator gives DefaultDataDirectory
            // followed directly by "Toolbars\images\back.png", since nothing is inserted between
            // the data directory and "Toolbars".
            this.FileName = String.Format("{0}Toolbars{1}images{1}{2}",
                Globals.DefaultDataDirectory, System.IO.Path.DirectorySeparatorChar, szFilename);
        }
        internal static String GetDefaultImagePathFromAction(ToolbarAction ta)
        {
            System.Reflection.FieldInfo field = ta.GetType().GetField(ta.ToString());
            DefaultToolbarImageAttribute attr =
                Attribute.GetCustomAttribute(field, typeof(DefaultToolbarImageAttribute)) as DefaultToolbarImageAttribute;
            // An action with no image attribute yields an empty string rather than null.
            if (attr == null)
                return String.Empty;
            return attr.FileName;
        }
    }

    [AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    internal class ToolbarActionControlAttribute : Attribute
    {
        public Boolean Button { get; set; }
        public Boolean Indicator { get; set; }
        internal ToolbarActionControlAttribute() { }

        internal static Boolean IsButtonAction(ToolbarAction ta)
        {
            System.Reflection.FieldInfo field = ta.GetType().GetField(ta.ToString());
            ToolbarActionControlAttribute attr =
                Attribute.GetCustomAttribute(field, typeof(ToolbarActionControlAttribute)) as ToolbarActionControlAttribute;
            // Without the attribute an action counts as both button and indicator; with it, any
            // property left unset reads false, so [ToolbarActionControl(Indicator = true)] marks
            // an indicator-only action.
            if (attr == null)
                return true;
            return attr.Button;
        }

        internal static Boolean IsIndicatorAction(ToolbarAction ta)
        {
            System.Reflection.FieldInfo field = ta.GetType().GetField(ta.ToString());
            ToolbarActionControlAttribute attr =
                Attribute.GetCustomAttribute(field, typeof(ToolbarActionControlAttribute)) as ToolbarActionControlAttribute;
            if (attr == null)
                return true;
            return attr.Indicator;
        }

        internal static void GetActionControlTypes(ToolbarAction ta, out Boolean button, out Boolean indicator)
        {
            // Defaults match the single-property helpers, and both results come from one
            // reflection lookup.
            button = indicator = true;
            System.Reflection.FieldInfo field = ta.GetType().GetField(ta.ToString());
            ToolbarActionControlAttribute attr =
                Attribute.GetCustomAttribute(field, typeof(ToolbarActionControlAttribute)) as ToolbarActionControlAttribute;
            if (attr == null)
                return;
            button = attr.Button;
            indicator = attr.Indicator;
        }
    }
}
