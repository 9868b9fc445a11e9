/*
 * Holds the kiosk's user-interface options as one serializable object graph nested inside
 * KioSettings. It covers the taskbar, the virtual keyboard, tab looks, the public log, the desktop
 * cover, message dialogs, media capture and further sub-settings. Each property has a private
 * backing field holding its default, and a setter that stores the value and then calls
 * OnPropertyChanged with the property's own name; setters neither compare with the old value nor
 * validate. The constructor creates the docked-element collection, the popup ACL and the HTML
 * keyboard settings, then seeds the collection with one toolbar filled by the static
 * PopulateDefaultDockedUIToolbar. Newtonsoft.Json attributes leave a computed display name out of
 * the JSON and write the cover image layout as an enum name.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Simple structure to keep settings altogether.
    /// </summary>
    internal partial class KioSettings : PropertyNotifyBase
    {
        /// <summary>
        /// User Interface Settings
        /// </summary>
        public partial class UserInterface : PropertyNotifyBase
        {
            /// <summary>
            /// Runs on every construction, so a new UserInterface always starts with exactly one
            /// docked element, the default toolbar. The assignments below go through the public
            /// setters, so each one also raises its change notification.
            /// </summary>
            public UserInterface()
            {
                // New blank collection.
                dockedUIElements = new KWObservableCollection<DockedUIElement>();
                // The popup ACL and the keyboard settings are new instances for each
                // UserInterface. Two settings objects therefore share neither unless a caller
                // assigns the same instance to both.
                popupACL = new KioPopupUrlACL();
                HtmlVirtKBSettings = new HtmlVKSettings();

                // Add the default toolbar
                DockedUIToolbar defaultToolbar = new DockedUIToolbar();
                // The toolbar is filled before it is added, so the collection only ever receives
                // it with its url, name, show state and controls already set. The collection must
                // already exist at this point, which is why it is created first in the
                // constructor.
                PopulateDefaultDockedUIToolbar(defaultToolbar);
                dockedUIElements.Add(defaultToolbar);
            }


            /// <summary>
            /// Has no initializer, so it defaults to false.
            /// </summary>
            private bool _showTaskbar;
            public bool showTaskbar
            {
                get { return _showTaskbar; }
                set
                {
                    _showTaskbar = value;
                    OnPropertyChanged("showTaskbar");
                }
            }

            /// <summary>
            /// Defaults to 40. The setter accepts any int, including zero or negative values,
            /// without checks.
            /// </summary>
            private int _taskbarHeight = 40;
            public int taskbarHeight
            {
                get { return _taskbarHeight; }
                set
                {
                    _taskbarHeight = value;
                    OnPropertyChanged("taskbarHeight");
                }
            }

            /// <summary>
            /// Unlike showTaskbar, this flag defaults to true, so a fresh settings object starts
            /// with hideSystemTaskbar on and showTaskbar off.
            /// </summary>
            private bool _hideSystemTaskbar = true;
            public bool hideSystemTaskbar
            {
                get { return _hideSystemTaskbar; }
                set
                {
                    _hideSystemTaskbar = value;
                    OnPropertyChanged("hideSystemTaskbar");
                }
            }
            
            /// <summary>
            /// Defaults to false. Like the other flags, it is only stored and announced and changes
            /// no other property here.
            /// </summary>
            private bool _forceShowMainWindowChrome;

            public bool forceShowMainWindowChrome
            {
                get { return _forceShowMainWindowChrome; }
                set
                {
                    _forceShowMainWindowChrome = value;
                    OnPropertyChanged("forceShowMainWindowChrome");
                }
            }

            /// <summary>
            /// Settings for the HTML virtual keyboard: its Url, six colours set in the constructor,
            /// a TextZoom that defaults to 100, and a list of LangSetting entries. The colours are
            /// System.Drawing.Color values, and every default is built with FromArgb(r, g, b),
            /// which makes it fully opaque.
            /// </summary>
            public class HtmlVKSettings : PropertyNotifyBase
            {
                /// <summary>
                /// One keyboard language entry. Only Language is stored; Display is worked out from
                /// it each time it is read.
                /// </summary>
                public class LangSetting : PropertyNotifyBase
                {
                    /// <summary>
                    /// Display reads Language.Length directly, so Language is expected to stay
                    /// non-null. It starts as an empty string, and a null value would make that
                    /// read throw NullReferenceException.
                    /// </summary>
                    private string _Language = "";
                    public string Language
                    {
                        get { return _Language; }
                        set
                        {
                            // Raises both names because Display is computed from Language;
                            // otherwise a view bound only to Display would keep showing the old
                            // text after Language changes.
                            _Language = value;
                            OnPropertyChanged("Language");
                            OnPropertyChanged("Display");
                        }
                    }

                    /// <summary>
                    /// Computed on every read and left out of JSON, so only Language is persisted
                    /// and Display is rebuilt after loading.
                    /// </summary>
                    [JsonIgnore]
                    public string Display
                    {
                        get
                        {
                            // An empty Language returns the fixed label "System Default" without
                            // asking the culture system.
                            if (Language.Length == 0) return "System Default";
                            try
                            {
                                // Asks the framework for the culture's display name, whose wording
                                // follows the current UI culture. For example, "de-DE" on an
                                // English UI yields "German (Germany)".
                                return CultureInfo.GetCultureInfo(Language).DisplayName;
                            }
                            catch (CultureNotFoundException)
                            {
                                // A name the framework rejects is shown exactly as typed instead
                                // of failing the getter. Only CultureNotFoundException is caught
                                // here; any other exception still propagates.
                                return Language;
                            }
                        }
                    }
                }

                /// <summary>
                /// Declares its own Display with a stored backing field, which hides the computed
                /// base property rather than overriding it. Which getter runs depends on the static
                /// type of the reference: through a LangSetting variable the computed base value is
                /// returned, and the stored text is seen only through a LangSettingWithDisplay
                /// reference. Setting Language on this class still raises "Display", even though
                /// the stored value does not change.
                /// </summary>
                public class LangSettingWithDisplay : LangSetting
                {
                    private string _Display = "";
                    public string Display
                    {
                        get { return _Display; }
                        set
                        {
                            _Display = value;
                            OnPropertyChanged("Display");
                        }
                    }
                }

                /// <summary>
                /// Defaults give light text on a near-black keyboard. Text and theme text are
                /// white, the background is 34,34,34, the theme is 66,66,66, action text is mid
                /// grey 150 and the spacebar is light grey 210. Each value goes through its setter,
                /// so each raises a notification during construction.
                /// </summary>
                public HtmlVKSettings()
                {
                    this.TextColor = Color.FromArgb(255, 255, 255);
                    this.BackgroundColor = Color.FromArgb(34, 34, 34);
                    this.ThemeTextColor = Color.FromArgb(255, 255, 255);
                    this.ThemeColor = Color.FromArgb(66, 66, 66);
                    this.ActionTextColor = Color.FromArgb(150, 150, 150);
                    this.SpacebarColor = Color.FromArgb(210, 210, 210);
                }

                /// <summary>
                /// Starts from Globals.DefaultKeyboardItemString. The setter stores any string
                /// unchanged, including null.
                /// </summary>
                private string _Url = Globals.DefaultKeyboardItemString;
                public string Url
                {
                    get { return _Url; }
                    set
                    {
                        _Url = value;
                        OnPropertyChanged("Url");
                    }
                }

                /// <summary>
                /// The colour fields have no initializers; they hold default(Color) only until the
                /// constructor assigns them.
                /// </summary>
                private Color _TextColor;
                public Color TextColor
                {
                    get { return _TextColor; }
                    set
                    {
                        _TextColor = value;
                        OnPropertyChanged("TextColor");
                    }
                }

                private Color _BackgroundColor;
                public Color BackgroundColor
                {
                    get { return _BackgroundColor; }
                    set
                    {
                        _BackgroundColor = value;
                        OnPropertyChanged("BackgroundColor");
                    }
                }

                private Color _ThemeTextColor;
                public Color ThemeTextColor
                {
                    get { return _ThemeTextColor; }
                    set
                    {
                        _ThemeTextColor = value;
                        OnPropertyChanged("ThemeTextColor");
                    }
                }

                private Color _ThemeColor;
                public Color ThemeColor
                {
                    get { return _ThemeColor; }
                    set
                    {
                        _ThemeColor = value;
                        OnPropertyChanged("ThemeColor");
                    }
                }

                private Color _ActionTextColor;
                public Color ActionTextColor
                {
                    get { return _ActionTextColor; }
                    set
                    {
                        _ActionTextColor = value;
                        OnPropertyChanged("ActionTextColor");
                    }
                }

                private Color _SpacebarColor;
                public Color SpacebarColor
                {
                    get { return _SpacebarColor; }
                    set
                    {
                        _SpacebarColor = value;
                        OnPropertyChanged("SpacebarColor");
                    }
                }

                /// <summary>
                /// Defaults to 100 and is stored without range checks.
                /// </summary>
                private int _TextZoom = 100;
                public int TextZoom
                {
                    get { return _TextZoom; }
                    set
                    {
                        _TextZoom = value;
                        OnPropertyChanged("TextZoom");
                    }
                }

                /// <summary>
                /// Has no initializer and is not set in the constructor, so it stays null until a
                /// caller or deserialization assigns a collection; readers must allow for null.
                /// </summary>
                private KWObservableCollection<LangSetting> _Languages;
                public KWObservableCollection<LangSetting> Languages
                {
                    get { return _Languages; }
                    set
                    {
                        _Languages = value;
                        OnPropertyChanged("Languages");
                    }
                }
            }

            /// <summary>
            /// Settings for the PDF viewer.
            /// </summary>
            public class PdfViewerSettings : PropertyNotifyBase
            {
                /// <summary>
                /// The constructor is empty, so showPrintButton starts false.
                /// </summary>
                public PdfViewerSettings()
                {
                }

                private bool _showPrintButton;
                public bool showPrintButton
                {
                    get { return _showPrintButton; }
                    set
                    {
                        _showPrintButton = value;
                        OnPropertyChanged("showPrintButton");
                    }
                }
            }

            /// <summary>
            /// The UserInterface constructor fills this property, so it is null only if a caller
            /// assigns null.
            /// </summary>
            private HtmlVKSettings _HtmlVirtKBSettings;
            public HtmlVKSettings HtmlVirtKBSettings
            {
                get { return _HtmlVirtKBSettings; }
                set 
                {
                    _HtmlVirtKBSettings = value;
                    OnPropertyChanged("HtmlVirtKBSettings");
                }
            }

            /// <summary>
            /// Unlike HtmlVirtKBSettings, no code here creates a PdfViewerSettings, so this
            /// property is null until it is assigned.
            /// </summary>
            private PdfViewerSettings _pdfViewerSettings;
            public PdfViewerSettings pdfViewerSettings
            {
                get { return _pdfViewerSettings; }
                set
                {
                    _pdfViewerSettings = value;
                    OnPropertyChanged("pdfViewerSettings");
                }
            }

            /// <summary>
            /// Has no initializer, so it starts at the enum's zero value.
            /// </summary>
            private VirtualKeyboardType _enableVirtualKeyboard;
            public VirtualKeyboardType enableVirtualKeyboard
            {
                get { return _enableVirtualKeyboard; }
                set
                {
                    _enableVirtualKeyboard = value;
                    OnPropertyChanged("enableVirtualKeyboard");
                }
            }

            /// <summary>
            /// The width is stored as a bare number next to a separate unit field,
            /// vkWidthUnitMeasureType. Changing one does not touch the other, so a caller updating
            /// a size should set both.
            /// </summary>
            private double _virtualKeyboardWidth = 100;
            public double virtualKeyboardWidth
            {
                get { return _virtualKeyboardWidth; }
                set
                {
                    _virtualKeyboardWidth = value;
                    OnPropertyChanged("virtualKeyboardWidth");
                }
            }

            /// <summary>
            /// Has no initializer, so it starts at the UnitType zero value, unlike
            /// vkFloatingOffset, which names Pixels explicitly.
            /// </summary>
            private Utils.SizeUnit.UnitType _vkWidthUnitMeasureType;
            public Utils.SizeUnit.UnitType vkWidthUnitMeasureType
            {
                get { return _vkWidthUnitMeasureType; }
                set
                {
                    _vkWidthUnitMeasureType = value;
                    OnPropertyChanged("vkWidthUnitMeasureType");
                }
            }

            /// <summary>
            /// Defaults to 30 and has its own unit field, vkHeightUnitMeasureType, so the width and
            /// height units can differ.
            /// </summary>
            private double _virtualKeyboardHeight = 30;
            public double virtualKeyboardHeight
            {
                get { return _virtualKeyboardHeight; }
                set
                {
                    _virtualKeyboardHeight = value;
                    OnPropertyChanged("virtualKeyboardHeight");
                }
            }

            private Utils.SizeUnit.UnitType _vkHeightUnitMeasureType;
            public Utils.SizeUnit.UnitType vkHeightUnitMeasureType
            {
                get { return _vkHeightUnitMeasureType; }
                set
                {
                    _vkHeightUnitMeasureType = value;
                    OnPropertyChanged("vkHeightUnitMeasureType");
                }
            }

            /// <summary>
            /// This flag and the next two are independent and all default to false; no setter
            /// adjusts another.
            /// </summary>
            private bool _autoShowVirtualKeyboard;
            public bool autoShowVirtualKeyboard
            {
                get { return _autoShowVirtualKeyboard; }
                set
                {
                    _autoShowVirtualKeyboard = value;
                    OnPropertyChanged("autoShowVirtualKeyboard");
                }
            }

            private bool _showVirtualKeyboardOverContent;
            public bool showVirtualKeyboardOverContent
            {
                get { return _showVirtualKeyboardOverContent; }
                set
                {
                    _showVirtualKeyboardOverContent = value;
                    OnPropertyChanged("showVirtualKeyboardOverContent");
                }
            }

            private bool _virtualKeyboardIsFloating;
            public bool virtualKeyboardIsFloating
            {
                get { return _virtualKeyboardIsFloating; }
                set
                {
                    _virtualKeyboardIsFloating = value;
                    OnPropertyChanged("virtualKeyboardIsFloating");
                }
            }

            /// <summary>
            /// Built with two zero values and Pixels for both unit arguments, so a fresh object
            /// starts with a zero offset.
            /// </summary>
            private Utils.SizeUnit _vkFloatingOffset = new Utils.SizeUnit(0, 0, Utils.SizeUnit.UnitType.Pixels,
                Utils.SizeUnit.UnitType.Pixels);
            public Utils.SizeUnit vkFloatingOffset
            {
                get { return _vkFloatingOffset; }
                set
                {
                    _vkFloatingOffset = value;
                    OnPropertyChanged("vkFloatingOffset");
                }
            }

            /// <summary>
            /// Defaults to 200, and tabHeight below defaults to 35. Both are plain ints with no
            /// checks.
            /// </summary>
            private int _maxTabWidth = 200;
            public int maxTabWidth
            {
                get { return _maxTabWidth; }
                set
                {
                    _maxTabWidth = value;
                    OnPropertyChanged("maxTabWidth");
                }
            }


            private int _tabHeight = 35;
            public int tabHeight
            {
                get { return _tabHeight; }
                set
                {
                    _tabHeight = value;
                    OnPropertyChanged("tabHeight");
                }
            }


            /// <summary>
            /// Groups the looks of the active and the inactive tab; each is a StyleBase with a text
            /// colour, a font and two ColorStyle fills. Its own field initializers create default
            /// styles, but the _tabStyle initializer in UserInterface replaces both.
            /// </summary>
            public class TabStyle : PropertyNotifyBase
            {
                /// <summary>
                /// By default a style has black text, a solid white background, a solid orange top
                /// border, and the Windows Forms default font set in the constructor.
                /// </summary>
                public class StyleBase : PropertyNotifyBase
                {
                    private Font _font;
                    private Color _textColor = Color.Black;
                    /// <summary>
                    /// Each StyleBase creates its own ColorStyle objects, so changing one style's
                    /// fill does not affect another style.
                    /// </summary>
                    private ColorStyle _backgroundColorStyle = new ColorStyle(Color.White);
                    private ColorStyle _topBorderColorStyle = new ColorStyle(Color.Orange);


                    public StyleBase()
                    {
                        // Assigned through the setter, so a plain StyleBase uses the standard
                        // Windows Forms control font until another font is assigned.
                        this.font = Control.DefaultFont;
                    }

                    public Color textColor
                    {
                        get { return _textColor; }
                        set
                        {
                            _textColor = value;
                            OnPropertyChanged("textColor");
                        }
                    }

                    /// <summary>
                    /// Color of the tab background
                    /// </summary>
                    public ColorStyle backgroundColorStyle
                    {
                        get { return _backgroundColorStyle; }
                        set
                        {
                            _backgroundColorStyle = value;
                            OnPropertyChanged("backgroundColorStyle");
                        }
                    }

                    /// <summary>
                    /// Color of the top border above/around the tab
                    /// </summary>
                    public ColorStyle topBorderColorStyle
                    {
                        get { return _topBorderColorStyle; }
                        set
                        {
                            _topBorderColorStyle = value;
                            OnPropertyChanged("topBorderColorStyle");
                        }
                    }

                    public Font font
                    {
                        get { return _font; }
                        set
                        {
                            _font = value;
                            OnPropertyChanged("font");
                        }
                    }
                }

                /// <summary>
                /// Adds nothing to StyleBase, so it keeps the base defaults. Because activeStyle is
                /// typed ActiveStyle, an InactiveStyle instance cannot be assigned to it.
                /// </summary>
                public class ActiveStyle : StyleBase
                {
                    public ActiveStyle()
                        : base()
                    {
                    }
                }

                public class InactiveStyle : StyleBase
                {
                    /// <summary>
                    /// The base constructor runs first and sets the font and the white and orange
                    /// fills. This constructor then replaces both fills with solid Ivory; the text
                    /// colour stays black.
                    /// </summary>
                    public InactiveStyle()
                    {
                        backgroundColorStyle = new ColorStyle(Color.Ivory);
                        topBorderColorStyle = new ColorStyle(Color.Ivory);
                    }
                }

                /// <summary>
                /// Describes a fill: one solid colour, or a two-colour gradient at gradientAngle
                /// when isGradient is true. The parameterless constructor leaves both colours as
                /// default(Color), which is Color.Empty, and isGradient false; the object
                /// initializers in _tabStyle use this form and then set every member.
                /// </summary>
                public class ColorStyle : PropertyNotifyBase
                {
                    public ColorStyle()
                    {
                    }

                    /// <summary>
                    /// Makes a solid fill: the same colour goes into both slots with isGradient
                    /// false, so code reading either colour gets the intended value.
                    /// </summary>
                    public ColorStyle(Color c1)
                        : this(c1, c1, false)
                    {
                    }

                    public ColorStyle(Color c1, Color c2, bool isGrad)
                    {
                        this.color1 = c1;
                        this.color2 = c2;
                        this.isGradient = isGrad;
                    }

                    private bool _isGradient;
                    public bool isGradient
                    {
                        get { return _isGradient; }
                        set
                        {
                            _isGradient = value;
                            OnPropertyChanged("isGradient");
                        }
                    }

                    /// <summary>
                    /// Defaults to 90; no constructor assigns it, so only a setter call or an
                    /// initializer changes it.
                    /// </summary>
                    private double _gradientAngle = 90;
                    public double gradientAngle
                    {
                        get { return _gradientAngle; }
                        set
                        {
                            _gradientAngle = value;
                            OnPropertyChanged("gradientAngle");
                        }
                    }

                    private Color _color1;
                    public Color color1
                    {
                        get { return _color1; }
                        set
                        {
                            _color1 = value;
                            OnPropertyChanged("color1");
                        }
                    }

                    private Color _color2;
                    public Color color2
                    {
                        get { return _color2; }
                        set
                        {
                            _color2 = value;
                            OnPropertyChanged("color2");
                        }
                    }

                }

                /// <summary>
                /// The UserInterface initializer replaces this default, so these defaults are seen
                /// only when a TabStyle is created on its own.
                /// </summary>
                private ActiveStyle _activeStyle = new ActiveStyle();
                public ActiveStyle activeStyle
                {
                    get { return _activeStyle; }
                    set
                    {
                        _activeStyle = value;
                        OnPropertyChanged("activeStyle");
                    }
                }



                private InactiveStyle _inactiveStyle = new InactiveStyle();
                public InactiveStyle inactiveStyle
                {
                    get { return _inactiveStyle; }
                    set
                    {
                        _inactiveStyle = value;
                        OnPropertyChanged("inactiveStyle");
                    }
                }
            }

            /// <summary>
            /// First, new TabStyle() builds its default Active and Inactive styles. The object
            /// initializer then assigns these replacements through the setters, and each new
            /// style's constructor sets its default font before the initializer overrides it.
            /// Active: text 72,72,72, a 90-degree gradient from grey 220 to 184, a solid 220 top
            /// border, Segoe UI 9 pt regular. Inactive: the same text, a darker gradient from 186
            /// to 160, a solid 255,255,240 top border, 9 pt italic. Each solid border stores one
            /// colour in both color1 and color2.
            /// </summary>
            private TabStyle _tabStyle = new TabStyle()
            {
                activeStyle = new TabStyle.ActiveStyle()
                {
                    textColor = Color.FromArgb(72, 72, 72),
                    backgroundColorStyle = new TabStyle.ColorStyle()
                    {
                        isGradient = true,
                        gradientAngle = 90,
                        color1 = Color.FromArgb(220, 220, 220),
                        color2 = Color.FromArgb(184, 184, 184)
                    },
                    topBorderColorStyle = new TabStyle.ColorStyle()
                    {
                        isGradient = false,
                        gradientAngle = 90,
                        color1 = Color.FromArgb(220, 220, 220),
                        color2 = Color.FromArgb(220, 220, 220)
                    },
                    font = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point)
                },
                inactiveStyle = new TabStyle.InactiveStyle()
                {
                    textColor = Color.FromArgb(72, 72, 72),
                    backgroundColorStyle = new TabStyle.ColorStyle()
                    {
                        isGradient = true,
                        gradientAngle = 90,
                        color1 = Color.FromArgb(186, 186, 186),
                        color2 = Color.FromArgb(160, 160, 160)
                    },
                    topBorderColorStyle = new TabStyle.ColorStyle()
                    {
                        isGradient = false,
                        gradientAngle = 90,
                        color1 = Color.FromArgb(255, 255, 240),
                        color2 = Color.FromArgb(255, 255, 240)
                    },
                    font = new Font("Segoe UI", 9, FontStyle.Italic, GraphicsUnit.Point)
                }
            };
            public TabStyle tabStyle
            {
                get { return _tabStyle; }
                set
                {
                    _tabStyle = value;
                    OnPropertyChanged("tabStyle");
                }
            }

            // Creates the default toolbar for docking across the top of the display.
            public static void PopulateDefaultDockedUIToolbar(DockedUIToolbar defaultToolbar)
            {
                // Changes the toolbar passed in and only appends controls, so calling it twice on
                // the same toolbar leaves duplicate controls; the constructor calls it once on a
                // new toolbar. As a static method it needs no UserInterface instance.
                defaultToolbar.url = Globals.DefaultToolbarItemString;
                defaultToolbar.name = "Main Toolbar";
                // Every default toolbar starts in the AutohideSite show state.
                defaultToolbar.showState = DockedUIElement.ShowState.AutohideSite;


                // The controls in the toolbar
                IndicatorToolbarControl loadingIcon = new IndicatorToolbarControl(IndicatorType.Loading);
                // Both indicators in this toolbar use IndicatorType.Loading. This first one never
                // acts on clicks; it only switches its image between the idle and active states.
                loadingIcon.type = ToolbarControlTypes.Indicator;

                // Idle state - 
                ButtonControlState stopState = loadingIcon.states[ButtonControlStateIndex.Idle];
                // Edits the state object the control already holds at the Idle index instead of
                // creating one, so the indexer must return an existing object. A click action of
                // None, with null label and href, makes this slot display-only.
                stopState.clickAction = ToolbarAction.None;
                // The image paths keep the $$PROGDATA$$ token as literal text; this method does
                // not expand it.
                stopState.image = "$$PROGDATA$$Toolbars/images/notloadingicon.png";
                stopState.label = null;
                stopState.href = null;

                // Active state - Show loading animation during load
                ButtonControlState refreshState = loadingIcon.states[ButtonControlStateIndex.Active1];
                refreshState.clickAction = ToolbarAction.None;
                // The active state uses a GIF, while the idle state uses a PNG.
                refreshState.image = "$$PROGDATA$$Toolbars/images/loadingicon.gif";
                refreshState.label = null;
                refreshState.href = null;

                AddressBarToolbarControl address = new AddressBarToolbarControl();
                // Sets an empty hint.
                address.hint = "";
                // The width of 400 is wrapped in Boolable<double> with false as its first
                // argument; the next line sets its unit to Pixels.
                address.w = new Boolable<double>(false, 400);
                address.wUnitMeasureType = Utils.SizeUnit.UnitType.Pixels;
                address.type = ToolbarControlTypes.AddressBar;

                ButtonToolbarControl backBtn = new ButtonToolbarControl();
                // Plain buttons hold one State object created here, unlike the indicators, which
                // take theirs from the states index. showLabel is false, so the label text is set
                // but not turned on.
                backBtn.type = ToolbarControlTypes.Button;
                backBtn.State = new ButtonControlState();
                backBtn.State.clickAction = ToolbarAction.Back;
                backBtn.State.image = "$$PROGDATA$$Toolbars/images/back.png";
                backBtn.State.showLabel = false;
                backBtn.State.label = "Browse Back";
                backBtn.State.href = null;

                // Built the same way as the back button, with the Forward action and forward.png.
                ButtonToolbarControl fwdBtn = new ButtonToolbarControl();
                fwdBtn.type = ToolbarControlTypes.Button;
                fwdBtn.State = new ButtonControlState();
                fwdBtn.State.clickAction = ToolbarAction.Forward;
                fwdBtn.State.image = "$$PROGDATA$$Toolbars/images/forward.png";
                fwdBtn.State.showLabel = false;
                fwdBtn.State.label = "Browse Forward";
                fwdBtn.State.href = null;

                // Built the same way, with the Home action and home.png.
                ButtonToolbarControl homeBtn = new ButtonToolbarControl();
                homeBtn.type = ToolbarControlTypes.Button;
                homeBtn.State = new ButtonControlState();
                homeBtn.State.clickAction = ToolbarAction.Home;
                homeBtn.State.image = "$$PROGDATA$$Toolbars/images/home.png";
                homeBtn.State.showLabel = false;
                homeBtn.State.label = "Home";
                homeBtn.State.href = null;

                // A second Loading indicator. Here both states react to clicks, so the same slot
                // acts as Refresh while idle and as Stop while active.
                IndicatorToolbarControl refreshIcon = new IndicatorToolbarControl(IndicatorType.Loading);
                refreshIcon.type = ToolbarControlTypes.Indicator;

                // Idle state - 
                ButtonControlState normalState = refreshIcon.states[ButtonControlStateIndex.Idle];
                // The idle state refreshes the page and is labelled Refresh. showLabel is not set
                // on either indicator state, so it keeps whatever value the state object already
                // had.
                normalState.clickAction = ToolbarAction.Refresh;
                normalState.image = "$$PROGDATA$$Toolbars/images/refresh.png";
                normalState.label = "Refresh";
                normalState.href = null;

                // Active state - Show Stop button during load
                ButtonControlState singleSiteRefreshState = refreshIcon.states[ButtonControlStateIndex.Active1];
                // The active state turns the same slot into Stop, using stop.png.
                singleSiteRefreshState.clickAction = ToolbarAction.Stop;
                singleSiteRefreshState.image = "$$PROGDATA$$Toolbars/images/stop.png";
                singleSiteRefreshState.label = "Stop";
                singleSiteRefreshState.href = null;

                // Built like the back, forward and home buttons, with the Logoff action and
                // logoff.png.
                ButtonToolbarControl logoffBtn = new ButtonToolbarControl();
                logoffBtn.type = ToolbarControlTypes.Button;
                logoffBtn.State = new ButtonControlState();
                logoffBtn.State.clickAction = ToolbarAction.Logoff;
                logoffBtn.State.image = "$$PROGDATA$$Toolbars/images/logoff.png";
                logoffBtn.State.showLabel = false;
                logoffBtn.State.label = "Log Off";
                logoffBtn.State.href = null;

                // Controls appear in the order they are added. The start anchor gets the loading
                // indicator and then the address bar. The end anchor gets back, forward, home,
                // refresh/stop and log off, in that order. These calls go through
                // defaultToolbar.toolbarSettings, so that object must already exist on a newly
                // built DockedUIToolbar.
                defaultToolbar.toolbarSettings.anchorStartControls.Add(loadingIcon);
                defaultToolbar.toolbarSettings.anchorStartControls.Add(address);
                defaultToolbar.toolbarSettings.anchorEndControls.Add(backBtn);
                defaultToolbar.toolbarSettings.anchorEndControls.Add(fwdBtn);
                defaultToolbar.toolbarSettings.anchorEndControls.Add(homeBtn);
                defaultToolbar.toolbarSettings.anchorEndControls.Add(refreshIcon);
                defaultToolbar.toolbarSettings.anchorEndControls.Add(logoffBtn);
            }

            /// <summary>
            /// Defaults to Normal.
            /// </summary>
            private PublicLogLevel _publicLogLevel = PublicLogLevel.Normal;
            /// <summary>
            /// Sets the level of detial to show in log window on patron screen.
            /// </summary>
            public PublicLogLevel publicLogLevel
            {
                get { return _publicLogLevel; }
                set
                {
                    _publicLogLevel = value;
                    OnPropertyChanged("publicLogLevel");
                }
            }

            /// <summary>
            /// This flag and showPublicLogOnNotifyClick both default to true.
            /// </summary>
            private bool _hidePublicLogOnEndSess = true;
            public bool hidePublicLogOnEndSess
            {
                get { return _hidePublicLogOnEndSess; }
                set
                {
                    _hidePublicLogOnEndSess = value;
                    OnPropertyChanged("hidePublicLogOnEndSess");
                }
            }

            private bool _showPublicLogOnNotifyClick = true;
            public bool showPublicLogOnNotifyClick
            {
                get { return _showPublicLogOnNotifyClick; }
                set
                {
                    _showPublicLogOnNotifyClick = value;
                    OnPropertyChanged("showPublicLogOnNotifyClick");
                }
            }

            /// <summary>
            /// Created in the constructor and seeded with the default toolbar. Assigning a new
            /// collection replaces the whole list and raises "dockedUIElements". Adding or removing
            /// items changes the existing collection and does not pass through this setter.
            /// </summary>
            private KWObservableCollection<DockedUIElement> _dockedUIElements;
            public KWObservableCollection<DockedUIElement> dockedUIElements
            {
                get { return _dockedUIElements; }
                set
                {
                    _dockedUIElements = value;
                    OnPropertyChanged("dockedUIElements");
                }
            }

            /// <summary>
            /// Created in the constructor; what it allows is defined by KioPopupUrlACL.
            /// </summary>
            private KioPopupUrlACL _popupACL;
            public KioPopupUrlACL popupACL
            {
                get { return _popupACL; }
                set
                {
                    _popupACL = value;
                    OnPropertyChanged("popupACL");
                }
            }

            /// <summary>
            /// Defaults to false.
            /// </summary>
            private bool _hideMouseCursor;
            public bool hideMouseCursor
            {
                get { return _hideMouseCursor; }
                set 
                {
                    _hideMouseCursor = value;
                    OnPropertyChanged("hideMouseCursor");
                }
            }

            /// <summary>
            /// Defaults to false.
            /// </summary>
            private bool _allowSecondaryDisplayInteraction;
            public bool allowSecondaryDisplayInteraction
            {
                get { return _allowSecondaryDisplayInteraction; }
                set {
                    _allowSecondaryDisplayInteraction = value;
                    OnPropertyChanged("allowSecondaryDisplayInteraction");
                }
            }

            /// <summary>
            /// Never null: it starts as an empty string, and the setter stores a null assignment as
            /// an empty string, so readers need no null check. The notification is still raised
            /// after that conversion.
            /// </summary>
            private string _desktopCoverImagePath = "";
            public string desktopCoverImagePath
            {
                get { return _desktopCoverImagePath; }
                set 
                {
                    _desktopCoverImagePath = value ?? "";
                    OnPropertyChanged("desktopCoverImagePath");
                }
            }

            private ImageLayout _desktopCoverImageLayout;
            /// <summary>
            /// StringEnumConverter writes the member name, so ImageLayout.Stretch is stored as
            /// "Stretch" rather than 3. With no initializer, the default is the zero member,
            /// ImageLayout.None.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public ImageLayout desktopCoverImageLayout
            {
                get { return _desktopCoverImageLayout; }
                set
                {
                    _desktopCoverImageLayout = value;
                    OnPropertyChanged("desktopCoverImageLayout");
                }
            }

            /// <summary>
            /// Nullable so that "no colour" can be told apart from every real colour, including
            /// black. It starts null, with HasValue false until a value is assigned.
            /// </summary>
            private Color? _desktopCoverColor = null;
            public Color? desktopCoverColor
            {
                get { return _desktopCoverColor; }
                set
                {
                    _desktopCoverColor = value;
                    OnPropertyChanged("desktopCoverColor");
                }
            }

            /// <summary>
            /// Created eagerly, so a fresh object always has dialog styling ready.
            /// </summary>
            private MessageDialogStyle _messageDialogStyle = new MessageDialogStyle();
            public MessageDialogStyle messageDialogStyle
            {
                get { return _messageDialogStyle; }
                set 
                {
                    _messageDialogStyle = value;
                    OnPropertyChanged("messageDialogStyle");
                }
            }

            /// <summary>
            /// Default dialog look: white title and message text on a 45,45,48 body with a 37,37,38
            /// footer, grey button text and borders, light input boxes with black borders, and
            /// green progress. Fonts are Segoe UI at 15, 10, 8 and 9; the Font(string, float)
            /// constructor takes the size in points.
            /// </summary>
            public class MessageDialogStyle : PropertyNotifyBase
            {
                /// <summary>
                /// Each MessageDialogStyle creates its own Font objects. Assigning a font replaces
                /// only the reference held here.
                /// </summary>
                private Font _titleFont = new Font("Segoe UI", 15);
                public Font titleFont
                {
                    get { return _titleFont; }
                    set
                    {
                        _titleFont = value;
                        OnPropertyChanged("titleFont");
                    }
                }

                private Font _messageFont = new Font("Segoe UI", 10);
                public Font messageFont
                {
                    get { return _messageFont; }
                    set
                    {
                        _messageFont = value;
                        OnPropertyChanged("messageFont");
                    }
                
                }

                private Font _buttonFont = new Font("Segoe UI", 8);
                public Font buttonFont
                {
                    get { return _buttonFont; }
                    set
                    {
                        _buttonFont = value;
                        OnPropertyChanged("buttonFont");
                    }
                }

                private Font _inputFont = new Font("Segoe UI", 9);
                public Font inputFont
                {
                    get { return _inputFont; }
                    set
                    {
                        _inputFont = value;
                        OnPropertyChanged("inputFont");
                    }
                }

                private Color _messageTextColor = Color.White;
                public Color messageTextColor
                {
                    get { return _messageTextColor; }
                    set
                    {
                        _messageTextColor = value;
                        OnPropertyChanged("messageTextColor");
                    }
                }

                private Color _titleTextColor = Color.White;
                public Color titleTextColor
                {
                    get { return _titleTextColor; }
                    set
                    {
                        _titleTextColor = value;
                        OnPropertyChanged("titleTextColor");
                    }
                }

                private Color _buttonTextColor = Color.FromArgb(170, 170, 170);
                public Color buttonTextColor
                {
                    get { return _buttonTextColor; }
                    set
                    {
                        _buttonTextColor = value;
                        OnPropertyChanged("buttonTextColor");
                    }
                }

                private Color _buttonBorderColor = Color.FromArgb(99, 99, 98);
                public Color buttonBorderColor
                {
                    get { return _buttonBorderColor; }
                    set
                    {
                        _buttonBorderColor = value;
                        OnPropertyChanged("buttonBorderColor");
                    }
                }

                private Color _borderColor = Color.FromArgb(150, 150, 150);
                public Color borderColor
                {
                    get { return _borderColor; }
                    set
                    {
                        _borderColor = value;
                        OnPropertyChanged("borderColor");
                    }
                }

                private Color _backgroundColor = Color.FromArgb(45, 45, 48);
                public Color backgroundColor
                {
                    get { return _backgroundColor; }
                    set
                    {
                        _backgroundColor = value;
                        OnPropertyChanged("backgroundColor");
                    }
                }

                private Color _footerBackgroundColor = Color.FromArgb(37, 37, 38);
                public Color footerBackgroundColor
                {
                    get { return _footerBackgroundColor; }
                    set
                    {
                        _footerBackgroundColor = value;
                        OnPropertyChanged("footerBackgroundColor");
                    }
                }

                private Color _inputBackgroundColor = Color.FromArgb(240, 240, 240);
                public Color inputBackgroundColor
                {
                    get { return _inputBackgroundColor; }
                    set
                    {
                        _inputBackgroundColor = value;
                        OnPropertyChanged("inputBackgroundColor");
                    }
                }

                private Color _inputBorderColor = Color.Black;
                public Color inputBorderColor
                {
                    get { return _inputBorderColor; }
                    set
                    {
                        _inputBorderColor = value;
                        OnPropertyChanged("inputBorderColor");
                    }
                }

                private Color _progressColor = Color.Green;
                public Color progressColor
                {
                    get { return _progressColor; }
                    set
                    {
                        _progressColor = value;
                        OnPropertyChanged("progressColor");
                    }
                }

            }

            /// <summary>
            /// Created eagerly, like messageDialogStyle.
            /// </summary>
            private MediaCaptureSettings _mediaCaptureSettings = new MediaCaptureSettings();
            public MediaCaptureSettings mediaCaptureSettings
            {
                get { return _mediaCaptureSettings; }
                set 
                {
                    _mediaCaptureSettings = value;
                    OnPropertyChanged("mediaCaptureSettings");
                }
            }

            public partial class MediaCaptureSettings : PropertyNotifyBase
            {
                public Utils.SizeUnit windowSize
                {
                    get { return _windowSize; }
                    set
                    {
                        _windowSize = value;
                        OnPropertyChanged("windowSize");
                    }
                }

                /// <summary>
                /// This and the other text settings below have no initializers, so they start null.
                /// Each is stored exactly as given.
                /// </summary>
                private string _windowTitle;
                public string windowTitle
                {
                    get { return _windowTitle; }
                    set
                    {
                        _windowTitle = value;
                        OnPropertyChanged("windowTitle");
                    }
                }

                private string _initMsgText;
                public string initMsgText
                {
                    get { return _initMsgText; }
                    set
                    {
                        _initMsgText = value;
                        OnPropertyChanged("initMsgText");
                    }
                }

                private string _captureBtnText;
                public string captureBtnText
                {
                    get { return _captureBtnText; }
                    set
                    {
                        _captureBtnText = value;
                        OnPropertyChanged("captureBtnText");
                    }
                }

                private string _acceptBtnText;
                public string acceptBtnText
                {
                    get { return _acceptBtnText; }
                    set
                    {
                        _acceptBtnText = value;
                        OnPropertyChanged("acceptBtnText");
                    }
                }

                private string _retryBtnText;
                public string retryBtnText
                {
                    get { return _retryBtnText; }
                    set
                    {
                        _retryBtnText = value;
                        OnPropertyChanged("retryBtnText");
                    }
                }

                private string _cancelBtnText;
                public string cancelBtnText
                {
                    get { return _cancelBtnText; }
                    set
                    {
                        _cancelBtnText = value;
                        OnPropertyChanged("cancelBtnText");
                    }
                }

                /// <summary>
                /// Stores the pattern text as given. It is not compiled or checked when set, so an
                /// invalid pattern only shows up when some caller uses it.
                /// </summary>
                private string _defaultDeviceRegex;
                public string defaultDeviceRegex
                {
                    get { return _defaultDeviceRegex; }
                    set
                    {
                        _defaultDeviceRegex = value;
                        OnPropertyChanged("defaultDeviceRegex");
                    }
                }

                /// <summary>
                /// Stored as free text, not checked against any list of allowed values.
                /// </summary>
                private string _facingMode;
                public string facingMode
                {
                    get { return _facingMode; }
                    set
                    {
                        _facingMode = value;
                        OnPropertyChanged("facingMode");
                    }
                }

                private bool _showDeviceSelection;
                public bool showDeviceSelection
                {
                    get { return _showDeviceSelection; }
                    set
                    {
                        _showDeviceSelection = value;
                        OnPropertyChanged("showDeviceSelection");
                    }
                }

                /// <summary>
                /// sourceWidth and sourceHeight both start at 0 and accept any int.
                /// </summary>
                private int _sourceWidth;
                public int sourceWidth
                {
                    get { return _sourceWidth; }
                    set
                    {
                        _sourceWidth = value;
                        OnPropertyChanged("sourceWidth");
                    }
                }

                private int _sourceHeight;
                public int sourceHeight
                {
                    get { return _sourceHeight; }
                    set
                    {
                        _sourceHeight = value;
                        OnPropertyChanged("sourceHeight");
                    }
                }

                /// <summary>
                /// Stored as given; the setter does not check that the text is a valid MIME type.
                /// </summary>
                public string outputFileMimeType
                {
                    get { return _outputFileMimeType; }
                    set
                    {
                        _outputFileMimeType = value;
                        OnPropertyChanged("outputFileMimeType");
                    }
                }
            }

            /// <summary>
            /// Created eagerly, like contextMenuSettings below, so both start non-null.
            /// </summary>
            private DriveBrowserSettings _driveBrowserSettings = new DriveBrowserSettings();
            public DriveBrowserSettings driveBrowserSettings
            {
                get { return _driveBrowserSettings; }
                set
                {
                    _driveBrowserSettings = value;
                    OnPropertyChanged("driveBrowserSettings");
                }
            }

            private ContextMenuSettings _contextMenuSettings = new ContextMenuSettings();
            public ContextMenuSettings contextMenuSettings
            {
                get { return _contextMenuSettings; }
                set
                {
                    _contextMenuSettings = value;
                    OnPropertyChanged("contextMenuSettings");
                }
            }

        }
    }
}
