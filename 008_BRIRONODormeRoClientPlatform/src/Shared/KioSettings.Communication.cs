using System.Drawing;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
	internal partial class KioSettings : PropertyNotifyBase
	{
		/// <summary>Settings of the video-conferencing window and its engines.</summary>
		public class Communication : PropertyNotifyBase
		{
			private BrironoCF _brironoCF = new BrironoCF();
			public BrironoCF brironoCF { get { return _brironoCF; } set { _brironoCF = value; OnPropertyChanged("brironoCF"); } }

			public class BrironoCF : PropertyNotifyBase
			{
				public enum EngineType
				{
					None = 0,
					Vidyo,
					Agora
				}

				public enum WindowShowStyle
				{
					floating = 0,
					full,
					leftFull,
					rightFull,
					bottom,
					bottomFull,
					OverlayContentLeft,
					OverlayContentLeftCenter,
					OverlayContentDock,
					OverlayContentDockCenter
				}

				public enum ControlType
				{
					preview = 0,
					mic,
					speaker,
					hangUp
				}

				private EngineType _engineType;
				public EngineType engineType { get { return _engineType; } set { _engineType = value; OnPropertyChanged("engineType"); } }

				private string _windowTitle = "Video Call";
				public string windowTitle { get { return _windowTitle; } set { _windowTitle = value; OnPropertyChanged("windowTitle"); } }

				private Color _windowColor = Color.Black;
				public Color windowColor { get { return _windowColor; } set { _windowColor = value; OnPropertyChanged("windowColor"); } }

				private Utils.SizeUnit _windowClientSize = new Utils.SizeUnit(640, 480, Utils.SizeUnit.UnitType.Pixels, Utils.SizeUnit.UnitType.Pixels);
				public Utils.SizeUnit windowClientSize { get { return _windowClientSize; } set { _windowClientSize = value; OnPropertyChanged("windowClientSize"); } }

				private int _windowSystemDisplayNbr;
				public int windowSystemDisplayNbr { get { return _windowSystemDisplayNbr; } set { _windowSystemDisplayNbr = value; OnPropertyChanged("windowSystemDisplayNbr"); } }

				private WindowShowStyle _windowShowStyle;
				public WindowShowStyle windowShowStyle { get { return _windowShowStyle; } set { _windowShowStyle = value; OnPropertyChanged("windowShowStyle"); } }

				private double _speakerVolume = 1.0;
				public double speakerVolume { get { return _speakerVolume; } set { _speakerVolume = value; OnPropertyChanged("speakerVolume"); } }

				private double _micVolume = 1.0;
				public double micVolume { get { return _micVolume; } set { _micVolume = value; OnPropertyChanged("micVolume"); } }

				private bool _showControlsPanel = true;
				public bool showControlsPanel { get { return _showControlsPanel; } set { _showControlsPanel = value; OnPropertyChanged("showControlsPanel"); } }

				private KWObservableCollection<ControlType> _controlsPanelControls = new KWObservableCollection<ControlType>();
				public KWObservableCollection<ControlType> controlsPanelControls { get { return _controlsPanelControls; } set { _controlsPanelControls = value; OnPropertyChanged("controlsPanelControls"); } }

				private VidyoEngine _vidyoEngine = new VidyoEngine();
				public VidyoEngine vidyoEngine { get { return _vidyoEngine; } set { _vidyoEngine = value; OnPropertyChanged("vidyoEngine"); } }

				private AgoraEngine _agoraEngine = new AgoraEngine();
				public AgoraEngine agoraEngine { get { return _agoraEngine; } set { _agoraEngine = value; OnPropertyChanged("agoraEngine"); } }

				/// <summary>
				/// Patterns picking the camera, speaker and microphone among the engine's devices, by
				/// name or (match...ById) by id; empty keeps the engine's choice.
				/// </summary>
				private string _videoDevice, _speakerDevice, _micDevice;
				public string videoDevice { get { return _videoDevice; } set { _videoDevice = value; OnPropertyChanged("videoDevice"); } }
				public string speakerDevice { get { return _speakerDevice; } set { _speakerDevice = value; OnPropertyChanged("speakerDevice"); } }
				public string micDevice { get { return _micDevice; } set { _micDevice = value; OnPropertyChanged("micDevice"); } }

				private bool _matchVideoDeviceById, _matchSpeakerDeviceById, _matchMicDeviceById;
				public bool matchVideoDeviceById { get { return _matchVideoDeviceById; } set { _matchVideoDeviceById = value; OnPropertyChanged("matchVideoDeviceById"); } }
				public bool matchSpeakerDeviceById { get { return _matchSpeakerDeviceById; } set { _matchSpeakerDeviceById = value; OnPropertyChanged("matchSpeakerDeviceById"); } }
				public bool matchMicDeviceById { get { return _matchMicDeviceById; } set { _matchMicDeviceById = value; OnPropertyChanged("matchMicDeviceById"); } }

				internal System.Text.RegularExpressions.Regex _videoDeviceRegexObj, _speakerDeviceRegexObj, _micDeviceRegexObj;

				/// <summary>Compiles the device patterns (case-insensitive).</summary>
				public void Init()
				{
					_videoDeviceRegexObj = ToRegex(videoDevice);
					_speakerDeviceRegexObj = ToRegex(speakerDevice);
					_micDeviceRegexObj = ToRegex(micDevice);
				}

				private static System.Text.RegularExpressions.Regex ToRegex(string pattern)
				{
					return string.IsNullOrEmpty(pattern) ? null : new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				}

				public class AgoraEngine : PropertyNotifyBase
				{
					private string _svcApiKey;
					public string svcApiKey { get { return _svcApiKey; } set { _svcApiKey = value; OnPropertyChanged("svcApiKey"); } }

					private Utils.SizeUnit _previewMaxSize = new Utils.SizeUnit(25, 25, Utils.SizeUnit.UnitType.Percentage, Utils.SizeUnit.UnitType.Percentage);
					public Utils.SizeUnit previewMaxSize { get { return _previewMaxSize; } set { _previewMaxSize = value; OnPropertyChanged("previewMaxSize"); } }
				}

				public class VidyoEngine : PropertyNotifyBase
				{
					public enum IncomingCallHandling
					{
						Ignore = 0,
						AutoAnswer
					}

					private string _serviceUrl;
					public string serviceUrl { get { return _serviceUrl; } set { _serviceUrl = value; OnPropertyChanged("serviceUrl"); } }

					private string _userName;
					[Newtonsoft.Json.JsonConverter(typeof(JSONConverters.JSONEncryptedObjectConverter))]
					public string userName { get { return _userName; } set { _userName = value; OnPropertyChanged("userName"); } }

					private string _password;
					[Newtonsoft.Json.JsonConverter(typeof(JSONConverters.JSONEncryptedObjectConverter))]
					public string password { get { return _password; } set { _password = value; OnPropertyChanged("password"); } }

					private IncomingCallHandling _incomingCallHandling;
					public IncomingCallHandling incomingCallHandling { get { return _incomingCallHandling; } set { _incomingCallHandling = value; OnPropertyChanged("incomingCallHandling"); } }
				}
			}
		}
	}
}
