/*
 * Describes per-session settings: a set of session data kinds, attract display modes and an
 * inactivity mode. KioSessionDataType gives named flag values over a uint, and each nonzero value
 * is a single bit, so they can be combined. SimpleLooper holds slideshow options; its constructor
 * fills in defaults through the property setters, so each of them raises a change notification
 * while the object is built. Slides are a polymorphic list: each subclass constructor sets the
 * type string that identifies it. AttractScreen and the enums pair each choice with a Description
 * text.
 */
using System;
using System.Xml.Schema;
using Newtonsoft.Json;
using System.ComponentModel;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
	internal partial class KioSettings
	{
        public partial class UserSession : PropertyNotifyBase
        {
            /// <summary>
            /// The named values below come from FromBase with fixed bit patterns. Values are
            /// combined and tested by their bits, and None is the empty mask.
            /// </summary>
            public class KioSessionDataType : FauxEnum<uint>
            {
                public KioSessionDataType() : base() { }
                public KioSessionDataType(UInt32 value) : base(value) { }

                /// <summary>
                /// Being all zero, None has no bits, so a mask test against it never finds a match.
                /// </summary>
                public static readonly KioSessionDataType None = FauxEnum<uint>.FromBase<KioSessionDataType>(0x00000000);
                public static readonly KioSessionDataType Cookies = FauxEnum<uint>.FromBase<KioSessionDataType>(0x00000002);
                public static readonly KioSessionDataType SoundVolume = FauxEnum<uint>.FromBase<KioSessionDataType>(0x00000010);
                public static readonly KioSessionDataType PrintQueue = FauxEnum<uint>.FromBase<KioSessionDataType>(0x00000020);
                public static readonly KioSessionDataType KeepSessionCookies = FauxEnum<uint>.FromBase<KioSessionDataType>(0x00000040);
                public static readonly KioSessionDataType KeepSessionCookiesExit = FauxEnum<uint>.FromBase<KioSessionDataType>(0x00000080);
                public static readonly KioSessionDataType Clipboard = FauxEnum<uint>.FromBase<KioSessionDataType>(0x00000100);
                public static readonly KioSessionDataType AuthCreds = FauxEnum<uint>.FromBase<KioSessionDataType>(0x00000200);
            }

            public partial class AttractDisplay : PropertyNotifyBase
            {
                /// <summary>
                /// Disabled comes first and so has the value 0, which is what a field of this enum
                /// holds before anything is assigned.
                /// </summary>
                public enum AttractModes
                {
                    Disabled,
                    SimpleLooper,
                    AttractList
                }

                public class SimpleLooper : PropertyNotifyBase
                {
                    /// <summary>
                    /// The defaults are set through the properties, not the fields. With these
                    /// numbers transitiontime is one tenth of looptime (1500 against 15000). Of the
                    /// transition flags only transitionFade is set true, and the other seven keep
                    /// the bool default of false.
                    /// </summary>
                    public SimpleLooper()
                    {
                        showSettings = false;

                        clock = new Clock();
                        clock.enabled = false;
                        clock.twentyFourHourFormat = false;

                        transition = new Transition();
                        transition.transitionFade = true;

                        looptime = 15000;
                        transitiontime = 1500;
                        preload = 4;

                        loadImagesFromDirectory = true;
                        enableProofOfPlay = false;

                        slides = new KWObservableCollection<Slide>();
                    }

                    private bool _showSettings;
                    private Clock _clock;
                    private Transition _transition;
                    private int _looptime;
                    private int _transitiontime;
                    private int _preload;
                    /// <summary>
                    /// Field initializers run before the constructor body, so both size strings are
                    /// already "contain" when that body runs. The constructor never sets them.
                    /// </summary>
                    private string _defaultimagesize = "contain";
                    private string _defaultvideosize = "contain";
					private bool _loadImagesFromDirectory;
					private bool _enableProofOfPlay;
					private KWObservableCollection<Slide> _slides;

					public bool showSettings { get { return _showSettings; } set { _showSettings = value; OnPropertyChanged("showSettings"); } }
                    public Clock clock { get { return _clock; } set { _clock = value; OnPropertyChanged("clock"); } }
                    public Transition transition { get { return _transition; } set { _transition = value; OnPropertyChanged("transition"); } }
                    public int looptime { get { return _looptime; } set { _looptime = value; OnPropertyChanged("looptime"); } }
                    public int transitiontime { get { return _transitiontime; } set { _transitiontime = value; OnPropertyChanged("transitiontime"); } }
                    public int preload { get { return _preload; } set { _preload = value; OnPropertyChanged("preload"); } }
                    public string defaultimagesize { get { return _defaultimagesize; } set { _defaultimagesize = value; OnPropertyChanged("defaultimagesize"); } }
                    public string defaultvideosize { get { return _defaultvideosize; } set { _defaultvideosize = value; OnPropertyChanged("defaultvideosize"); } }
					public bool loadImagesFromDirectory { get { return _loadImagesFromDirectory; } set { _loadImagesFromDirectory = value; OnPropertyChanged("loadImagesFromDirectory"); } }
					public bool enableProofOfPlay { get { return _enableProofOfPlay; } set { _enableProofOfPlay = value; OnPropertyChanged("enableProofOfPlay"); } }

					public KWObservableCollection<Slide> slides { get { return _slides; } set { _slides = value; OnPropertyChanged("slides"); } }

                    public class Clock : PropertyNotifyBase
                    {
                        private bool _enabled;
                        private bool _twentyFourHourFormat;

                        public bool enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("enabled"); } }
                        public bool twentyFourHourFormat { get { return _twentyFourHourFormat; } set { _twentyFourHourFormat = value; OnPropertyChanged("twentyFourHourFormat"); } }
                    }

                    /// <summary>
                    /// Each of the eight flags is a separate bool with its own notification, so
                    /// nothing here stops more than one from being true at the same time.
                    /// </summary>
                    public class Transition : PropertyNotifyBase
                    {
                        private bool _transitionNone;
                        private bool _transitionFade;
                        private bool _transitionSpinFade;
                        private bool _transitionZoom;
                        private bool _transitionSlideTop;
                        private bool _transitionSlideBottom;
                        private bool _transitionSlideLeft;
                        private bool _transitionSlideRight;

                        public bool transitionNone { get { return _transitionNone; } set { _transitionNone = value; OnPropertyChanged("transitionNone"); } }
                        public bool transitionFade { get { return _transitionFade; } set { _transitionFade = value; OnPropertyChanged("transitionFade"); } }
                        public bool transitionSpinFade { get { return _transitionSpinFade; } set { _transitionSpinFade = value; OnPropertyChanged("transitionSpinFade"); } }
                        public bool transitionZoom { get { return _transitionZoom; } set { _transitionZoom = value; OnPropertyChanged("transitionZoom"); } }
                        public bool transitionSlideTop { get { return _transitionSlideTop; } set { _transitionSlideTop = value; OnPropertyChanged("transitionSlideTop"); } }
                        public bool transitionSlideBottom { get { return _transitionSlideBottom; } set { _transitionSlideBottom = value; OnPropertyChanged("transitionSlideBottom"); } }
                        public bool transitionSlideLeft { get { return _transitionSlideLeft; } set { _transitionSlideLeft = value; OnPropertyChanged("transitionSlideLeft"); } }
                        public bool transitionSlideRight { get { return _transitionSlideRight; } set { _transitionSlideRight = value; OnPropertyChanged("transitionSlideRight"); } }
                    }

                    /// <summary>
                    /// The type string is the only marker of the slide kind: each nested subclass
                    /// sets it in its constructor through the notifying setter. customlooptime
                    /// stays 0 unless it is set.
                    /// </summary>
                    public abstract class Slide : PropertyNotifyBase
                    {
                        private string _type;
                        private string _url;
                        private int _customlooptime;

                        public string type { get { return _type; } set { _type = value; OnPropertyChanged("type"); } }
                        public string url { get { return _url; } set { _url = value; OnPropertyChanged("url"); } }
                        public int customlooptime { get { return _customlooptime; } set { _customlooptime = value; OnPropertyChanged("customlooptime"); } }

						public class Image : Slide
						{
							/// <summary>
							/// size and caption are public fields, not properties, so assigning
							/// them raises no change notification, unlike type, url and
							/// customlooptime.
							/// </summary>
							public string size;
							public string caption;

							public Image()
							{
								this.type = "image";
							}
						}

						public class Video : Slide
						{
							/// <summary>
							/// Same as in Image: these are plain fields and raise no notification
							/// when assigned.
							/// </summary>
							public string size;
							public string videoType;

							public Video()
							{
								this.type = "video";
							}
						}

						/// <summary>
						/// Adds no members of its own. It differs from the base class only by
						/// setting type to "url".
						/// </summary>
						public class URL : Slide
                        {
                            public URL()
                            {
                                this.type = "url";
                            }
                        }
                    }
                }

                public partial class AttractScreen : PropertyNotifyBase
                {
                    /// <summary>
                    /// Each member has a DescriptionAttribute, so text such as "Return to Start
                    /// Page" can be read by reflection for display. The enum values themselves stay
                    /// the plain member names.
                    /// </summary>
                    public enum ExitActions
                    {
                        [Description("Return to Start Page")]
                        ReturnToStartPage,
                        [Description("Stay on This Page")]
                        StayOnThisPage,
                        [Description("Ignore")]
                        Ignore
                    }

                    /// <summary>
                    /// Each setter stores the value and raises a notification under the property's
                    /// own name.
                    /// </summary>
                    public ExitActions exitAction { get { return _exitAction; } set { _exitAction = value; OnPropertyChanged("exitAction"); } }
                    public String url { get { return _url; } set { _url = value; OnPropertyChanged("url"); } }
                }
            }
            /// <summary>
            /// Disabled is the first member, so it is the value 0 and the default. The other two
            /// members carry Description text for display.
            /// </summary>
            public enum InactivityModes
            {
                Disabled,
                [Description("Use Inactivity Timer")]
                UseTimer,
                [Description("Use User Presence Device")]
                UseDevice
            }
        }
    }
}
