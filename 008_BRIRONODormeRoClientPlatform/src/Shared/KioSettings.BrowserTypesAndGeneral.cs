/*
 * Holds the settings objects for the kiosk browser, for general application options and for user
 * sessions. Each derives from PropertyNotifyBase, and every property setter raises a change
 * notification. Download rules compile their MIME type pattern into a case-insensitive regex in
 * Init, and IsMimeTypeMatch needs that regex, which EnsureDefaultsListed calls on every existing
 * rule. The geolocation mode picks one of two paths: a JavaScript snippet that replaces
 * navigator.geolocation with a fixed position, or API credentials pushed into process environment
 * variables. Session settings keep the derived ScreenCount and additionalAttractDisplays
 * notifications current by moving CollectionChanged handlers whenever their collections are
 * replaced.
 */
using BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters;
using BRIRONO.DormeRo.Client.Platform.Shared.Scheduling;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
  partial class KioSettings : PropertyNotifyBase
  {
    public partial class Browser : PropertyNotifyBase
    {
      public enum PopupModes
      {
        [Description("Disabled")]
        Disabled = 0,
        [Description("Use Popups and Tabs")]
        Normal,
        [Description("Always Open in New Tab")]
        ForceTabs,
        [Description("Always Open in New Window")]
        ForcePopups,
      }

      public partial class DownloadManager : PropertyNotifyBase
      {
        
        /// <summary>
        /// Seeds the two system rules for a new manager: PDF content opens in the browser, and
        /// octet streams get their type re-derived from the file name. These rules are added
        /// without Init, so their regex is not built until Init on the manager runs.
        /// </summary>
        public DownloadManager()
        {
          rules.Add(new DownloadRule
                    {
                      name = "PDF Document",
                      action = DownloadRule.Action.KioWareBrowserOpen,
                      mimeType = @"^application/(x-)?pdf$",
                      mimeTypeIsRegex = true,
                      isSystemRule = true
                    });
          rules.Add(new DownloadRule
                    {
                      name = "Octet Stream",
                      action = DownloadRule.Action.MimeTypeFromName,
                      mimeType = "application/octet-stream",
                      mimeTypeIsRegex = false,
                      isSystemRule = true
                    });
        }

        /// <summary>
        /// Ensures both system defaults exist in a loaded rule list, and supplies the extension
        /// override table if it is missing. Every existing rule must already have had Init called,
        /// because the scan calls IsMimeTypeMatch. A rule counts as covering a type when its
        /// pattern matches that type, whatever its name. For example, a lone user rule with regex
        /// .* matches application/pdf, so no PDF rule is added; because of the else-if, that rule
        /// is never tested against octet-stream, so the default Octet Stream rule is still
        /// appended.
        /// </summary>
        public void EnsureDefaultsListed()
        {
          // A null list is replaced by an empty one so the scan below can run and the defaults can
          // be added.
          if (rules == null)
          {
            rules = new KWObservableCollection<DownloadRule>();
          }

          var foundPdf = false;
          var foundOctStream = false;

          foreach(var r in rules)
          {
            if(r.IsMimeTypeMatch("application/pdf"))
            {
              foundPdf = true;
            }
            else if(r.IsMimeTypeMatch("application/octet-stream"))
            {
              foundOctStream = true;
            }
          }

          // Defaults added here get Init called at once, so they can be matched immediately,
          // unlike the ones added by the constructor.
          if (!foundPdf)
          {
            rules.Add(new DownloadRule
            {
              name = "PDF Document",
              action = DownloadRule.Action.KioWareBrowserOpen,
              mimeType = @"^application/(x-)?pdf$",
              mimeTypeIsRegex = true,
              isSystemRule = true
            }.Init());
          }
          if(!foundOctStream)
          {
            rules.Add(new DownloadRule
            {
              name = "Octet Stream",
              action = DownloadRule.Action.MimeTypeFromName,
              mimeType = "application/octet-stream",
              mimeTypeIsRegex = false,
              isSystemRule = true
            }.Init());
          }


          // Only a missing table receives the exe entry. An existing table, even an empty one, is
          // left as it is, so entries already configured are kept.
          if (mimeFromExtOverrides == null)
          {
            mimeFromExtOverrides = new KWObservableDictionaryIgnoreCase<string>();
            mimeFromExtOverrides["exe"] = "application/exe";
          }
        }


        /// <summary>
        /// Builds the compiled regex of every rule. It must run after rules are loaded or replaced
        /// and before any matching. A null rules list makes the foreach throw; EnsureDefaultsListed
        /// replaces null with an empty list.
        /// </summary>
        public void Init()
        {
          foreach (var rule in rules)
          {
            rule.Init();
          }
        }


        /// <summary>
        /// One download handling rule: a MIME type pattern, the action taken when a download's type
        /// matches it, and options for the GUI and the save location.
        /// </summary>
        public class DownloadRule : PropertyNotifyBase
        {
          public enum ShowGuiTiming
          {
            Delayed,
            Immediately,
            Never,
          }

          public enum Action
          {
            /// <summary>
            /// Use default action found in Registry
            /// </summary>
            [Description("Open with Default System Program")]
            Open = 0,

            /// <summary>
            /// Cancel Download
            /// </summary>
            [Description("Block the Download")]
            Block,

            /// <summary>
            /// Open in KioWare Browser content window
            /// </summary>
            [Description("Open in KioWare Browser")]
            KioWareBrowserOpen,

            /// <summary>
            /// Just download
            /// </summary>
            [Description("Just Download")]
            Download,

            /// <summary>
            /// The action used by the default octet-stream rule.
            /// </summary>
            [Description("Re-evaluate Mime Type from Filename")]
            MimeTypeFromName,
          }

          /// <summary>
          /// With Ignore handling, a false value is left out of the written JSON, so only rules
          /// flagged as system rules carry this field.
          /// </summary>
          [DefaultValue(false)]
          [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
          public bool isSystemRule
          {
            get { return _isSystemRule; }
            set { _isSystemRule = value; OnPropertyChanged(); }
          }
          private bool _isSystemRule;

          public string name
          {
            get { return _name; }
            set { _name = value; OnPropertyChanged(); }
          }
          private string _name;

          public Action action
          {
            get { return _action; }
            set { _action = value; OnPropertyChanged(); }
          }
          private Action _action;

          /// <summary>
          /// Built only by Init from mimeType and mimeTypeIsRegex. Changing either property later
          /// does not rebuild it until Init runs again.
          /// </summary>
          private Regex _regexMimeType;

          public string mimeType
          {
            get { return _mimeType; }
            set { _mimeType = value; OnPropertyChanged(); }
          }
          private string _mimeType;

          public bool mimeTypeIsRegex
          {
            get { return _mimeTypeIsRegex; }
            set { _mimeTypeIsRegex = value; OnPropertyChanged(); }
          }
          private bool _mimeTypeIsRegex;

          public ShowGuiTiming showGuiTiming
          {
            get { return _showGuiTiming; }
            set { _showGuiTiming = value; OnPropertyChanged(); }
          }
          private ShowGuiTiming _showGuiTiming;

          public bool showPickLocation
          {
            get { return _showPickLocation; }
            set { _showPickLocation = value; OnPropertyChanged(); }
          }
          private bool _showPickLocation;


          /// <summary>
          /// Normalizes mimeType, compiles the matcher and returns this, so it can be chained after
          /// an object initializer. A null or empty pattern becomes the regex ^$, which matches
          /// only an empty type string. Both normalizing assignments go through the setters, so
          /// they raise change notifications.
          /// </summary>
          public DownloadRule Init()
          {
            if (mimeType == null)
            {
              mimeType = string.Empty;
            }

            if (mimeType.Length == 0)
            {
              mimeTypeIsRegex = true;
              mimeType = @"^$";
            }

            // Literal patterns are escaped and anchored, so application/octet-stream matches
            // exactly that text in any letter case, but not application/octet-streamx. Regex
            // patterns are used as written and must supply their own anchors, as the PDF default
            // ^application/(x-)?pdf$ does.
            _regexMimeType = new Regex(mimeTypeIsRegex ? mimeType : "^" + Regex.Escape(mimeType) + "$",
                                       RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            return this;
          }


          /// <summary>
          /// Copies every serialized setting but not the compiled regex, so the copy needs Init
          /// before IsMimeTypeMatch is called on it.
          /// </summary>
          public DownloadRule Clone()
          {
            return new DownloadRule
                   {
                     isSystemRule = isSystemRule,
                     action = action,
                     mimeType = mimeType,
                     mimeTypeIsRegex = mimeTypeIsRegex,
                     showPickLocation = showPickLocation,
                     name = name,
                     showGuiTiming = showGuiTiming
                   };
          }


          /// <summary>
          /// Requires Init to have run on this rule; until then the regex field is unassigned.
          /// </summary>
          public bool IsMimeTypeMatch(string v)
          {
            return _regexMimeType.IsMatch(v);
          }
        }

        /// <summary>
        /// Assigning a new list does not initialize its rules; call Init afterwards before any
        /// matching.
        /// </summary>
        public KWObservableCollection<DownloadRule> rules
        {
          get { return _rules; }
          set { _rules = value; OnPropertyChanged(); }
        }
        private KWObservableCollection<DownloadRule> _rules = new KWObservableCollection<DownloadRule>();

        [AllowNullProperty]
        public KWObservableDictionaryIgnoreCase<string> mimeFromExtOverrides
        {
          get { return _mimeFromExtOverrides; }
          set { _mimeFromExtOverrides = value; OnPropertyChanged(); }
        }

        public bool enableLogging
        {
          get { return _enableLogging; }
          set { _enableLogging = value; OnPropertyChanged(); }
        }
      }


      /// <summary>
      /// Chooses how page geolocation requests are answered: not at all, with a fixed injected
      /// position, or through Google credentials placed in the environment.
      /// </summary>
      public class GeoLocation : PropertyNotifyBase
      {
        public enum GeoLocationMode
        {
          Disabled = 0,
          [Description("Fixed Location")]
          Static,
          [Description("Google Maps API")]
          GoogleAPI,
        }

        public class Position : PropertyNotifyBase
        {
          public double latitude
          {
            get { return _latitude; }
            set { _latitude = value; OnPropertyChanged(); }
          }
          private double _latitude;

          public double longitude
          {
            get { return _longitude; }
            set { _longitude = value; OnPropertyChanged(); }
          }
          private double _longitude;

          public double accuracy
          {
            get { return _accuracy; }
            set { _accuracy = value; OnPropertyChanged(); }
          }
          private double _accuracy;

          /// <summary>
          /// When altitude.Bool is false, the generated script passes null in place of the number;
          /// the same holds for altitudeAccuracy.
          /// </summary>
          public Boolable<double> altitude
          {
            get { return _altitude; }
            set { _altitude = value; OnPropertyChanged(); }
          }
          private Boolable<double> _altitude = (Boolable<double>)0;

          public Boolable<double> altitudeAccuracy
          {
            get { return _altitudeAccuracy; }
            set { _altitudeAccuracy = value; OnPropertyChanged(); }
          }
          private Boolable<double> _altitudeAccuracy = (Boolable<double>)0;

          /// <summary>
          /// Cached script text. The OnPropertyChanged override clears it whenever any property of
          /// this position changes.
          /// </summary>
          private string _jsPrototype;


          /// <summary>
          /// Builds the script, or returns it from the cache. The script defines coordinate and
          /// position constructors and redefines navigator.geolocation with a getter that returns a
          /// new object on each access. getCurrentPosition calls the success callback after a 1 ms
          /// timeout with the stored values and never calls the error callback. watchPosition
          /// reports once and returns id 0, and clearWatch does nothing.
          /// </summary>
          public string ToJSPrototype()
          {
            if (_jsPrototype != null)
            {
              return _jsPrototype;
            }

            var sb = new StringBuilder(1024);

            sb.Append("window._KioGeoCoord=function(lat,lng,acc,alt,altAcc){" +
                          "this.latitude=lat;" +
                          "this.longitude=lng;" +
                          "this.accuracy=acc;" +
                          "this.altitude=alt;" +
                          "this.altitudeAccuracy=altAcc;" +
                          "this.heading=this.speed=null" +
                      "};");
            sb.Append("window._KioGeoPos=function(lat,lng,acc,alt,altAcc){" +
                          "this.coords=new _KioGeoCoord(lat,lng,acc,alt,altAcc);" +
                          "this.timestamp=new Date().getTime()" +
                      "};");
            // Numbers are formatted with the invariant culture so the decimal separator is always
            // a dot. Under a culture that uses commas, 47.6 would become 47,6 and split into two
            // script arguments.
            sb.Append("navigator.__defineGetter__('geolocation',function(){return new function()" + 
                      "{this.getCurrentPosition=function(pc,ec,op)" +
                        "{setTimeout(function(){pc(new _KioGeoPos(" + 
                            latitude.ToString(CultureInfo.InvariantCulture) + "," + 
                            longitude.ToString(CultureInfo.InvariantCulture) + "," + 
                            accuracy.ToString(CultureInfo.InvariantCulture) + "," + 
                            (altitude.Bool ? altitude.Value.ToString(CultureInfo.InvariantCulture) : "null") + "," + 
                            (altitudeAccuracy.Bool ? altitudeAccuracy.Value.ToString(CultureInfo.InvariantCulture) : "null") + "))},1)};" +
                      "this.watchPosition=function(pc,ec,op)" +
                        "{this.getCurrentPosition(pc,ec,op);return 0};" +
                      "this.clearWatch=function(id){" +
                    "};}});");

            _jsPrototype = sb.ToString();
            return _jsPrototype;
          }
          /// <summary>
          /// Every setter of this class calls here, so any coordinate change drops the cached
          /// script before listeners are notified.
          /// </summary>
          protected override void OnPropertyChanged([CallerMemberName]string propertyName = null)
          {
            _jsPrototype = null;
            base.OnPropertyChanged(propertyName);
          }
        }


        /// <summary>
        /// Credentials that SetupEnvironment copies into process environment variables.
        /// </summary>
        public class GoogleAPI : PropertyNotifyBase
        {
          public string apiKey
          {
            get { return _apiKey; }
            set { _apiKey = value; OnPropertyChanged(); }
          }
          private string _apiKey = "";

          public string defaultClientSecret
          {
            get { return _defaultClientSecret; }
            set { _defaultClientSecret = value; OnPropertyChanged(); }
          }
          private string _defaultClientSecret = "";

          public string defaultClientId
          {
            get { return _defaultClientId; }
            set { _defaultClientId = value; OnPropertyChanged(); }
          }
          private string _defaultClientId = "";



          /// <summary>
          /// Sets each variable only for a non-empty value, so an emptied field leaves any value
          /// already present in the process environment unchanged. The change applies to this
          /// process and to processes it starts afterwards.
          /// </summary>
          public void SetupEnvironment()
          {
            if (!string.IsNullOrEmpty(apiKey)) { Environment.SetEnvironmentVariable("GOOGLE_API_KEY", apiKey); }
            if (!string.IsNullOrEmpty(defaultClientSecret)) { Environment.SetEnvironmentVariable("GOOGLE_DEFAULT_CLIENT_SECRET", defaultClientSecret); }
            if (!string.IsNullOrEmpty(defaultClientId)) { Environment.SetEnvironmentVariable("GOOGLE_DEFAULT_CLIENT_ID", defaultClientId); }
          }
        }


        public GeoLocationMode mode
        {
          get { return _mode; }
          set { _mode = value; OnPropertyChanged(); }
        }
        private GeoLocationMode _mode;

        /// <summary>
        /// Serialized through JSONEncryptedObjectConverter instead of as plain nested properties.
        /// </summary>
        [JsonConverter(typeof(JSONEncryptedObjectConverter))]
        public GoogleAPI googleApiKey
        {
          get { return _googleApiKey; }
          set { _googleApiKey = value; OnPropertyChanged(); }
        }
        private GoogleAPI _googleApiKey = new GoogleAPI();

        public Position staticLocation
        {
          get { return _staticLocation; }
          set { _staticLocation = value; OnPropertyChanged(); }
        }
        private Position _staticLocation = new Position();




        /// <summary>
        /// Appends the static position script only in Static mode; in Disabled or GoogleAPI mode
        /// the builder is left unchanged.
        /// </summary>
        public void ToJSPrototype(StringBuilder sb)
        {
          if(mode == GeoLocationMode.Static)
          {
            sb.Append(staticLocation.ToJSPrototype());
          }
        }

        /// <summary>
        /// Only GoogleAPI mode writes credentials; the other modes leave the environment untouched.
        /// </summary>
        public void SetupEnvironment()
        {
          if(mode == GeoLocationMode.GoogleAPI)
          {
            googleApiKey.SetupEnvironment();
          }
        }
      }
    }



    /// <summary>
    /// Application-wide options: remote settings, request behaviour, scheduled tasks, render
    /// process timeouts, allowed power options and processes to start automatically.
    /// </summary>
    public class General : PropertyNotifyBase
    {
      /// <summary>
      /// Values combine as bit flags: ScreenSleep | MachineSleep is 3, and None, which is 0,
      /// contains neither.
      /// </summary>
      [Flags]
      public enum WindowsPowerOptions
      {
        None = 0,
        ScreenSleep = 0x1,
        MachineSleep = 0x2,
      }

      /// <summary>
      /// Remote settings start disabled, with a 15 minute interval and no URL.
      /// </summary>
      public bool remoteSettingsEnabled
      {
        get { return _remoteSettingsEnabled; }
        set { _remoteSettingsEnabled = value; OnPropertyChanged(); }
      }
      private bool _remoteSettingsEnabled = false;

      public TimeSpan remoteSettingsPollTs
      {
        get { return _remoteSettingsPollTs; }
        set { _remoteSettingsPollTs = value; OnPropertyChanged(); }
      }
      private TimeSpan _remoteSettingsPollTs = TimeSpan.FromMinutes(15);

      public string remoteSettingsUrl
      {
        get { return _remoteSettingsUrl; }
        set { _remoteSettingsUrl = value; OnPropertyChanged(); }
      }
      private string _remoteSettingsUrl = null;

      public bool send100ContinueBeforeDotNetRequests
      {
        get { return _send100ContinueBeforeDotNetRequests; }
        set { _send100ContinueBeforeDotNetRequests = value; OnPropertyChanged(); }
      }
      private bool _send100ContinueBeforeDotNetRequests = false;

      public KWObservableCollection<ScheduledTask> ScheduledTasks { get { return _scheduledTasks; } set { _scheduledTasks = value; OnPropertyChanged(); } }
      KWObservableCollection<ScheduledTask> _scheduledTasks = new KWObservableCollection<ScheduledTask>();


      /// <summary>
      /// Three millisecond timeouts, each 0 unless configured, since no initializer sets them.
      /// </summary>
      public class RenderProcOptions : PropertyNotifyBase
      {
        public int initReadTimeoutMs
        {
          get { return _initReadTimeoutMs; }
          set { _initReadTimeoutMs = value; OnPropertyChanged(); }
        }
        private int _initReadTimeoutMs;

        public int readWriteTimeoutMs
        {
          get { return _readWriteTimeoutMs; }
          set { _readWriteTimeoutMs = value; OnPropertyChanged(); }
        }
        private int _readWriteTimeoutMs;

        public int replyTimeoutMs
        {
          get { return _replyTimeoutMs; }
          set { _replyTimeoutMs = value; OnPropertyChanged(); }
        }
        private int _replyTimeoutMs;
      }


      public RenderProcOptions renderProcOptions
      {
        get { return _renderProcOptions; }
        set { _renderProcOptions = value; OnPropertyChanged(); }
      }
      RenderProcOptions _renderProcOptions = new RenderProcOptions();


      /// <summary>
      /// A process entry: executable path, argument string, working directory and priority class.
      /// </summary>
      public class AutoStartProcess : PropertyNotifyBase
      {
        public string path
        {
          get { return _path; }
          set { _path = value; OnPropertyChanged(); }
        }
        string _path;

        public string parameters
        {
          get { return _parameters; }
          set { _parameters = value; OnPropertyChanged(); }
        }
        string _parameters;

        public string workingDirectory
        {
          get { return _workingDirectory; }
          set { _workingDirectory = value; OnPropertyChanged(); }
        }
        string _workingDirectory;

        /// <summary>
        /// IgnoreAndPopulate leaves Normal out when writing and fills in Normal when the property
        /// is absent on reading, matching the field initializer.
        /// </summary>
        [DefaultValue(ProcessPriorityClass.Normal)]
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter),
                      DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public ProcessPriorityClass processPriority 
        {
          get { return _processPriority; }
          set { _processPriority = value; OnPropertyChanged(); }
        }
        ProcessPriorityClass _processPriority = ProcessPriorityClass.Normal;
      }

      public WindowsPowerOptions allowedPowerOptions
      {
        get { return _allowedPowerOptions; }
        set { _allowedPowerOptions = value; OnPropertyChanged(); }
      }
      WindowsPowerOptions _allowedPowerOptions = WindowsPowerOptions.None;

      public KWObservableCollection<AutoStartProcess> autoStartProcs { get { return _autoStartProcs; } set { _autoStartProcs = value; OnPropertyChanged(); } }
      KWObservableCollection<AutoStartProcess> _autoStartProcs = new KWObservableCollection<AutoStartProcess>();

    }




    public partial class UserSession : PropertyNotifyBase
    {

      /// <summary>
      /// Inactivity warning options: disabled by default, a 10 second duration, and a default
      /// message that its \r\n breaks split into four lines.
      /// </summary>
      public class InactivityWarning : PropertyNotifyBase
      {
        public bool enabled
        {
          get { return _enabled; }
          set { _enabled = value; OnPropertyChanged(); }
        }
        private bool _enabled;

        public TimeSpan duration
        {
          get { return _duration; }
          set { _duration = value; OnPropertyChanged(); }
        }
        private TimeSpan _duration = TimeSpan.FromSeconds(10);

        public string message
        {
          get { return _message; }
          set { _message = value; OnPropertyChanged(); }
        }
        private string _message = "Your session is about to end.\r\nTouch the screen or move the\r\nmouse to prevent your session\r\nfrom ending.";

        public bool showButtons
        {
          get { return _showButtons; }
          set { _showButtons = value; OnPropertyChanged(); }
        }
        private bool _showButtons;
      }

      /// <summary>
      /// A timeout in seconds, 8 by default, paired with a URL pattern. Init builds the matcher
      /// that IsMatch uses.
      /// </summary>
      public class CustomTimeout : PropertyNotifyBase
      {
        private Regex _regexUrl;

        public int timeoutSec
        {
          get { return _timeoutSec; }
          set { _timeoutSec = value; OnPropertyChanged(); }
        }
        private int _timeoutSec = 8;

        public string url
        {
          get { return _url; }
          set { _url = value; OnPropertyChanged(); }
        }
        private string _url;

        public bool isRegex
        {
          get { return _isRegex; }
          set { _isRegex = value; OnPropertyChanged(); }
        }
        private bool _isRegex;

        /// <summary>
        /// Normalizes like DownloadRule.Init: a null or empty URL becomes ^$. A literal URL,
        /// however, is escaped without anchors, so it matches anywhere in the tested text. For
        /// example, the literal /kiosk/help also matches /kiosk/help/page2.
        /// </summary>
        public void Init()
        {
          if (url == null)
          {
            url = string.Empty;
          }

          if(url.Length == 0)
          {
            isRegex = true;
            url = @"^$";
          }

          _regexUrl = new Regex(isRegex ? url : Regex.Escape(url),
                                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        }

        /// <summary>
        /// Requires Init to have run; until then the regex field is unassigned.
        /// </summary>
        public bool IsMatch(string v)
        {
          return _regexUrl.IsMatch(v);
        }
      }

      public partial class AttractDisplay : PropertyNotifyBase
      {
        public string startPage
        {
          get { return _startPage; }
          set { _startPage = value; OnPropertyChanged(); }
        }
        private string _startPage;

        /// <summary>
        /// Defaults to the shared 15 second constant, the same value a screen gets when its custom
        /// timer is switched on.
        /// </summary>
        public int attractLoopSec
        {
          get { return _attractLoopSec; }
          set { _attractLoopSec = value; OnPropertyChanged(); }
        }
        private int _attractLoopSec = DEFAULT_ATTRACT_PAGE_TIMER_SEC;

        public bool keepAttractPlace
        {
          get { return _keepAttractPlace; }
          set { _keepAttractPlace = value; OnPropertyChanged(); }
        }
        private bool _keepAttractPlace;

        public double opticZoom
        {
          get { return _opticZoom; }
          set { _opticZoom = value; OnPropertyChanged(); }
        }
        private double _opticZoom = 100;

        /// <summary>
        /// Holds 100, but starts with its flag false, while opticZoom itself defaults to 100.
        /// </summary>
        public Boolable<double> attractOpticZoom
        {
          get { return _attractOpticZoom; }
          set { _attractOpticZoom = value; OnPropertyChanged(); }
        }
        private Boolable<double> _attractOpticZoom = new Boolable<double>(false, 100);


        /// <summary>
        /// Moving the CollectionChanged handler from the old collection to the new one ties
        /// ScreenCount notifications to whichever collection is current. Assigning the same
        /// instance skips the rewiring, so the handler is not attached twice, but both
        /// notifications still fire. The initial collection from the field initializer does not
        /// pass through this setter, so no handler is attached to it.
        /// </summary>
        public KWObservableCollection<AttractScreen> attractScreens
        {
          get { return _attractScreens; }
          set
          {
            if (_attractScreens != value)
            {
              if (_attractScreens != null)
              {
                _attractScreens.CollectionChanged -= attractScreens_CollectionChanged;
              }
              if (value != null)
              {
                value.CollectionChanged += attractScreens_CollectionChanged;
              }
            }
            _attractScreens = value;
            OnPropertyChanged();
            OnPropertyChanged("ScreenCount");
          }
        }
        /// <summary>
        /// Reads attractScreens directly, so it needs that collection to be non-null.
        /// </summary>
        [JsonIgnore]
        public int ScreenCount { get { return attractScreens.Count; } }

        private void attractScreens_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
          OnPropertyChanged("ScreenCount");
        }

        private KWObservableCollection<AttractScreen> _attractScreens = new KWObservableCollection<AttractScreen>();

        public AttractModes attractMode
        {
          get { return _attractMode; }
          set { _attractMode = value; OnPropertyChanged(); }
        }
        private AttractModes _attractMode;
        /// <summary>
        /// Integer view of attractMode. Setting it raises attractMode's notification through that
        /// setter, then its own.
        /// </summary>
        [JsonIgnore]
        public int attractModeValue { get { return (int)attractMode; } set { attractMode = (AttractModes)value; OnPropertyChanged(); } }



        public string contextId
        {
          get { return _contextId; }
          set { _contextId = value; OnPropertyChanged(); }
        }
        private string _contextId;

        public SimpleLooper simpleLooper
        {
          get { return _simpleLooper; }
          set { _simpleLooper = value; OnPropertyChanged(); }
        }
        private SimpleLooper _simpleLooper = new SimpleLooper();




        public partial class AttractScreen : PropertyNotifyBase
        {
          /// <summary>
          /// Derived from overrideSec instead of stored: true means overrideSec is above 0. Setting
          /// false resets overrideSec to 0. Setting true keeps an existing custom value, so 30
          /// stays 30, and otherwise starts at 15 seconds.
          /// </summary>
          [JsonIgnore]
          public bool UseCustomTimer
          {
            get { return overrideSec > 0; }
            set
            {
              if (!value) { overrideSec = 0; }
              else if (!UseCustomTimer) { overrideSec = DEFAULT_ATTRACT_PAGE_TIMER_SEC; }
              OnPropertyChanged();
            }
          }
          

          /// <summary>
          /// Also raises UseCustomTimer, because that value is computed from this one.
          /// </summary>
          public int overrideSec
          {
            get { return _overrideSec; }
            set { _overrideSec = value; OnPropertyChanged("UseCustomTimer"); OnPropertyChanged(); }
          }
          private int _overrideSec = 0;

          private ExitActions _exitAction;

          private string _url;
        }
      }

      /// <summary>
      /// Shared by AttractDisplay's loop default and AttractScreen's starting custom timer.
      /// </summary>
      private const int DEFAULT_ATTRACT_PAGE_TIMER_SEC = 15;

      public InactivityModes inactivityMode
      {
        get { return _inactivityMode; }
        set { _inactivityMode = value; OnPropertyChanged(); }
      }
      private InactivityModes _inactivityMode;

      public int inactivityTimerSec
      {
        get { return _inactivityTimerSec; }
        set { _inactivityTimerSec = value; OnPropertyChanged(); }
      }
      private int _inactivityTimerSec = 120;


      public Devices.SecurityDevice SecurityDevice
      {
        get { return _securityDevice; }
        set { _securityDevice = value; OnPropertyChanged(); }
      }
      Devices.SecurityDevice _securityDevice = new Devices.SecurityDevice();

      public InactivityWarning inactivityWarning
      {
        get { return _inactivityWarning; }
        set { _inactivityWarning = value; OnPropertyChanged(); }
      }
      InactivityWarning _inactivityWarning = new InactivityWarning();

      public KWObservableCollection<CustomTimeout> customTimeouts
      {
        get { return _customTimeouts; }
        set { _customTimeouts = value; OnPropertyChanged(); }
      }
      KWObservableCollection<CustomTimeout> _customTimeouts = new KWObservableCollection<CustomTimeout>();


      /// <summary>
      /// Same rewiring as attractScreens: the handler follows the current list, so
      /// additionalAttractDisplays listeners hear about additions and removals in it.
      /// </summary>
      public KWObservableCollection<AttractDisplay> attractDisplays
      {
        get { return _attractDisplays; }
        set
        {
          if (_attractDisplays != value)
          {
            if (_attractDisplays != null)
            {
              _attractDisplays.CollectionChanged -= attractDisplays_CollectionChanged;
            }
            if (value != null)
            {
              value.CollectionChanged += attractDisplays_CollectionChanged;
            }
          }
          _attractDisplays = value;
          OnPropertyChanged();
          OnPropertyChanged("additionalAttractDisplays");
        }
      }

      private void attractDisplays_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
        OnPropertyChanged("additionalAttractDisplays");
      }

      /// <summary>
      /// Built anew on each read, so edits to the returned collection do not reach attractDisplays.
      /// Every entry equal to MainDisplay is excluded.
      /// </summary>
      [JsonIgnore]
      public KWObservableCollection<AttractDisplay> additionalAttractDisplays
      {
        get
        {
          return new KWObservableCollection<AttractDisplay>(_attractDisplays.Where((x) => x != MainDisplay));
        }
      }

      /// <summary>
      /// Always the first entry, so it requires attractDisplays to hold at least one display; the
      /// constructor supplies one.
      /// </summary>
      [JsonIgnore]
      public AttractDisplay MainDisplay
      {
        get
        {
          return attractDisplays[0];
        }
      }
      /// <summary>
      /// Has no initializer; the constructor assigns it through the setter so the CollectionChanged
      /// handler is attached.
      /// </summary>
      KWObservableCollection<AttractDisplay> _attractDisplays;


      public KioSessionDataType clearSessionDataTypes
      {
        get { return _clearSessionDataTypes; }
        set { _clearSessionDataTypes = value; OnPropertyChanged(); }
      }
      KioSessionDataType _clearSessionDataTypes;


      public bool privateBrowsingMode
      {
        get { return _privateBrowsingMode; }
        set { _privateBrowsingMode = value; OnPropertyChanged(); }
      }
      bool _privateBrowsingMode;


      public bool clearAllSessionDataExit
      {
        get { return _clearAllSessionDataExit; }
        set { _clearAllSessionDataExit = value; OnPropertyChanged(); }
      }
      bool _clearAllSessionDataExit;

      public int soundVolumeLevel
      {
        get { return _soundVolumeLevel; }
        set { _soundVolumeLevel = value; OnPropertyChanged(); }
      }
      int _soundVolumeLevel = 75;

      /// <summary>
      /// Both print limits start with their flag false: the count holds 10 and the message holds a
      /// string table entry.
      /// </summary>
      public Boolable<int> maxPrintCount
      {
        get { return _maxPrintCount; }
        set { _maxPrintCount = value; OnPropertyChanged(); }
      }
      Boolable<int> _maxPrintCount = new Boolable<int>(false, 10);

      public Boolable<string> maxPrintCustomMessageText
      {
        get { return _maxPrintCustomMessageText; }
        set { _maxPrintCustomMessageText = value; OnPropertyChanged(); }
      }
      Boolable<string> _maxPrintCustomMessageText = new Boolable<string>(false, StringTable.Get(StringTable.Strings.MaxSessionPrintCount));

      /// <summary>
      /// Defaults clear the clipboard and cookies, and create a single main display in SimpleLooper
      /// mode. Assigning through the attractDisplays setter sets what MainDisplay returns and
      /// attaches the change handler.
      /// </summary>
      public UserSession()
      {
        clearSessionDataTypes = new KioSessionDataType(  KioSessionDataType.Clipboard 
                                                       | KioSessionDataType.Cookies);

        attractDisplays = new KWObservableCollection<AttractDisplay>(new AttractDisplay[]
                                                  {
                                                    new AttractDisplay
                                                    {
                                                      attractMode  = AttractDisplay.AttractModes.SimpleLooper,
                                                    }
                                                  });
        
      }
    }
  }
}
