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
			}

			public class WatchportT_H : MonitoredDevice
			{
				public WatchportT_H()
				{
					type = MonitoredDeviceTypes.WatchportTH;
				}
			}
		}
	}
}
