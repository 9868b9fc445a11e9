using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using static BRIRONO.DormeRo.Client.Platform.Shared.OS_Win;

using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
using BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport;

using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;


namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
  /// <summary>
  /// Base class for all kiosk hardware. It holds the settings, interface and polling thread of one
  /// device, plus static services over the global device list.
  /// </summary>
  class KioDevice
  {
    #region Methods

    /// <summary>A static method to handle the initialization of devices based on the settings.</summary>
    public static void Init()
    {
      // Filters on device interface notifications in all classes, so arrival and removal messages
      // reach OnDeviceChangeMsg for every device.
      DEV_BROADCAST_HDR notifFilter = new DEV_BROADCAST_HDR(DeviceNotification.DBT_DEVTYP_DEVICEINTERFACE);
      OS_Win.RegisterDeviceNotification(KioApp.MainWnd.Handle, ref(notifFilter), (uint)OS_Win.RegisterDeviceNotificationFlags.DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);

      var devicesSetts = Globals.Settings.devices;
      int numDevices = devicesSetts.deviceList.Count;

      int deviceErrorIndex = 0;
      var devices = new List<KioDevice>(numDevices);
      // Devices whose Create returns null (type None or failed creation) are left out, so the list
      // can be shorter than the settings list.
      for(int i = 0; i < devicesSetts.deviceList.Count; ++i, ++deviceErrorIndex)
      {
        KioDevice device = Create(devicesSetts.deviceList[i]);
        if(device != null)
          devices.Add(device);
      }

      // Security device
      if(Globals.Settings.userSession.inactivityMode == KioSettings.UserSession.InactivityModes.UseDevice
        && Globals.Settings.userSession.SecurityDevice.type != KioSettings.Devices.SecurityDevice.SecurityDeviceTypes.None)
      {
        // The security device is only created when locking on inactivity is enabled. A failed
        // Create leaves Globals.SecurityDevice null and adds nothing to the list.
        Globals.SecurityDevice = (KioSecurityDevice)Create(Globals.Settings.userSession.SecurityDevice);
        if(Globals.SecurityDevice != null)
          devices.Add(Globals.SecurityDevice);
      }

      // Replaces the global device list in one assignment; the lookups below iterate whatever
      // array is current.
      Globals.Devices = devices.ToArray();
    }
    #endregion

    #region Properties

    /// <summary>
    /// A unique identifier for the device.  Set in kiosk.xml settings.
    /// </summary>
    public string Name { get { return Setts.name; } }

    /// <summary>
    /// The actual device interface object.
    /// </summary>
    public KioDeviceInterface Interface { get; protected set; }

    /// <summary>
    /// The actual device interface object.
    /// </summary>
    public HidDeviceInterface InterfaceAsHid { get { return (HidDeviceInterface)Interface; } }

    /// <summary>
    /// The actual device interface object.
    /// </summary>
    public ImagingDeviceInterface InterfaceAsImaging { get { return (ImagingDeviceInterface)Interface; } }

    /// <summary>
    /// The device's polling thread.
    /// </summary>
    public KioDeviceThread DeviceThread { get; internal set; }

    /// <summary>
    /// Standard rate, in milliseconds, to poll (in the async thread).  This will
    /// be loaded from the settings file.
    /// </summary>
    public int PollMs { get; protected set; }

    /// <summary>
    /// Maximum number of sequential failures to open the device before the platform stops attempting.
    /// Loaded from kiosk settings file.
    /// </summary>
    public int MaxOpenRetries { get; set; }

    /// <summary>
    /// Is this device running in its own thread?
    /// </summary>
    public bool IsThreaded { get { return (DeviceThread != null); } }

    /// <summary>
    /// flag showing a poll operation is currently in progress (read: the device operation is in between
    /// .Lock() and .Unlock() - no need to use our own lock/unlock operation)
    /// </summary>
    public bool InPoll { get; protected set; }

    /// <summary>
    /// Flag showing whether or not this device has been initialized
    /// </summary>
    public bool IsInitialized { get; set; }

    /// <summary>
    /// generic "lock object" you can use with lock()
    /// </summary>
    public object LockObject { get; set; }

    public StatusFlags _StatusFlags
    {
      // Locks on the Status object, the same lock GetStatus uses, so flag reads and writes never
      // interleave with a status clone.
      get { lock(Status) { return Status.Status; } }
      set { lock(Status) { Status.Status = value; } }
    }

    /// <summary>
    /// Flags that still count as OK when set; null here leaves the choice to
    /// StatusIsOkAttribute.ClearOkFlags.
    /// </summary>
    protected virtual StatusFlags? OkStatusFlags { get { return null; } }

    /// <summary>
    /// Reads device settings from the object that was originally deserialized by KioDevices
    /// </summary>
    public KioSettings.Devices.Device Setts { get; private set; }

    /// <summary>
    /// Reads device settings from the object that was originally deserialized by KioDevices
    /// </summary>
    public KioSettings.Devices.InputDevice SettsAsInputDev { get { return (KioSettings.Devices.InputDevice)Setts; } }

    protected readonly KioDeviceStatus Status = new KioDeviceStatus();
    #endregion

    /// <summary>
    /// Base constructor for devices.  Sets common data from device settings.
    /// </summary>
    /// <param name="devSetts"></param>
    public KioDevice(KioSettings.Devices.Device devSetts)
    {
      // By default the device itself serves as the lock object.
      LockObject = this;
      InPoll = false;
      IsInitialized = false;

      // Normalises settings in place: a null name becomes empty, and an empty openMatch becomes
      // null, so later code only needs a null check.
      if(devSetts.name == null) devSetts.name = string.Empty;
      if(devSetts.openMatch != null && devSetts.openMatch.Length == 0)
        devSetts.openMatch = null;

      this.Setts = devSetts;
    }

    /// <summary>
    /// Allocates a KioDevice of the requested type.  This is a static method and not in the constructor
    /// because we intend to support KioServer requesting devices not known to the platform (i.e. a new
    /// device in a newly-posted firmware file), and the platform using a config file to retrieve/load
    /// a DLL of a Device class type it doesn't yet know about.
    /// </summary>
    /// <param name="devSetts">The device settingsfrom the kiosk.xml file.</param>
    /// <returns></returns>
    public static KioDevice Create(KioSettings.Devices.Device devSetts)
    {
      try
      {
        // Each category casts the settings to its own subclass. A mismatch between cat and the
        // settings class throws and is logged below, and the method returns null.
        switch(devSetts.cat)
        {
          case KioSettings.Devices.DeviceCategories.Input:
            switch(((KioSettings.Devices.InputDevice)(devSetts)).type)
            {
              case KioSettings.Devices.InputDevice.InputDeviceTypes.None            : return null;
              case KioSettings.Devices.InputDevice.InputDeviceTypes.MagtekHID       : return new MagtekHidDevice(devSetts);
              case KioSettings.Devices.InputDevice.InputDeviceTypes.ChipDNA          : return new ChipDNADevice(devSetts);
              case KioSettings.Devices.InputDevice.InputDeviceTypes.CodeCorpSerial  : return new CodeCorpSerialDevice(devSetts);
              case KioSettings.Devices.InputDevice.InputDeviceTypes.Twain           : return new TwainDevice(devSetts);
              case KioSettings.Devices.InputDevice.InputDeviceTypes.RfIdeas         : return new RFIdeasDevice(devSetts);
              default:
								throw new Exception("Invalid device type: " + ((KioSettings.Devices.InputDevice)(devSetts)).type);
            }
          case KioSettings.Devices.DeviceCategories.Output:
            switch(((KioSettings.Devices.OutputDevice)(devSetts)).type)
            {
              case KioSettings.Devices.OutputDevice.OutputDeviceTypes.None          : return null;
              case KioSettings.Devices.OutputDevice.OutputDeviceTypes.SHT610  : return new SankyoSHT610Dispenser(devSetts);
              default:
								throw new Exception("Invalid device type: " + ((KioSettings.Devices.OutputDevice)(devSetts)).type);
            }
          case KioSettings.Devices.DeviceCategories.Security:
            switch(((KioSettings.Devices.SecurityDevice)(devSetts)).type)
            {
              case KioSettings.Devices.SecurityDevice.SecurityDeviceTypes.None                  : return null;
              case KioSettings.Devices.SecurityDevice.SecurityDeviceTypes.WatchPortD   : return new WatchPortDSecurityDevice(devSetts);
              case KioSettings.Devices.SecurityDevice.SecurityDeviceTypes.LarcoMatSerial        : return new LarcoMatSerialSecurityDevice(devSetts);
              case KioSettings.Devices.SecurityDevice.SecurityDeviceTypes.LarcoMatUSBKeyboard   : return new LarcoMatUSBKeyboardSecurityDevice(devSetts);
              default: throw new Exception("Invalid device type: " + ((KioSettings.Devices.SecurityDevice)(devSetts)).type);
            }
          case KioSettings.Devices.DeviceCategories.Monitored:
            switch(((KioSettings.Devices.MonitoredDevice)(devSetts)).type)
            {
              case KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes.None                  : return null;
              case KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes.SystemBattery  : return new SystemBatteryMonitoredDevice(devSetts as KioSettings.Devices.SystemBatteryMonitor);
              case KioSettings.Devices.MonitoredDevice.MonitoredDeviceTypes.WatchportTH          : return new WatchportHMonitoredDevice(devSetts as KioSettings.Devices.WatchportT_H);
              default: throw new Exception("Invalid monitored device type: " + ((KioSettings.Devices.MonitoredDevice)(devSetts)).type);
            }
          default:
						throw new Exception("Invalid device category: " + devSetts.cat);
        }
      }
      catch(Exception ex)
      {
        string msg;
        // Also catches a null devSetts, because the first access to cat throws.
        if(devSetts == null)
          msg = "Failed to create KioDevice: Device settings is null.\r\n\r\n" + ex.ToString();
        else if(!string.IsNullOrEmpty(devSetts.deviceTypeName))
          msg = "Failed to create KioDevice type '" + devSetts.deviceTypeName + "':\r\n\r\n" + ex.ToString();
        else
          msg = "Failed to create KioDevice:\r\n\r\n" + ex.ToString();
        Log.Err(msg);
        // Create never throws; callers must handle a null result.
        return null;
      }
    }

    /// <summary>
    /// What to display as the name of this object.
    /// </summary>
    /// <returns></returns>
    public override string ToString() { return Name; }

    /// <summary>starts this device</summary>
    protected void StartOnThread()
    {
      if(DeviceThread == null)
      {
        // -1 in the settings keeps the current MaxOpenRetries value.
        if(Setts.maxOpenRetries != -1) //Allows Default value
          MaxOpenRetries = Setts.maxOpenRetries;
        // Only one thread per device; later calls are ignored.
        DeviceThread = new KioDeviceThread(this);
        DeviceThread.Start();
      }
    }

    #region interface
    /// <summary>
    /// Pokes the device thread to have it wake up now and run a poll, instead of waiting for its wake-up timer that's
    /// been set for the polling interval (useful when other interesting things happen in methods on the main thread, such
    /// as LED/relay status changes on an MSI RDM Board, and we want to see that feedback in UI ASAP)
    /// </summary>
    public virtual void PollNow() { DeviceThread.PollNow(); }

    public virtual void OnDeviceOpened() { }

    /// <summary>
    /// performs a device-specific poll operation that captures the current status of the device, usually just a call to 
    /// DevInterface.Poll(), and also can do things like call additional methods to change the state of a device (like
    /// resetting an ACK signal a payment processor provides before polling next so the payment processor doesn't resend the
    /// same data, or....)
    /// <br/>
    /// called by the DeviceThread when the device is open()ed; device code can override this to do polling more
    /// sophisticatedly (since they can both access the interface pointer's polled status fields).  they can also set
    /// the KioDevice.InPoll flag to true and NOT call DevInterface.Poll(), and instead use GetStatus()/SetStatus1() to
    /// change the device's status with their own polling flow.
    /// </summary>
	  public virtual void Poll() { Interface.Poll(); }

    /// <summary>Returns the current status of the device.</summary>
    /// <returns></returns>
    public virtual KioDeviceStatus GetStatus()
    {
      // Returns a copy, so callers cannot change live status outside the lock.
      lock(Status) { return (KioDeviceStatus)Status.Clone(); }
    }

    /// <summary>Determines if the device is busy</summary>
    public virtual bool IsBusy()
    {
      return ((_StatusFlags & StatusFlags.Busy) != 0);
    }

    /// <summary>Sets the busy device status</summary>
    public virtual void SetBusy()
    {
      _StatusFlags |= StatusFlags.Busy;
    }

    /// <summary>Clears the busy device status</summary>
    public virtual void ClearBusy()
    {
      _StatusFlags &= ~(StatusFlags.Busy);
    }

    internal static void OnDeviceChangeMsg(IntPtr wParam, IntPtr lParam)
    {
			// Only arrival and removal-complete messages are handled; all others are ignored.
			if(wParam == (IntPtr)DeviceChange.DBT_DEVICEARRIVAL || wParam == (IntPtr)DeviceChange.DBT_DEVICEREMOVECOMPLETE)
			{
        var dbd = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR));
				// The header is read first so the larger interface struct is only marshalled when
				// the message really carries one.
				if(dbd.dbch_devicetype != (int)DeviceType.DBT_DEVTYP_DEVICEINTERFACE)
					return;

        var dbdi = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
				foreach(KioDevice device in Globals.Devices)
        {
          try
          {
  					KioDeviceInterface deviceInterface = device.Interface;
  					// Holds the interface open lock so the path compare and flag set cannot race
  					// with a device being opened.
  					lock(KioDeviceInterface._openDeviceLockObj)
  					{
  						if(deviceInterface != null && dbdi.dbcc_name.Equals(deviceInterface.DevicePath, StringComparison.CurrentCultureIgnoreCase))
  						{
  							// Sets the change flag only when it is 0, so repeated messages before
  							// the thread handles it do not stack up.
  							Interlocked.CompareExchange(ref deviceInterface._deviceChanged, 1, 0);
  							device.PollNow();
  						}
  					}
          }
          catch(Exception) { }
        }
			}
    }

    /// <summary>called by DevInterfce.DeviceInterfaceReady() (virtual method on the interface device class) when the device
    /// is hot-plugged back in after a power loss or unplug.</summary>
    protected virtual void OnDeviceArrival() { }

    protected virtual void OnDeviceRemoved()  { }


    /// <summary>Orginally intended for use by cash acceptors, but goes for any device that uses data that needs to be passed
    /// to the front-end</summary>
	  public virtual void OnDataRead(byte[] data, int len) { }


    /// <summary>abstract - should clear any cached data in devices that get it, like when deviceArrival message occurs in
    /// devices that use it...</summary>
    public virtual void ClearData() { }
    #endregion


    /// <summary>Determines if the device already uses a given device path</summary>
    /// <param name="path">Path to test</param>
    public static bool IsDevicePathInUse(string path)
    {
      // Compares without regard to case; throws if Globals.Devices has not been set yet.
      foreach(KioDevice device in Globals.Devices)
        if(device.Interface != null && path.Equals(device.Interface.DevicePath, StringComparison.CurrentCultureIgnoreCase))
          return true;

      return false;
    }

		#region Device Misc Services
    /// <summary>
    /// Searches all devices for the one with a specific unique name.
    /// </summary>
    /// <param name="name">Name of the device to find.</param>
    /// <returns></returns>
    public static KioDevice FindDeviceByName(string name)
    {
      foreach(KioDevice device in Globals.Devices)
      {
        if(device.Name == name)
          return device;
      }

      return null;
    }

    /// <summary>Allows filtering a device by type and name</summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="DeviceName"></param>
    /// <param name="matchBaseTypeOnly">Determines if we want an exact match for templeted type</param>
    public static T FindDevice<T>(string DeviceName, bool matchBaseTypeOnly = false)
    {
      // With a name the device must exist and be a T, or an exception is thrown. Without a name
      // the first device whose exact type is T is returned.
      if(!string.IsNullOrEmpty(DeviceName))
      {
        var dev = FindDeviceByName(DeviceName);

        if(dev == null)
          throw new Exception("No device found with name '" + DeviceName + "'");
        else if(dev is T)
          return (T)(object)dev;
        else
          throw new Exception("Found device with name '" + DeviceName + "', but it does not match the requested device type.");
      }

      foreach(KioDevice dev in Globals.Devices)
      {
        Type type = dev.GetType();
        if(matchBaseTypeOnly)
          type = type.BaseType;

        if(type == typeof(T))
          return (T)(object)dev;
      }

      throw new Exception("No device of type " + typeof(T).Name + " found.");
    }
		#endregion

    /// <summary>
    /// Clears data on all devices.  Used, for example, when session resets and we need to clear out anything
    /// that shouldn't be remaining for the next session (like payment processor data).
    /// </summary>
    public static void ClearAllDeviceData()
    {
      if(Globals.Devices == null) return;
      foreach(KioDevice device in Globals.Devices)
        device.ClearData();
    }
    #region heartbeat

    protected void QueueHeartbeat()
    {
      // The static lock means at most one heartbeat is queued for all devices together.
      lock(HBQLOCK)
      {
        if(heartbeattask != null)
          return; //already queued

        if(MachineSettings.Current.licenseInfo.model != MachineSettings.LicenseInfo.Model.Full)
          return; //only the model for which KWServer.Init sets up the server heartbeats

        if(!Globals.Settings.kwServer.heartbeats.heartbeatInterval.Bool ||
            Globals.Settings.kwServer.heartbeats.heartbeatInterval.Value.TotalMilliseconds < 1)
          return; //heartbeat interval is disabled

        // The heartbeat runs once, 30 seconds after the first status change, so changes within
        // that window share one report.
        Globals.ShutdownWaitList.Add(heartbeattask = ShutdownScheduledAction.DoOnce(
          onHeartbeatTaskBegin, TimeSpan.FromSeconds(30), null, onHeartbeatTaskComplete
          ));
      }
    }

    private static readonly object HBQLOCK = new object();
    private static long HBTRUNNING = 0;
    private static ShutdownScheduledAction heartbeattask = null;

    private static void onHeartbeatTaskBegin()
    {
      // HBTRUNNING stops a heartbeat and a cancel from running at the same time; whichever starts
      // second simply returns.
      if(Interlocked.CompareExchange(ref HBTRUNNING, 1, 0) != 0)
        return;
      try
      {
        lock(HBQLOCK)
        {
          // A cancel that completed before the task ran leaves heartbattask null, and the
          // heartbeat is skipped.
          if(heartbeattask == null)
            return; //task canceled from this point
        }

        KWServer.DoHeartbeat();
      }
      finally
      {
        Interlocked.Exchange(ref HBTRUNNING, 0);
      }
    }

    public static void CancelQueuedHeartbeat()
    {
      // A cancel that arrives while a heartbeat is sending is ignored, and that heartbeat goes
      // out.
      if(Interlocked.CompareExchange(ref HBTRUNNING, 1, 0) != 0)
        return;
      try
      {
        lock(HBQLOCK)
        {
          if(heartbeattask == null)
            return; //already completed
          heartbeattask.Shutdown();
          Globals.ShutdownWaitList.Remove(heartbeattask);
          heartbeattask = null;
        }
      }
      finally
      {
        Interlocked.Exchange(ref HBTRUNNING, 0);
      }
    }

    private static void onHeartbeatTaskComplete(ShutdownScheduledAction action)
    {
      lock(HBQLOCK)
      {
        // Clearing the field here lets the next status change queue a new heartbeat.
        if(heartbeattask == null)
          return; //already completed
        Globals.ShutdownWaitList.Remove(heartbeattask);
        heartbeattask = null;
      }
    }

    protected void LogStatusChange(StatusFlags oldStatus, StatusFlags newStatus)
    {
      if(oldStatus == newStatus)
        return;

      // A status is OK when no flags remain after the OK flags are removed.
      bool isOk = ((StatusIsOkAttribute.ClearOkFlags(oldStatus, OkStatusFlags)) == 0);
      bool isNowOk = ((StatusIsOkAttribute.ClearOkFlags(newStatus, OkStatusFlags)) == 0);
      // Changes between two OK states are neither logged nor reported.
      if(isOk && isNowOk)
        return;

      string msg = string.Format(
        "Device status changed from '{0}' to '{1}' for device '{2}' of type '{3}'.",
        oldStatus, newStatus, Name, Setts.deviceTypeName
        );
      // Becoming not OK is logged as an error; getting back to OK is logged as info.
      if(!isNowOk)
        Log.Err(msg);
      else
        Log.Info(msg);

      QueueHeartbeat();
    }
    #endregion heartbeat
  }
}
