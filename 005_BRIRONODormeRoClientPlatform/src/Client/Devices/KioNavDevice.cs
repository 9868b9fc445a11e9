/*
 * Turns device input into browser actions: a reader's data is queued as JSON, then, depending on
 * the device's send method, the code raises a page event, navigates, or fills HTML form fields.
 * Reads feed OnDataRead, which calls DataNav; the Navigate and HtmlFormFill cases check the URL
 * access list before acting, and the JavaScript path checks it in DataNav(url, target). Browser
 * work is marshalled to the main window thread with Invoke. The serial scanner subclass polls its
 * port, gathers text into a buffer, and pushes each completed read through the same path.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO.Ports;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared;
using System.Globalization;
using System.Timers;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
  internal class KioNavDevice : KioDevice
  {
    /// <summary>
    /// Holds the device name and a "DataList" array; this object is also the lock that guards every
    /// read or change of that array.
    /// </summary>
    public JObject JsonData { get; protected set; }
    /// <summary>
    /// The same JArray instance that sits under "DataList", so clearing it empties the list seen
    /// through JsonData.
    /// </summary>
    protected JArray _jsonArr;

    public KioNavDevice(BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.Device devSetts)
      : base(devSetts)
    {
      JsonData = new JObject();
      JsonData.Add("DeviceName", this.Name);
      _jsonArr = new JArray();
      JsonData.Add("DataList", _jsonArr);
      // Rewrites the shared settings value in place, so later Navigate calls use the corrected
      // URL.
      SettsAsInputDev.navUrl = Shared.Utils.EnsureValidProtocol(SettsAsInputDev.navUrl);
    }

    /// <summary>
    /// Returns a snapshot and then empties the queue; both happen under one lock, so no item added
    /// by another thread can fall between the copy and the clear.
    /// </summary>
    public JObject GetDataClone()
    {
      JObject retVal;
      lock (JsonData)
      {
        retVal = (JObject)JsonData.DeepClone();
        ClearData();
      }
      return retVal;
    }

    /// <summary>
    /// Same take-and-clear rule as GetDataClone, but returns compact JSON text instead of a clone.
    /// </summary>
    public string GetDataStr()
    {
      string retVal;
      lock (JsonData)
      {
        retVal = JsonData.ToString(Newtonsoft.Json.Formatting.None, null);
        ClearData();
      }
      return retVal;
    }

    protected void AddData(JObject data)
    {
      lock (JsonData)
        _jsonArr.Add(data);
    }

    public override void ClearData()
    {
      lock (JsonData)
        _jsonArr.Clear();
    }

    /// <summary>
    /// True only when the access list exists, the active browser has a page, its URL maps to Block,
    /// and HandleBlockOptions also returns true.
    /// </summary>
    private bool CheckACLBlock()
    {
      // An empty domain list means no rules, so nothing is blocked and no thread switch is needed.
      if (SettsAsInputDev.accessList.domainList.Count == 0)
        return false;

      // Browser state must be read on the main thread, so the call re-enters itself there through
      // Invoke and returns that result.
      if (!Globals.IsMainThread)
      {
        return (bool)KioApp.MainWnd.Invoke(new Func<bool>(() =>
        {
          return CheckACLBlock();
        }));
      }

      // With no active browser window or browser there is no URL to test, so the data is allowed.
      string aclCheckUrl = null;
      if (Globals.ActiveBrowserWnd != null && Globals.ActiveBrowserWnd.ActiveBrowser != null)
        aclCheckUrl = Globals.ActiveBrowserWnd.ActiveBrowser.MainFrame.GetUrl();
      else
        return false;

      KioDeviceUrlACL.AclActions act = SettsAsInputDev.accessList.GetActions(aclCheckUrl);
      return act == KioDeviceUrlACL.AclActions.Block && KioBrowser.HandleBlockOptions(SettsAsInputDev.accessList, aclCheckUrl);
    }

    public override void OnDataRead(byte[] data, int len)
    {
      // The raw bytes are ignored here; subclasses queue their data with AddData before calling
      // this.
      DataNav();
    }

    protected void DataNav()
    {
      switch (SettsAsInputDev.sendDataMethod)
      {
        case InputDevice.SendDataMethodTypes.DoNothing:
          return;
        case InputDevice.SendDataMethodTypes.Javascript:
          // The JavaScript path skips the access-list check here; DataNav(url, target) performs
          // it.
          DataNav(null, null);   //  '(null, null)' signifies a JavaScript navigate.
          break;
        case InputDevice.SendDataMethodTypes.Navigate:
          if (String.IsNullOrEmpty(SettsAsInputDev.navUrl) || CheckACLBlock())
            return;

          Uri uri;
          // Appends DeviceName as a query parameter; a malformed navUrl throws here, is logged,
          // and no navigation happens.
          try { uri = Shared.Utils.AddQueryParam(new Uri(SettsAsInputDev.navUrl), "DeviceName", this.Name); }
          catch (Exception e)
          {
            Log.Err("Could not navigate for device (" + this + ").  " + e.Message);
            break;
          }
          DataNav(uri.AbsoluteUri, SettsAsInputDev.navTarget);
          break;
        case InputDevice.SendDataMethodTypes.HtmlFormFill:
          if (CheckACLBlock())
            return;

          byte[] track1, track2;
          // Expects the first queued item to hold byte arrays named Track1 and Track2.
          track1 = (byte[])JsonData["DataList"][0]["Track1"].ToObject(typeof(byte[]));
          track2 = (byte[])JsonData["DataList"][0]["Track2"].ToObject(typeof(byte[]));
          // The queue is emptied once the tracks are read, so later items in DataList are dropped.
          ClearData();
          string t1 = System.Text.Encoding.UTF8.GetString(track1);
          string t2 = System.Text.Encoding.UTF8.GetString(track2);
          CreditCardInfo cci = new CreditCardInfo(t1, t2);

          // Each configured item yields one injected script, so N items run N scripts in every
          // frame.
          foreach (var item in SettsAsInputDev.formFillItems)
            DataSetFieldToVal(item, cci);

          break;
        default:
          Log.Err("Unknown data send method (" + SettsAsInputDev.sendDataMethod + ") for device (" + this + ')');
          break;
      }
    }

    private void DataSetFieldToVal(InputDevice.FormFillItem item, CreditCardInfo cci)
    {
      // A fill type not matched below leaves this empty, and the target field is then set to an
      // empty string.
      string dataVal = String.Empty;

      switch (item.fillType)
      {
        case InputDevice.FormFillItem.FormFillFieldTypes.CardAccountNum:
          dataVal = cci.CardNumber;
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.CardholderFullName:
          dataVal = cci.FullNameOnCard;
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.CardType_MC_VISA_AMEX_DISC:
        case InputDevice.FormFillItem.FormFillFieldTypes.CardType_MC_VI_AM_DI_DC:
        case InputDevice.FormFillItem.FormFillFieldTypes.CardType_FullWord:
          dataVal = item.GetCardTypeString(cci.CardType);
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_M:
          dataVal = cci.ExpirationDate.Month.ToString();
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_MM:
          dataVal = cci.ExpirationDate.Month.ToString("D2");
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_YYYY:
          dataVal = cci.ExpirationDate.Year.ToString();
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_YY:
          // Keeps the last two digits of a four-digit year, so the MMSlashYY case below gives a
          // value such as "03/" plus those two digits.
          dataVal = cci.ExpirationDate.Year.ToString().Substring(2);
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_YCommaYYY:
          // N0 with the invariant culture inserts a comma after the first digit of a four-digit
          // year.
          dataVal = cci.ExpirationDate.Year.ToString("N0", CultureInfo.InvariantCulture);
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_MMSlashYY:
          dataVal = cci.ExpirationDate.Month.ToString("D2") + '/' + cci.ExpirationDate.Year.ToString().Substring(2);
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_MMSlashYYYY:
          dataVal = cci.ExpirationDate.Month.ToString("D2") + '/' + cci.ExpirationDate.Year.ToString();
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_MMYY:
          dataVal = cci.ExpirationDate.Month.ToString("D2") + cci.ExpirationDate.Year.ToString().Substring(2);
          break;
        case InputDevice.FormFillItem.FormFillFieldTypes.ExpDate_MMYYYY:
          dataVal = cci.ExpirationDate.Month.ToString("D2") + cci.ExpirationDate.Year.ToString();
          break;
      }


      // Braces are doubled for String.Format; both strings are JavaScript-escaped to fit the
      // single-quoted literals. Without a selector the target matches elements whose id or name
      // equals it, and each matched input, textarea or select gets the value and a change event.
      var js = String.Format("(function(query, useSelector, value) {{ " +
        "\t  function setValue(element, value) {{" +
        "      if (!element) return;" +
        "      if (element.nodeName == 'INPUT' || element.nodeName == 'TEXTAREA' || element.nodeName == 'SELECT') {{" +
        "        element.value = value;" +
        "        if ('createEvent' in document) {{" +
        "          var evt = document.createEvent('HTMLEvents');" +
        "          evt.initEvent('change', false, true);" +
        "           element.dispatchEvent(evt);" +
        "       }}" +
        "       else" +
        "          element.fireEvent('onchange');" +
        "     }}" +
        "   }}" +
        "   if (!useSelector)" +
        "       query = '#' + query + ', *[name=' + query + ']';" +
        "    var elements = document.querySelectorAll(query);" +
        "   for (var i = 0; i < elements.length; i++) {{" +
        "       setValue(elements[i], value);" +
        "   }}" +
        "}})('{0}', {1}, '{2}');"
        , System.Web.HttpUtility.JavaScriptStringEncode(item.fillTargetId), item.targetUsesSelector.ToString().ToLower(), System.Web.HttpUtility.JavaScriptStringEncode(dataVal));

      InjectJS(js);
    }

    /// <summary>
    /// Injects JS into all frames on the page.
    /// </summary>
    /// <param name="jsToInject">JavaScript to inject.</param>
    private void InjectJS(string jsToInject)
    {
      KioBrowserFrame[] frames;
      // Frames belong to the browser on the main thread, so off-thread calls are re-run there
      // synchronously and return.
      if (!Globals.IsMainThread)
      {
        KioApp.MainWnd.Invoke(new System.Action(() =>
        {
          InjectJS(jsToInject);
        }));
        return;
      }

      try
      {
        // Any failure, such as no active browser, is swallowed and nothing is injected.
        frames = Globals.ActiveBrowserWnd.ActiveBrowser.GetAllFrames();
        foreach (KioBrowserFrame frame in frames)
          frame.InjectJavaScript(jsToInject);
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Injects JavaScript function call into page to notify that new device data is available.
    /// </summary>
    /// <param name="url">URL to navigate to.  If (url == null), a JavaScript data event will be raised (if a page is loaded).</param>
    /// <param name="target">Target frame for URL.</param>
    private void DataNav(string url, string target)
    {
      KioBrowserFrame mainFrame;
      KioBrowserFrame[] frames;
      string jsToInject;

      // Re-runs on the main thread, as in InjectJS, before any access-list or frame work.
      if (!Globals.IsMainThread)
      {
        KioApp.MainWnd.Invoke(new System.Action(() =>
        {
          DataNav(url, target);
        }));
        return;
      }

      if (CheckACLBlock())
        return;

      try
      {
        // The main frame comes from the main browser window, while the event path uses every frame
        // of the active window; a non-empty target opens the URL through window.open, otherwise
        // the main frame loads it.
        mainFrame = Globals.MainBrowserWnd.ActiveBrowser.MainFrame;
        if (url == null)
        {
          frames = Globals.ActiveBrowserWnd.ActiveBrowser.GetAllFrames();
          // The guard keeps pages without an OnKioDeviceData handler from throwing.
          jsToInject = "if(typeof OnKioDeviceData==='function')OnKioDeviceData('" + System.Web.HttpUtility.JavaScriptStringEncode(this.Name) + "')";
          foreach (KioBrowserFrame frame in frames)
            frame.InjectJavaScript(jsToInject);
        }
        else if (!String.IsNullOrEmpty(target))
          mainFrame.InjectJavaScript("window.open('" + System.Web.HttpUtility.JavaScriptStringEncode(url) + "','" + System.Web.HttpUtility.JavaScriptStringEncode(target) + "');");
        else
          mainFrame.LoadUrl(url);
      }
      catch (Exception) { }
    }
  }

  internal abstract class KioBarCodeDevice : KioNavDevice
  {
    public KioBarCodeDevice(BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.Device devSetts)
      : base(devSetts)
    {
    }

    public override BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.KioDeviceStatus GetStatus()
    {
      // Reports Ok while the interface is open and OffLine otherwise; no other flag is produced.
      lock (Status)
        return new BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.KioDeviceStatus(Interface.IsOpen ? BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.StatusFlags.Ok : BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.StatusFlags.OffLine);
    }
  }

  internal class CodeCorpSerialDevice : KioBarCodeDevice
  {
    private SerialPort _sp;
    private string _buffer = String.Empty;

    public CodeCorpSerialDevice(BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.Device devSetts)
      : base(devSetts)
    {
      // Sets how often Poll runs, in milliseconds; with the buffering rule below, a read is sent
      // no sooner than the second poll after it starts.
      PollMs = 200;
      // 115200 baud, no parity, 8 data bits, one stop bit, with XOn/XOff flow control set below.
      _sp = new SerialPort(devSetts.deviceComPort, 115200, Parity.None, 8, StopBits.One);

      _sp.RtsEnable = true;
      _sp.DtrEnable = false;
      _sp.Handshake = Handshake.XOnXOff;

      // Interface is assigned before the polling thread starts, so GetStatus and the base code
      // find it set.
      Interface = new Devices.Interfaces.SerialDeviceInterface(this, _sp);

      // Polling starts from the constructor, so the port and buffer must be ready before this
      // call.
      this.StartOnThread();
    }

    public virtual bool IsEncrypted()
    {
      return false;
    }

    public override void Poll()
    {
      string str = _sp.ReadExisting();
      if ((str.Length == 0) && (_buffer.Length == 0))
        return;
      _buffer += str;
      // Equal lengths mean the buffer was empty before this read, so the poll only starts a new
      // buffer. Example: "AB" arrives, length 2 equals 2, wait; the next poll reads nothing, 0
      // differs from 2, and "AB" is sent.
      if (str.Length == _buffer.Length)  //  Data changed since we last read it.
        return;

      // Each completed read becomes one {"Data": text} item in DataList.
      JObject jobj = new JObject();

      jobj.Add("Data", _buffer);
      _buffer = String.Empty;
      AddData(jobj);
      // Triggers the configured send method for the data just queued, then lets the base class
      // finish its poll.
      OnDataRead(null, 0);
      base.Poll();
    }
  }
}
