/*
 * Models the configurable panels docked around a window: browsers, toolbars and spacers, all
 * sharing placement, size, visibility and display settings from DockedUIElement. Every setter
 * raises property-change notifications through PropertyNotifyBase, and a setter also raises them
 * for each derived property that depends on its field. Bit-flag properties such as showState and
 * showLocation are also exposed as single booleans, which edit one bit and route the result back
 * through the main property. GetNextName builds default names like "Toolbar_2" from the
 * Description attributes on ElementTypes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;
using System.ComponentModel;

using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.Utils;

using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Holds the settings shared by every docked element; the concrete kind is chosen by subclass,
    /// not stored in a field.
    /// </summary>
    internal abstract class DockedUIElement : PropertyNotifyBase
    {

        /// <summary>
        /// The Description text of each member becomes the prefix of names built by GetNextName.
        /// </summary>
        public enum ElementTypes
        {
            [Description("Browser")]
            Browser,
            [Description("Toolbar")]
            Toolbar,
            [Description("Spacer")]
            Spacer,
            [Description("PDF Viewer")]
            DockedPdfViewer
        }
        public enum DockedStates
        {
            Top,
            Right,
            Bottom,
            Left
        }

        /// <summary>
        /// Session is 1, Attract is 2 and CloseOnHidden is 4, so AutohideSite is 5, which is the
        /// same value _showState starts with.
        /// </summary>
        public enum ShowState : uint
        {
            [Description("During Session")]
            Session = 1<<0,
            [Description("During Attract")]
            Attract = 1<<1,
            [Description("Close When Hidden")]
            CloseOnHidden = 1<<2,
            /// <summary>The show state a site's toolbar starts with.</summary>
            AutohideSite = Session | CloseOnHidden
        }

        /// <summary>
        /// Both bits may be set at once; VisibleInMainWindow and VisibleInPopups each edit one bit.
        /// </summary>
        [Flags]
        public enum ShowLocation: uint
        {
            [Description("In Main Window")]
            Main = 1 << 0,
            [Description("In Popup Windows")]
            Popups = 1 << 1
        }

        /// <summary>
        /// Assigning through the h and w properties, not their fields, is what subscribes
        /// h_PropertyChanged and w_PropertyChanged; both sizes start unset at 60 with percentage
        /// units.
        /// </summary>
        internal DockedUIElement()
        {
            this.h = new Boolable<double>(false, 60);
            this.w = new Boolable<double>(false, 60);
            this.wUnitMeasureType = this.hUnitMeasureType = SizeUnit.UnitType.Percentage;
        }

        /// <summary>
        /// isHeightApplicable depends on h.Bool, so any change inside h is re-announced as a change
        /// of isHeightApplicable.
        /// </summary>
        private void h_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("isHeightApplicable");
        }

        private void w_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("isWidthApplicable");
        }

        /// <summary>
        /// Toolbar is tested before Browser because DockedUIToolbar derives from DockedUIBrowser;
        /// in the other order every toolbar would report Browser. Any other subclass throws, and so
        /// do IsToolbar, IsSpacer and GetNextName when they reach it.
        /// </summary>
        public ElementTypes elementType
        {
            get
            {
                if (this is DockedUIToolbar)
                {
                    return ElementTypes.Toolbar;
                }
                else if (this is DockedUIBrowser)
                {
                    return ElementTypes.Browser;
                }
                else if (this is DockedUISpacer)
                {
                    return ElementTypes.Spacer;
                }
                else
                {
                    throw new Exception("Unknown elementType on DockedUIElement: " + this.GetType().ToString());
                }
            }
        }

        [JsonIgnore]
        public bool IsToolbar 
        { 
            get
            {
                return this.elementType == ElementTypes.Toolbar;
            } 
        }

        [JsonIgnore]
        public bool IsSpacer 
        { 
            get
            {
                return this.elementType == ElementTypes.Spacer;
            } 
        }

        private string _name = string.Empty;

        public string name
        {
            get
            {
                return _name; 
            }
            set
            {
                _name = value;
                OnPropertyChanged("name");
            }
        }

        private DockedStates _dock;

        public DockedStates dock
        {
            get
            {
                return _dock;
            }
            set
            {
                // isHorizontal and both applicability flags are computed from dock, so they are
                // announced here as well.
                _dock = value;
                OnPropertyChanged("dock");
                OnPropertyChanged("isHorizontal");
                OnPropertyChanged("isWidthApplicable");
                OnPropertyChanged("isHeightApplicable");
            }
        }

        [JsonIgnore]
        public bool isHorizontal
        {
            get
            {
                return (this.dock == DockedStates.Bottom || this.dock == DockedStates.Top);
            }
        }

        [JsonIgnore]
        public bool isWidthApplicable
        {
            get
            {
                // A Left or Right dock always uses a width; a Top or Bottom dock uses one only
                // when w.Bool is set. For example, dock Top with w.Bool false gives false.
                return !isHorizontal || (isHorizontal && w.Bool);
            }
        }

        [JsonIgnore]
        public bool isHeightApplicable
        {
            get
            {
                // The mirror of isWidthApplicable: a Top or Bottom dock always uses a height; a
                // Left or Right dock uses one only when h.Bool is set.
                return isHorizontal || (!isHorizontal && h.Bool);
            }
        }

        private ShowState _showState = ShowState.Session | ShowState.CloseOnHidden;
        public ShowState showState 
        {
            get
            {
                return _showState;
            }
            set
            {
                _showState = value;
                OnPropertyChanged("showState");
                OnPropertyChanged("showStateWithOnlyModes");
                OnPropertyChanged("clearContentWhenHidden");
            }
        }

        [JsonIgnore]
        public uint showStateWithOnlyModes
        {
            get
            {
                // Exposes only the Session and Attract bits as a number. For example, showState 5
                // (Session|CloseOnHidden) reads as 1.
                return ((uint)(this.showState & (ShowState.Session | ShowState.Attract)));
            }
            set
            {
                // Clears both mode bits and then ORs in the raw value. For example, from 5,
                // setting 2 gives 4 and then 6. Each assignment goes through the showState setter,
                // so its notifications fire as well.
                this.showState &= ~(ShowState.Session | ShowState.Attract);
                this.showState |= (ShowState)value;
                OnPropertyChanged("showStateWithOnlyModes");
                OnPropertyChanged("showState");
            }
        }

        [JsonIgnore]
        public bool clearContentWhenHidden
        {
            get
            {
                return ((this.showState & ShowState.CloseOnHidden) != 0);
            }
            set
            {
                // The bit is cleared first so that false leaves it off and true sets it once.
                this.showState &= ~ShowState.CloseOnHidden;
                if (value)
                {
                    this.showState |= ShowState.CloseOnHidden;
                } 
                OnPropertyChanged("clearContentWhenHidden");
                OnPropertyChanged("showState");
            }
        }

        /// <summary>
        /// x and y start as fresh Boolable instances here, while w and h get theirs in the
        /// constructor.
        /// </summary>
        private Boolable<double> _x = new Boolable<double>();

        public Boolable<double> x
        {
            get
            {
                return _x;
            }
            set
            {
                _x = value;
                OnPropertyChanged("x");
            }
        }

        private Boolable<double> _y = new Boolable<double>();

        public Boolable<double> y
        {
            get
            {
                return _y;
            }
            set
            {
                _y = value;    
                OnPropertyChanged("y");
            }
        }

        private Boolable<double> _w;

        public Boolable<double> w
        {
            get
            {
                return _w;
            }
            set
            {
                // The handler is moved only when a different instance arrives, so assigning the
                // same object twice does not subscribe it twice; a null value simply leaves no
                // subscription.
                if (_w != value)
                {
                    if (_w != null)
                    {
                        _w.PropertyChanged -= w_PropertyChanged;
                    }
                    if (value != null)
                    {
                        value.PropertyChanged += w_PropertyChanged;
                    }
                }
                _w = value;
                OnPropertyChanged("w");
            }
        }

        private SizeUnit.UnitType _wUnitMeasureType;

        public SizeUnit.UnitType wUnitMeasureType
        {
            get
            {
                return _wUnitMeasureType;
            }
            set
            {
                _wUnitMeasureType = value;
                OnPropertyChanged("wUnitMeasureType");
            }
        }

        private Boolable<double> _h;

        public Boolable<double> h
        {
            get
            {
                return _h;
            }
            set
            {
                if (_h != value)
                {
                    if (_h != null)
                    {
                        _h.PropertyChanged -= h_PropertyChanged;
                    }
                    if (value != null)
                    {
                        value.PropertyChanged += h_PropertyChanged;
                    }
                }
                _h = value;
                OnPropertyChanged("h");
            }
        }

        private SizeUnit.UnitType _hUnitMeasureType;

        public SizeUnit.UnitType hUnitMeasureType
        {
            get
            {
                return _hUnitMeasureType;
            }
            set
            {
                _hUnitMeasureType = value;
                OnPropertyChanged("hUnitMeasureType");
            }
        }

        /// <summary>
        /// Display numbering starts at 1, which is the default.
        /// </summary>
        private int _displayNumber = 1;

        public int displayNumber
        {
            get
            {
                return _displayNumber;
            }
            set
            {
                _displayNumber = value;
                OnPropertyChanged("displayNumber");
            }
        }

        private int _overlap = 0;

        public int overlap
        {
            get
            {
                return _overlap;
            }
            set
            {
                _overlap = value;
                OnPropertyChanged("overlap");
            }
        }

        /// <summary>
        /// Optic zoom starts unset with a value of 100.
        /// </summary>
        private Boolable<double> _opticZoom = new Boolable<double>(false, 100);

        public Boolable<double> opticZoom
        {
            get
            {
                return _opticZoom;
            }
            set
            {
                _opticZoom = value;
                OnPropertyChanged("opticZoom");
            }
        }

        [JsonIgnore]
        public bool VisibleInMainWindow
        {
            get
            {
                return (this.showLocation & ShowLocation.Main) != 0;
            }
            set
            {
                // Clears the Main bit, then sets it again only for true; the Popups bit is left
                // unchanged. The write goes through the showLocation setter.
                this.showLocation &= ~ShowLocation.Main;
                if (value)
                {
                    this.showLocation |= ShowLocation.Main;
                }
                OnPropertyChanged("VisibleInMainWindow");
                OnPropertyChanged("showLocation");
            }
        }

        [JsonIgnore]
        public bool VisibleInPopups
        {
            get
            {
                return (this.showLocation & ShowLocation.Popups) != 0;
            }
            set
            {
                this.showLocation &= ~ShowLocation.Popups;
                if (value)
                {
                    this.showLocation |= ShowLocation.Popups;
                }
                OnPropertyChanged("VisibleInPopups");
                OnPropertyChanged("showLocation");
            }
        }

        /// <summary>
        /// New elements appear only in the main window until Popups is added.
        /// </summary>
        private ShowLocation _showLocation = ShowLocation.Main;
        public ShowLocation showLocation 
        {
            get
            {
                return _showLocation;
            }
            set
            {
                _showLocation = value;
                OnPropertyChanged("showLocation");
                OnPropertyChanged("VisibleInPopups");
                OnPropertyChanged("VisibleInMainWindow");
            }
        }

        /// <summary>
        /// Write-only legacy setting that JsonProperty lets the JSON reader set even though it is
        /// private. true becomes Main|Popups and false becomes Main alone, replacing whatever
        /// showLocation held.
        /// </summary>
        [JsonProperty]
        [Obsolete]
        private bool showInPopups
        {
            set
            {
                // Convert to newer style mimicing defaults
                this.showLocation = ((value) ? ShowLocation.Main | ShowLocation.Popups : ShowLocation.Main);
            }
        }

        /// <summary>
        /// Counts the non-null elements of the same kind and appends count+1 to the kind's
        /// Description. For example, with two toolbars in the list, Toolbar gives "Toolbar_3".
        /// Toolbars report Toolbar, so they are not counted as browsers.
        /// </summary>
        public static string GetNextName(ElementTypes et, System.Collections.Generic.IEnumerable<DockedUIElement> ie)
        {
            int count = ie.Where(i => i != null && (i.elementType == et)).Count();

            Type ieType = typeof(ElementTypes);
            MemberInfo[] infos = ieType.GetMember(et.ToString());
            // Every ElementTypes member carries a Description; a member without one would make
            // attrs[0] throw.
            Object[] attrs = infos[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            string d = ((DescriptionAttribute)attrs[0]).Description;

            string newName = string.Format("{0}_{1}", d, count + 1);

            return newName;
        }
    }

    /// <summary>
    /// Adds page settings on top of the shared placement. Its flags are virtual so that
    /// DockedUIToolbar can pin them.
    /// </summary>
    internal class DockedUIBrowser : DockedUIElement
    {
        
        private string _url;

        public string url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
                OnPropertyChanged("url");
            }
        }

        private bool _hideMainScrollbars = true;

        public virtual bool hideMainScrollbars
        {
            get
            {
                return _hideMainScrollbars;
            }
            set
            {
                _hideMainScrollbars = value;
                OnPropertyChanged("hideMainScrollbars");
            }
        }

        private bool _blockAllNavs;

        public virtual bool blockAllNavs
        {
            get
            {
                return _blockAllNavs;
            }
            set
            {
                _blockAllNavs = value;
                OnPropertyChanged("blockAllNavs");
            }
        }

        private bool _allowInteraction = true;

        public virtual bool allowInteraction
        {
            get
            {
                return _allowInteraction;
            }
            set
            {
                _allowInteraction = value;
                OnPropertyChanged("allowInteraction");
            }
        }

        private string _contextId;

        public string contextId
        {
            get
            {
                return _contextId;
            }
            set
            {
                _contextId = value;
                OnPropertyChanged("contextId");
            }
        }
    }

    /// <summary>
    /// A browser whose scrollbar, navigation and interaction flags always read true; its toolbar
    /// configuration lives in toolbarSettings.
    /// </summary>
    internal class DockedUIToolbar : DockedUIBrowser
    {
        public DockedUIToolbar()
            : base()
        {
            this.toolbarSettings = new ToolbarSettings();
            // The url is set after the base constructor has run, so it replaces the browser's
            // unset url.
            this.url = Globals.DefaultToolbarItemString;
        }

        private ToolbarSettings _toolbarSettings;

        /// <summary>
        /// Only the getter is overridden, so the inherited setter still stores a value and
        /// notifies, but reads always return true.
        /// </summary>
        [JsonIgnore]
        public override bool hideMainScrollbars
        {
            get
            {
                return true;
            }
        }

        [JsonIgnore]
        public override bool blockAllNavs
        {
            get
            {
                return true;
            }
        }

        [JsonIgnore]
        public override bool allowInteraction
        {
            get
            {
                return true;
            }
        }
        
        public ToolbarSettings toolbarSettings
        {
            get
            {
                return _toolbarSettings;
            }
            set
            {
                _toolbarSettings = value;
                OnPropertyChanged("toolbarSettings");
            }
        }


    }

    /// <summary>
    /// A plain filler panel showing a background colour and an optional image.
    /// </summary>
    internal class DockedUISpacer : DockedUIElement
    {

        public enum ImageStretchMode
        {
            [Description("None")]
            None,
            [Description("Fill")]
            Fill
        }

        public DockedUISpacer()
            : base()
        {
        }
        /// <summary>
        /// Spacers start black until a colour is assigned.
        /// </summary>
        private System.Drawing.Color _backgroundColor = Color.Black;

        public virtual System.Drawing.Color backgroundColor
        {
            get
            {
                return _backgroundColor;
            }
            set
            {
                _backgroundColor = value;
                OnPropertyChanged("backgroundColor");
            }
        }

        private string _imagePath;

        public string imagePath
        {
            get
            {
                return _imagePath;
            }
            set
            {
                _imagePath = value;
                OnPropertyChanged("imagePath");
            }
        }

        /// <summary>
        /// Left at its default, which is None, the first member.
        /// </summary>
        private ImageStretchMode _imageStretchMode;

        public ImageStretchMode imageStretchMode
        {
            get
            {
                return _imageStretchMode;
            }
            set
            {
                _imageStretchMode = value;
                OnPropertyChanged("imageStretchMode");
            }
        }
    }
}
