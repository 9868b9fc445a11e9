using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml.Linq;

using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  /// <summary>
  /// Defines the arguments needed in order to send an event log to KioWare master.
  /// </summary>
  internal sealed class SendEventLogTask : XmlServerTaskBase<bool>
  {
    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.EventStandard; }
    }

    protected override string ClientName
    {
      get { return ""; }
    }

    public EventLogEntry eventEntry
    {
      get;
      set;
    }

    public SendEventLogTask(EventLogEntry eventEntry)
    {
      this.eventEntry = eventEntry;
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      XDocument doc = PrepareBaseXml();

      XElement eventElem = new XElement("EV");

      eventElem.SetAttributeValue("Log_num", eventEntry.LogNumber.ToString());
      eventElem.SetAttributeValue("Database", eventEntry.Database.ToString());
      eventElem.SetAttributeValue("Event_ID", eventEntry.EventId.ToString());
      eventElem.SetAttributeValue("Type", eventEntry.Type.ToString());
      eventElem.SetAttributeValue("Time", ((ulong)eventEntry.TimeCreated.ToFileTimeUtc()).ToString());
      eventElem.SetAttributeValue("client_version", new Version(FileVersionInfo.GetVersionInfo(
        Assembly.GetEntryAssembly().Location).FileVersion).ToVersionCode().ToString());
      eventElem.SetAttributeValue("normal_flag", "1");
      eventElem.SetAttributeValue("urgent_flag", Convert.ToInt32(eventEntry.IsUrgent).ToString());
      eventElem.SetAttributeValue("Source", eventEntry.Source ?? "");

      eventElem.SetValue(eventEntry.Message ?? "");

      doc.Root.Add(eventElem);


      postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
    }

    protected override ServerTaskResult<bool> ProcessResult(KWSMWCommResult result)
    {
      if (!result.Success && result.Exception != null && result.Exception is MiddlewareException &&
        (result.Exception as MiddlewareException).Message.StartsWith("BADDATA\r\n"))
      {
        // If the JSON server returns BADDATA, we want to set the delete flag on this one because the server won't accept it ever.
        return new ServerTaskResult<bool>(false, result.Exception, true);
      }
      else
      {
        return new ServerTaskResult<bool>(result.Success, result.Exception, result.Success);
      }
    }

    /// <summary>
    /// Represents an EventLogEntry object to be serialized into the database.
    /// </summary>
    [Serializable]
    public class EventLogEntry
    {
      // True if this is an urgent event log.
      public bool IsUrgent;

      // Description of Database IDs (can only be one of the following):
      //     1 = KW Plat
      //     2 = Applications
      //     3 = Security
      //     4 = System
      public int Database;

      // Description of type (can only be one of the following):
      //     1 = Error
      //     2 = Warning
      //     4 = Information
      public byte Type;

      // Description of the log number, the record ID of the event.
      public long LogNumber;

      // Description of Event ID. User defined event ID.
      public int EventId;

      // Description of the provider name source for the event.
      public string Source;

      // Description of message for the server.
      public string Message;

      // Description of the time of event.
      public DateTime TimeCreated;

      // Description of the number of send attempts for this log.
      public long SendAttempts;

      // Description of the time to do the next send attempt, in milliseconds.
      public long NextSendAttemptMillis;

      // Description of the last pump id that tried to send this log, starts at 0.
      // If the current pump id is above this pump id, it means that the event was not
      // completed the last time it attempted to send.
      public long LastPumpId;

      public KWLogId KWID
      {
        get
        {
          return new KWLogId(LogNumber, TimeCreated);
        }
      }

      public class KWLogId
      {
        public long LogNumber { get; private set; }
        public DateTime TimeCreated { get; private set; }

        public KWLogId(long logNum, DateTime created)
        {
          LogNumber = logNum;
          TimeCreated = created;
        }

        public override bool Equals(object obj)
        {
          return this == obj as KWLogId;
        }
        public override int GetHashCode()
        {
          return ((Guid)this).GetHashCode();
        }
        public override string ToString()
        {
          return string.Format("{0} LogNumber: {1}, TimeCreated: {2} {3}",
            '{', LogNumber, TimeCreated, '}');
        }

        public static bool operator ==(KWLogId kwlid1, KWLogId kwlid2)
        {
          if (((object)kwlid1 == null) && ((object)kwlid2 == null))
            return true;

          if ((object)kwlid1 == null || (object)kwlid2 == null)
            return false;

          return kwlid1.LogNumber == kwlid2.LogNumber &&
            kwlid1.TimeCreated == kwlid2.TimeCreated;
        }

        public static bool operator !=(KWLogId kwlid1, KWLogId kwlid2)
        {
          return !(kwlid1 == kwlid2);
        }

        /// <summary>
        /// Saves the current value in a Guid format.
        /// Uses the first 8 bytes for the LogNumber and then 8 bytes for the TimeCreated.
        /// Use operator explicit(Guid) to convert from a Guid to KWLogId.
        /// </summary>
        /// <param name="kwlid">The KWLogId object.</param>
        /// <returns>The Guid that represents KWLogId.</returns>
        public static implicit operator Guid(KWLogId kwlid)
        {
          byte[] bBytes = new byte[16];

          Buffer.BlockCopy(BitConverter.GetBytes(kwlid.LogNumber), 0, bBytes, 0, 8);
          Buffer.BlockCopy(BitConverter.GetBytes(kwlid.TimeCreated.ToBinary()), 0, bBytes, 8, 8);

          Guid gLogId = new Guid(bBytes);

          return gLogId;
        }

        /// <summary>
        /// Retrieves the KWLogId object representation from a Guid representation.
        /// </summary>
        /// <param name="guid">KWLogId data stored in a Guid object.</param>
        /// <returns>The KWLogId object.</returns>
        public static explicit operator KWLogId(Guid guid)
        {
          byte[] bNewGuid = guid.ToByteArray();

          long logNum = BitConverter.ToInt64(bNewGuid, 0);
          long dtdt = BitConverter.ToInt64(bNewGuid, 8);
          DateTime dtCreated = DateTime.FromBinary(dtdt);

          KWLogId kwlid = new KWLogId(logNum, dtCreated);

          return kwlid;
        }
      }


      /// <summary>
      /// Returns an EventLogEntry object from the specified EventRecord object.
      /// </summary>
      /// <param name="evt">The EventRecord event.</param>
      /// <param name="isUrgent">True if this message is urgent.</param>
      /// <returns>The EventLogEntry object.</returns>
      public static EventLogEntry FromEventRecord(EventRecord evt, bool isUrgent)
      {
        EventLogEntry eventEntry = new EventLogEntry();

        switch (evt.LogName)
        {
          case "KW Platform":
            eventEntry.Database = 1;
            break;
          case "Application":
            eventEntry.Database = 2;
            break;
          case "Security":
            eventEntry.Database = 3;
            break;
          case "System":
            eventEntry.Database = 4;
            break;
          default:
            Log.DiagErr("Invalid value for EventRecord.LogName.");
            return null;
        }

        if (evt.Level == null)
        {
          Log.DiagErr("Invalid value for EventRecord.Level.");
          return null;
        }

        switch ((StandardEventLevel)evt.Level.Value)
        {
          case StandardEventLevel.Informational:
            eventEntry.Type = 4;
            break;
          case StandardEventLevel.Warning:
            eventEntry.Type = 2;
            break;
          case StandardEventLevel.Error:
            eventEntry.Type = 1;
            break;
          default:
            Log.DiagErr("Invalid value for EventRecord.Level.Value.");
            return null;
        }

        // For LogNumber, this is actually the EventLogRecordID on Windows.
        // Logging with the LogNumber is more useful for tracking *all* of the logs, because Event IDs are
        // not guaranteed to be unique with different providers (i.e. KWPlat and .NET can have the same log
        // number, but should have different Event IDs).
        eventEntry.LogNumber = evt.RecordId.Value;
        eventEntry.EventId = evt.Id;
        eventEntry.Source = evt.ProviderName;
        eventEntry.Message = evt.FormatDescription();
        eventEntry.TimeCreated = evt.TimeCreated.Value;
        eventEntry.IsUrgent = isUrgent;

        return eventEntry;
      }
    }
  }
}
