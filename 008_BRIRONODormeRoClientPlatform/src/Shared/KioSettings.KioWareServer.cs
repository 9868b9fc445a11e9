using System;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
	internal partial class KioSettings : PropertyNotifyBase
	{
		/// <summary>Settings of the link to the remote management server.</summary>
		public class KioWareServer : PropertyNotifyBase
		{
			private string _serverUrl;
			public string serverUrl { get { return _serverUrl; } set { _serverUrl = value; OnPropertyChanged("serverUrl"); } }

			private string _siteName;
			public string siteName { get { return _siteName; } set { _siteName = value; OnPropertyChanged("siteName"); } }

			private MachineSettings.ClientCertificateDetails _kwsClientCert = new MachineSettings.ClientCertificateDetails();
			public MachineSettings.ClientCertificateDetails kwsClientCert { get { return _kwsClientCert; } set { _kwsClientCert = value; OnPropertyChanged("kwsClientCert"); } }

			private ContentUpdating _contentUpdating = new ContentUpdating();
			public ContentUpdating contentUpdating { get { return _contentUpdating; } set { _contentUpdating = value; OnPropertyChanged("contentUpdating"); } }

			private Heartbeats _heartbeats = new Heartbeats();
			public Heartbeats heartbeats { get { return _heartbeats; } set { _heartbeats = value; OnPropertyChanged("heartbeats"); } }

			private UploadLogging _statsLogging = new UploadLogging();
			public UploadLogging statsLogging { get { return _statsLogging; } set { _statsLogging = value; OnPropertyChanged("statsLogging"); } }

			private UploadLogging _appLogging = new UploadLogging();
			public UploadLogging appLogging { get { return _appLogging; } set { _appLogging = value; OnPropertyChanged("appLogging"); } }

			private ServerCommands _serverCommands = new ServerCommands();
			public ServerCommands serverCommands { get { return _serverCommands; } set { _serverCommands = value; OnPropertyChanged("serverCommands"); } }

			public class ContentUpdating : PropertyNotifyBase
			{
				private bool _enabled;
				public bool enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("enabled"); } }

				private TimeSpan _updateInterval = TimeSpan.FromHours(1);
				public TimeSpan updateInterval { get { return _updateInterval; } set { _updateInterval = value; OnPropertyChanged("updateInterval"); } }

				private string _updateRoot;
				public string updateRoot { get { return _updateRoot; } set { _updateRoot = value; OnPropertyChanged("updateRoot"); } }

				private int _maxDownloadAttempts = 3;
				public int maxDownloadAttempts { get { return _maxDownloadAttempts; } set { _maxDownloadAttempts = value; OnPropertyChanged("maxDownloadAttempts"); } }
			}

			/// <summary>Stats or application-log uploads.</summary>
			public class UploadLogging : PropertyNotifyBase
			{
				private bool _enabled;
				public bool enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("enabled"); } }

				private Boolable<TimeSpan> _uploadInterval = new Boolable<TimeSpan>(true, TimeSpan.FromHours(1));
				public Boolable<TimeSpan> uploadInterval { get { return _uploadInterval; } set { _uploadInterval = value; OnPropertyChanged("uploadInterval"); } }

				private bool _uploadOnSessionEnd;
				public bool uploadOnSessionEnd { get { return _uploadOnSessionEnd; } set { _uploadOnSessionEnd = value; OnPropertyChanged("uploadOnSessionEnd"); } }
			}

			public class ServerCommands : PropertyNotifyBase
			{
				private bool _enabled;
				public bool enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("enabled"); } }

				/// <summary>JPEG quality of screenshots, 1 to 100.</summary>
				private byte _screenShotQuality = 90;
				public byte screenShotQuality { get { return _screenShotQuality; } set { _screenShotQuality = value; OnPropertyChanged("screenShotQuality"); } }

				/// <summary>Screenshot size in percent of the screen's.</summary>
				private byte _screenShotScale = 100;
				public byte screenShotScale { get { return _screenShotScale; } set { _screenShotScale = value; OnPropertyChanged("screenShotScale"); } }
			}

			public class Heartbeats : PropertyNotifyBase
			{
				private Boolable<TimeSpan> _heartbeatInterval = new Boolable<TimeSpan>(true, TimeSpan.FromMinutes(5));
				public Boolable<TimeSpan> heartbeatInterval { get { return _heartbeatInterval; } set { _heartbeatInterval = value; OnPropertyChanged("heartbeatInterval"); } }

				private KWObservableCollection<WmiItem> _wmiItems = new KWObservableCollection<WmiItem>();
				public KWObservableCollection<WmiItem> wmiItems { get { return _wmiItems; } set { _wmiItems = value; OnPropertyChanged("wmiItems"); } }

				private KWObservableCollection<EventLogMonitor> _eventLogMonitors = new KWObservableCollection<EventLogMonitor>();
				public KWObservableCollection<EventLogMonitor> eventLogMonitors { get { return _eventLogMonitors; } set { _eventLogMonitors = value; OnPropertyChanged("eventLogMonitors"); } }

				/// <summary>A WMI class property whose values go with each heartbeat.</summary>
				public class WmiItem : PropertyNotifyBase
				{
					private string _className;
					public string className { get { return _className; } set { _className = value; OnPropertyChanged("className"); } }

					private string _propertyName;
					public string propertyName { get { return _propertyName; } set { _propertyName = value; OnPropertyChanged("propertyName"); } }
				}

				/// <summary>
				/// Picks records of one event log by level and age, and says what to do with them.
				/// </summary>
				public class EventLogMonitor : PropertyNotifyBase
				{
					public enum EventLogFilterAction
					{
						[Description("Send matching entries")] AllowMatching = 0,
						[Description("Do not send matching entries")] Filter_Out_If_Matching,
						[Description("Send matching entries at once")] Immediate_Notification
					}

					public class EntryTypes : PropertyNotifyBase
					{
						private bool _error = true;
						public bool error { get { return _error; } set { _error = value; OnPropertyChanged("error"); } }

						private bool _warning = true;
						public bool warning { get { return _warning; } set { _warning = value; OnPropertyChanged("warning"); } }

						private bool _information = true;
						public bool information { get { return _information; } set { _information = value; OnPropertyChanged("information"); } }
					}

					private string _logName;
					public string logName { get { return _logName; } set { _logName = value; OnPropertyChanged("logName"); } }

					private EventLogFilterAction _matchAction;
					public EventLogFilterAction matchAction { get { return _matchAction; } set { _matchAction = value; OnPropertyChanged("matchAction"); } }

					/// <summary>When Bool is set, only the levels chosen in Value match; else all three.</summary>
					private Boolable<EntryTypes> _entryTypes = new Boolable<EntryTypes>(false, new EntryTypes());
					public Boolable<EntryTypes> entryTypes { get { return _entryTypes; } set { _entryTypes = value; OnPropertyChanged("entryTypes"); } }

					/// <summary>When Bool is set, only records younger than Value match.</summary>
					private Boolable<TimeSpan> _entryMaxAge = new Boolable<TimeSpan>(false, TimeSpan.FromDays(1));
					public Boolable<TimeSpan> entryMaxAge { get { return _entryMaxAge; } set { _entryMaxAge = value; OnPropertyChanged("entryMaxAge"); } }

					/// <summary>The match action when the record matches this monitor, else null.</summary>
					public EventLogFilterAction? CheckLogRecord(EventRecord record)
					{
						if (!string.Equals(record.LogName, logName, StringComparison.OrdinalIgnoreCase))
							return null;

						EntryTypes types = entryTypes.Bool ? entryTypes.Value : new EntryTypes();
						bool levelMatches = (record.Level == (byte)StandardEventLevel.Error && types.error)
							|| (record.Level == (byte)StandardEventLevel.Warning && types.warning)
							|| ((record.Level == (byte)StandardEventLevel.Informational || record.Level == 0) && types.information);
						if (!levelMatches)
							return null;

						if (entryMaxAge.Bool && record.TimeCreated.HasValue && DateTime.Now - record.TimeCreated.Value > entryMaxAge.Value)
							return null;

						return matchAction;
					}
				}
			}
		}
	}
}
