// Stand-in for the Windows event-log reader (System.Diagnostics.Eventing.Reader of System.Core),
// which Mono does not have. Only the types and members that the code uses. It reads what Mono's
// own event log holds when MONO_EVENTLOG_TYPE is local:<folder> (a folder a log, a file
// <record id>.log a record, as Mono writes them); without it the log is empty. A query is the
// client's: the logs its Select elements name, at the levels and within the age they ask.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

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

    /// <summary>A record of Mono's local event log.</summary>
    class LocalEventRecord : EventRecord
    {
        string _log, _source, _message;
        byte _level;
        long _id;
        int _instance;
        DateTime _time;

        public override string LogName { get { return _log; } }
        public override byte? Level { get { return _level; } }
        public override long? RecordId { get { return _id; } }
        public override int Id { get { return _instance; } }
        public override string ProviderName { get { return _source; } }
        public override DateTime? TimeCreated { get { return _time; } }
        public override EventBookmark Bookmark { get { return new EventBookmark { RecordId = _id }; } }
        public override string FormatDescription() { return _message; }

        /// <summary>
        /// InstanceID, EntryType, Source, Category, TimeGenerated and ReplacementStrings lines, then
        /// the strings, each ended by a NUL. Entry types error (1), warning (2) and information (4)
        /// are levels 2, 3 and 4.
        /// </summary>
        public static LocalEventRecord Read(string log, string file)
        {
            string[] lines = File.ReadAllLines(file);
            Func<string, string> field = name => lines.First(l => l.StartsWith(name + ": ")).Substring(name.Length + 2);
            int type = int.Parse(field("EntryType"));
            return new LocalEventRecord
            {
                _log = log,
                _id = long.Parse(Path.GetFileNameWithoutExtension(file)),
                _instance = (int)long.Parse(field("InstanceID")),
                _source = field("Source"),
                _level = (byte)(type == 1 ? StandardEventLevel.Error : type == 2 ? StandardEventLevel.Warning : StandardEventLevel.Informational),
                _time = DateTime.ParseExact(field("TimeGenerated"), "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture),
                _message = string.Join("\n", string.Join("\n", lines.SkipWhile(l => !l.StartsWith("ReplacementStrings: ")).Skip(1))
                    .Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)),
            };
        }
    }

    public class EventLogQuery
    {
        /// <summary>Each Select: its log, its levels and the greatest age (ms) it takes, if any.</summary>
        internal readonly List<Tuple<string, byte[], long?>> Selects = new List<Tuple<string, byte[], long?>>();

        public EventLogQuery(string path, PathType pathType, string query)
        {
            foreach (XElement select in XDocument.Parse(query).Descendants("Select"))
            {
                Match age = Regex.Match(select.Value, @"timediff\(@SystemTime\)<(\d+)");
                Selects.Add(Tuple.Create((string)select.Attribute("Path"),
                    Regex.Matches(select.Value, @"Level=(\d)").Cast<Match>().Select(m => byte.Parse(m.Groups[1].Value)).ToArray(),
                    age.Success ? long.Parse(age.Groups[1].Value) : (long?)null));
            }
        }

        public bool TolerateQueryErrors { get; set; }

        /// <summary>The records of the logs named that the query takes, after the record id given, in order.</summary>
        internal List<EventRecord> Records(long after)
        {
            string type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") ?? "";
            var records = new List<EventRecord>();
            if (!type.StartsWith("local:"))
                return records;
            foreach (var select in Selects)
            {
                string folder = Path.Combine(type.Substring(6), select.Item1);
                if (!Directory.Exists(folder))
                    continue;
                foreach (string file in Directory.GetFiles(folder, "*.log"))
                {
                    if (!long.TryParse(Path.GetFileNameWithoutExtension(file), out long id) || id <= after)
                        continue;
                    LocalEventRecord record = LocalEventRecord.Read(select.Item1, file);
                    if (select.Item2.Contains(record.Level.Value)
                        && (select.Item3 == null || (DateTime.Now - record.TimeCreated.Value).TotalMilliseconds < select.Item3))
                        records.Add(record);
                }
            }
            return records.OrderBy(r => r.RecordId).ToList();
        }
    }

    public class EventLogReader : IDisposable
    {
        readonly Queue<EventRecord> _records;

        public EventLogReader(EventLogQuery eventQuery, EventBookmark bookmark)
        {
            _records = new Queue<EventRecord>(eventQuery.Records(bookmark?.RecordId ?? 0));
        }

        /// <summary>The next record after the bookmark, or null.</summary>
        public EventRecord ReadEvent()
        {
            return _records.Count > 0 ? _records.Dequeue() : null;
        }

        public void Dispose() { }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        public EventRecord EventRecord { get; internal set; }
        public Exception EventException { get; internal set; }
    }

    /// <summary>Looks for new records of the query each second while enabled.</summary>
    public class EventLogWatcher : IDisposable
    {
        readonly EventLogQuery _query;
        Timer _timer;
        long _last;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            _query = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get { return _timer != null; }
            set
            {
                if (value == Enabled)
                    return;
                if (!value)
                {
                    _timer.Dispose();
                    _timer = null;
                    return;
                }
                // Only what is written from now on.
                _last = _query.Records(0).Select(r => r.RecordId.Value).DefaultIfEmpty(0).Max();
                _timer = new Timer(_ => Look(), null, 1000, 1000);
            }
        }

        void Look()
        {
            foreach (EventRecord record in _query.Records(_last))
            {
                _last = record.RecordId.Value;
                EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs { EventRecord = record });
            }
        }

        public void Dispose()
        {
            Enabled = false;
            EventRecordWritten = null;
        }
    }
}
