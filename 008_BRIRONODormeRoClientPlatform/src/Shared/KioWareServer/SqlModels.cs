/*
 * Defines the sqlite-net row classes for four tables: stats sessions, page views per session,
 * application log entries and named data attached to a log entry. Every constructor stamps the row
 * with Globals.RemoteSessionName and the current Windows session id. Child rows point at their
 * parent by value: a page row stores its session's SessionId Guid, and a log data row stores its
 * entry's Id. Each DateTime property passes through KWSUtils.FixUTCFromSQLite on every read and
 * every write.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    [SQLite.Table("tbl_stats_master")]
    internal class ClientStatsSession
    {
        public ClientStatsSession()
        {
            // A new Guid and the current UTC time are taken at construction, so each new session
            // object is a distinct session starting now.
            this.SessionId = Guid.NewGuid();
            this.StartTime = DateTime.UtcNow;
            this.RemoteHostName = Globals.RemoteSessionName;
            this.WindowsSession = OS_Win.GetCurrentSessionId();
        }

        /// <summary>
        /// Stays null until SQLite assigns the autoincrement key on insert. The setter is public
        /// because sqlite-net maps only properties with a public getter and setter.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement, SQLite.Column("stats_id")]
        public long? RowId { get; set; } = null;

        [SQLite.Unique, SQLite.Column("session_guid"), SQLite.NotNull, SQLite.Indexed]
        public Guid SessionId { get; set; }

        [SQLite.Column("session_begin"), SQLite.NotNull, SQLite.Indexed]
        public DateTime StartTime
        {
            get
            {
                // The getter stores the adjusted value back into the field before returning it, so
                // a value loaded from the database is converted on its first read and kept that
                // way.
                return this._StartTime = KWSUtils.FixUTCFromSQLite(this._StartTime);
            }
            set
            {
                this._StartTime = KWSUtils.FixUTCFromSQLite(value);
            }
        }
        private DateTime _StartTime;

        [SQLite.Column("session_end"), SQLite.Indexed]
        public DateTime? EndTime
        {
            get
            {
                return this._EndTime = KWSUtils.FixUTCFromSQLite(this._EndTime);
            }
            set
            {
                this._EndTime = KWSUtils.FixUTCFromSQLite(value);
            }
        }
        private DateTime? _EndTime = null;

        [SQLite.Ignore]
        public TimeSpan Duration
        {
            // Duration is zero while the session has no end time. For example, 10:00 to 10:05
            // gives five minutes. SQLite.Ignore keeps it out of the table.
            get
            {
                if (this.EndTime.HasValue)
                    return this.EndTime.Value - this.StartTime;
                return TimeSpan.Zero;
            }
        }

        [SQLite.Column("unit_name")]
        public String RemoteHostName { get; set; }

        [SQLite.Column("win_session"), SQLite.NotNull, SQLite.Indexed]
        public int WindowsSession { get; set; }
    }

    [SQLite.Table("tbl_stats_det")]
    internal class ClientStatsPage
    {
        public ClientStatsPage()
        {
            this.TimeStamp = DateTime.UtcNow;
            this.RemoteHostName = Globals.RemoteSessionName;
            this.WindowsSession = OS_Win.GetCurrentSessionId();
            // Page rows default to screen 1 unless the caller sets another number.
            this.ScreenNumber = 1;
        }
        public ClientStatsPage(ClientStatsSession StatsSession)
            : this(StatsSession.SessionId)
        { }
        /// <summary>
        /// this() runs first and sets the defaults, then the page is tied to the given session
        /// Guid; Unique applies only on the session table, so many page rows can share one Guid.
        /// </summary>
        public ClientStatsPage(Guid StatsSessionId)
            : this()
        {
            this.SessionId = StatsSessionId;
        }

        /// <summary>
        /// Also null until SQLite assigns the autoincrement key on insert.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement, SQLite.Column("stats_det_id")]
        public long? RowId { get; set; } = null;

        [SQLite.Indexed, SQLite.NotNull, SQLite.Column("session_guid")]
        public Guid SessionId { get; set; }

        [SQLite.Column("screen_timestamp"), SQLite.NotNull, SQLite.Indexed]
        public DateTime TimeStamp
        {
            get
            {
                return this._TimeStamp = KWSUtils.FixUTCFromSQLite(this._TimeStamp);
            }
            set
            {
                this._TimeStamp = KWSUtils.FixUTCFromSQLite(value);
            }
        }
        private DateTime _TimeStamp;

        [SQLite.Column("screen_title"), SQLite.NotNull]
        public String Title { get; set; }

        [SQLite.Column("screen_url"), SQLite.NotNull]
        public String Url { get; set; }

        [SQLite.Column("time_on_page"), SQLite.NotNull]
        public int TimeOnPage { get; set; }

        [SQLite.NotNull, SQLite.Indexed, SQLite.Column("screen_level")]
        public int ScreenLevel { get; set; } = 0;

        [SQLite.Column("print_count"), SQLite.NotNull]
        public int PrintCount { get; set; } = 0;

        [SQLite.Column("unit_name")]
        public String RemoteHostName { get; set; }

        [SQLite.Column("win_session"), SQLite.NotNull, SQLite.Indexed]
        public int WindowsSession { get; set; }

        [SQLite.Column("screen_num"), SQLite.NotNull, SQLite.Indexed]
        public int ScreenNumber { get; set; }
    }

    [SQLite.Table("tbl_app_log")]
    internal class AppLogEntry
    {
        public AppLogEntry()
        {
            // The Guid created here is the primary key itself, since this table has no
            // autoincrement column.
            this.Id = Guid.NewGuid();
            this.TimeStamp = DateTime.UtcNow;
            this.RemoteHostName = Globals.RemoteSessionName;
            this.WindowsSession = OS_Win.GetCurrentSessionId();
        }

        [SQLite.PrimaryKey, SQLite.NotNull, SQLite.Column("app_log_id")]
        public Guid Id { get; set; }

        [SQLite.Column("group_name")]
        public string GroupName { get; set; }

        [SQLite.NotNull, SQLite.Column("app_log_ts")]
        public DateTime TimeStamp
        {
            get
            {
                return this._TimeStamp = KWSUtils.FixUTCFromSQLite(this._TimeStamp);
            }
            set
            {
                this._TimeStamp = KWSUtils.FixUTCFromSQLite(value);
            }
        }
        private DateTime _TimeStamp;

        [SQLite.NotNull, SQLite.Column("log_message")]
        public string Message { get; set; }

        /// <summary>
        /// Nullable so an entry can be logged when no stats session is active.
        /// </summary>
        [SQLite.Column("current_session_id")]
        public Guid? SessionId { get; set; }

        [SQLite.Column("unit_name")]
        public String RemoteHostName { get; set; }

        [SQLite.Column("win_session"), SQLite.NotNull, SQLite.Indexed]
        public int WindowsSession { get; set; }
    }

    [SQLite.Table("tbl_app_log_data")]
    internal class AppLogData
    {
        public AppLogData()
        {
            this.Id = Guid.NewGuid();
            this.RemoteHostName = Globals.RemoteSessionName;
            this.WindowsSession = OS_Win.GetCurrentSessionId();
        }
        public AppLogData(AppLogEntry AppLogEntry)
            : this(AppLogEntry.Id)
        { }
        /// <summary>
        /// Links the data row to its log entry by Id; unlike the other tables, this one stores no
        /// timestamp of its own.
        /// </summary>
        public AppLogData(Guid AppLogEntryId)
            : this()
        {
            this.AppLogEntryId = AppLogEntryId;
        }


        [SQLite.Column("app_log_data_id"), SQLite.PrimaryKey, SQLite.NotNull]
        public Guid Id { get; set; }

        [SQLite.NotNull, SQLite.Indexed, SQLite.Column("app_log_id")]
        public Guid AppLogEntryId { get; set; }

        [SQLite.NotNull, SQLite.Column("data_name")]
        public String Name { get; set; }

        [SQLite.Column("data_value")]
        public String Value { get; set; }

        [SQLite.Column("unit_name")]
        public String RemoteHostName { get; set; }

        [SQLite.NotNull, SQLite.Indexed, SQLite.Column("win_session")]
        public int WindowsSession { get; set; }
    }
}
