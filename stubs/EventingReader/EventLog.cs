// Stand-in for the Windows event-log reader (System.Diagnostics.Eventing.Reader of System.Core),
// which Mono does not have. Only the types and members that the code uses. There is no Windows
// event log here: a reader over it reads no record, and a watcher never raises its event.
using System;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public enum StandardEventLevel
    {
        LogAlways = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Informational = 4,
        Verbose = 5
    }

    /// <summary>A place in a log; it is kept as the id of the record it stands after.</summary>
    public class EventBookmark
    {
        public long RecordId { get; set; }
    }

    public abstract class EventRecord
    {
        public abstract string LogName { get; }
        public abstract byte? Level { get; }
        public abstract long? RecordId { get; }
        public abstract int Id { get; }
        public abstract string ProviderName { get; }
        public abstract DateTime? TimeCreated { get; }
        public abstract EventBookmark Bookmark { get; }
        public abstract string FormatDescription();
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
        }

        public bool TolerateQueryErrors { get; set; }
    }

    public class EventLogReader : IDisposable
    {
        public EventLogReader(EventLogQuery eventQuery, EventBookmark bookmark)
        {
        }

        /// <summary>The next record after the bookmark; the log here is empty.</summary>
        public EventRecord ReadEvent()
        {
            return null;
        }

        public void Dispose() { }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        public EventRecord EventRecord { get; internal set; }
        public Exception EventException { get; internal set; }
    }

    public class EventLogWatcher : IDisposable
    {
        public EventLogWatcher(EventLogQuery eventQuery)
        {
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled { get; set; }

        public void Dispose()
        {
            Enabled = false;
            EventRecordWritten = null;
        }
    }
}
