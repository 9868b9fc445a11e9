using System.ComponentModel;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
	internal partial class KioSettings : PropertyNotifyBase
	{
		public partial class Devices : PropertyNotifyBase
		{
			public enum DeviceCategories
			{
				Input = 0,
				Output,
				Security,
				Monitored
			}

			/// <summary>
			/// A device whose state the kiosk watches and reports; type picks the kind.
			/// </summary>
			public class MonitoredDevice : Device
			{
				public enum MonitoredDeviceTypes
				{
					[Description("[Disabled]")] None = 0,
					[Description("System Battery")] SystemBattery,
					[Description("Watchport Temperature/Humidity")] WatchportTH
				};

				public MonitoredDevice()
				{
					cat = DeviceCategories.Monitored;
				}

				private MonitoredDeviceTypes _type;
				public MonitoredDeviceTypes type { get { return _type; } set { _type = value; OnPropertyChanged("type"); OnPropertyChanged("deviceTypeName"); } }
			}

			public class SystemBatteryMonitor : MonitoredDevice
			{
				public SystemBatteryMonitor()
				{
					type = MonitoredDeviceTypes.SystemBattery;
				}

				private bool _observeMinWhileCharging;
				public bool observeMinWhileCharging { get { return _observeMinWhileCharging; } set { _observeMinWhileCharging = value; OnPropertyChanged("observeMinWhileCharging"); } }

				private int _minBatteryThreshold;
				public int minBatteryThreshold { get { return _minBatteryThreshold; } set { _minBatteryThreshold = value; OnPropertyChanged("minBatteryThreshold"); } }
			}

			public class WatchportT_H : MonitoredDevice
			{
				public WatchportT_H()
				{
					type = MonitoredDeviceTypes.WatchportTH;
				}

				public enum TempUnit
				{
					[Description("Celsius")] Celsius = 0,
					[Description("Fahrenheit")] Fahrenheit
				}

				private TempUnit _tempUnit;
				public TempUnit tempUnit { get { return _tempUnit; } set { _tempUnit = value; OnPropertyChanged("tempUnit"); } }

				private double _minTemp;
				public double minTemp { get { return _minTemp; } set { _minTemp = value; OnPropertyChanged("minTemp"); } }

				private double _maxTemp;
				public double maxTemp { get { return _maxTemp; } set { _maxTemp = value; OnPropertyChanged("maxTemp"); } }

				private int _minHumid;
				public int minHumid { get { return _minHumid; } set { _minHumid = value; OnPropertyChanged("minHumid"); } }

				private int _maxHumid;
				public int maxHumid { get { return _maxHumid; } set { _maxHumid = value; OnPropertyChanged("maxHumid"); } }

				private int _slewRate;
				public int slewRate { get { return _slewRate; } set { _slewRate = value; OnPropertyChanged("slewRate"); } }

				private System.TimeSpan _readTimeout;
				public System.TimeSpan readTimeout { get { return _readTimeout; } set { _readTimeout = value; OnPropertyChanged("readTimeout"); } }
			}
		}
	}
}
