/*
 * Keeps usage statistics (sessions and the pages shown in them) and application log entries with
 * their named data in one local SQLite database, and offers insert, end, read-oldest-first and
 * delete calls on those rows. Init creates or upgrades the schema once per process, using a named
 * wait handle so only one process does it while others wait. Every other call gets a shared
 * connection from GetDBConnection, which runs Init first and keeps the connection in the default
 * MemoryCache until it has been idle for a while. The static methods are Synchronized, so they run
 * one at a time, and each database step also holds the connection's own lock. Errors are logged
 * through one throttle and returned as null or false, which is also what every call returns when
 * its feature flag is off.
 */
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>
    /// Every method is static and marked Synchronized, so each one locks on the type object itself;
    /// nested calls such as GetDBConnection calling Init take the same Monitor again on the same
    /// thread, which is allowed.
    /// </summary>
    internal static class ClientStatsHelper
    {
        #region Public Data Members

        /// <summary>
        /// Exposes this class to shutdown coordination through the ISW_ callbacks at the end of the
        /// class; it is built once in the static constructor and never replaced.
        /// </summary>
        public static readonly IShutdownWait ShutdownWaitObject; 

        #endregion

        #region Private Data Members

        /// <summary>
        /// Named wait handle used to run the schema work in Init in only one process; it is set to
        /// null again when Init fails.
        /// </summary>
        private static System.Threading.EventWaitHandle globalMutex;
        //Log throttle for when an error occurs
        private static readonly Log.IThrottle logThrottle;

        /// <summary>
        /// The flags are longs rather than bools so Interlocked can read and swap them atomically;
        /// Convert.ToInt64 maps true to 1 and false to 0.
        /// </summary>
        private static long _statsEnabled;
        private static long _appLogEnabled;
        /// <summary>
        /// Counts calls to Init that got past the feature check; a value above zero means schema
        /// work has already started in this process.
        /// </summary>
        private static long _init;
        private static long _isRunning;
        private static long _shouldShutdown;

        private static System.Runtime.Caching.CacheEntryRemovedCallback cc;

        #endregion

        #region Constructor

        /// <summary>
        /// Both features start switched off, so no database is touched until a caller sets
        /// StatsEnabled or AppLogEnabled.
        /// </summary>
        static ClientStatsHelper()
        {
            // The five delegates are the private ISW_ methods, which give the shutdown helper a
            // name, a running test, a shutdown request, a minimum wait time and a kill action.
            ShutdownWaitObject = new StaticShutdownWaitHelper(ISW_Description, ISW_IsRunning, ISW_Shutdown, ISW_MinWaitTime, ISW_Kill);
            logThrottle = new Log.SlidingThrottle(5, 30, LogType.All);
            _statsEnabled = Convert.ToInt64(false);
            _appLogEnabled = Convert.ToInt64(false);
            _init = 0;
            _isRunning = 0;
            _shouldShutdown = 0;
        }

        #endregion

        #region Accessors

        /// <summary>
        /// Switches the stats half of the class; every stats method returns null or false at once
        /// while this is false, before it opens any connection.
        /// </summary>
        public static bool StatsEnabled
        {
            get
            {
                return Convert.ToBoolean(Interlocked.Read(ref _statsEnabled));
            }
            set
            {
                Interlocked.Exchange(ref _statsEnabled, Convert.ToInt64(value));
            }
        }

        /// <summary>
        /// Switches the app log half of the class in the same way as StatsEnabled switches the
        /// stats half.
        /// </summary>
        public static bool AppLogEnabled
        {
            get
            {
                return Convert.ToBoolean(Interlocked.Read(ref _appLogEnabled));
            }
            set
            {
                Interlocked.Exchange(ref _appLogEnabled, Convert.ToInt64(value));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Prepares the database once per process and reports whether it is usable. It returns
        /// false when both features are off, when the schema work throws, or when waiting on
        /// another process's handle fails. GetDBConnection calls it before every normal connection,
        /// so after the first success it only has to increment _init and return true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool Init()
        {
            // The counter is not touched on this path, so turning a flag on later still lets the
            // next call do the real work.
            if ((!StatsEnabled) && (!AppLogEnabled)) return false;

            // Only the first call goes on; later calls return true at once, e.g. the counter going
            // 0 to 1 does the work and 1 to 2 returns.
            if (Interlocked.Increment(ref _init)>1)
            {
                return true;
            }

            SQLiteConnectionWithLock conn = null;
            IDisposable lck = null;

            try
            {
                // The handle is opened by a fixed name so every process of the program that runs
                // this code shares the same one.
                globalMutex = Utils.GetGlobalEventWaitHandle("BRIRONO.KioWare.Client.Platform.Shared.KioWareServer.ClientStatsHelper", false, false, out Boolean globalMutexCreated);
                // When the out flag says the handle was not created by this call, another process
                // owns the schema work, so this one waits until that process sets the handle and
                // then treats the database as ready.
                if (!globalMutexCreated)
                {
                    try
                    {
                        //Wait for wh.ever created the mutex to be done with init
                        globalMutex.WaitOne();
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    return true;
                }

                // Opens a private, uncached connection in exclusive locking mode (see
                // GetDBConnection), so no other connection can use the file while the schema is
                // changed.
                conn = GetDBConnection(true, true);
                lck = conn.Lock();
                // Every migration step runs in this single transaction, so a failure part way
                // through leaves the schema and user_version as they were.
                conn.BeginTransaction();

                // Slot i holds the scripts that take the schema from version i to version i + 1,
                // and the array length is the version the code expects.
                IEnumerable<string>[] SchemaUpdates = new IEnumerable<string>[2];

                // SQLite keeps user_version in the file header and reports 0 for a database that
                // was never stamped, so a new file runs every slot.
                int userVersion = conn.ExecuteScalar<int>("PRAGMA user_version;");
                // The script lists are built only when the file is behind, so an up-to-date file
                // goes straight to the commit.
                if (userVersion < SchemaUpdates.Length)
                {
                    List<string> scripts = new List<string>(12);
                    SchemaUpdates[0] = scripts;
                    scripts.Add("CREATE TABLE tbl_stats_master (stats_id INTEGER PRIMARY KEY, session_guid UNIQUEIDENTIFIER NOT NULL, session_begin DATETIME NOT NULL, session_end DATETIME, unit_name TEXT, win_session INTEGER NOT NULL);");
                    scripts.Add("CREATE UNIQUE INDEX IX_tbl_stats_master_session_guid ON tbl_stats_master (session_guid);");
                    scripts.Add("CREATE INDEX IX_tbl_stats_master_session_end ON tbl_stats_master (session_end);");
                    scripts.Add("CREATE INDEX IX_tbl_stats_master_win_session ON tbl_stats_master (win_session);");
                    scripts.Add("CREATE TABLE tbl_stats_det (stats_det_id INTEGER PRIMARY KEY, session_guid UNIQUEIDENTIFIER NOT NULL, screen_timestamp DATETIME NOT NULL, screen_title TEXT NOT NULL, screen_url TEXT NOT NULL, time_on_page INTEGER NOT NULL, screen_level INTEGER NOT NULL, print_count INTEGER NOT NULL, unit_name TEXT, win_session INTEGER NOT NULL);");
                    scripts.Add("CREATE INDEX IX_tbl_stats_det_session_guid ON tbl_stats_det (session_guid);");
                    scripts.Add("CREATE INDEX IX_tbl_stats_det_screen_timestamp ON tbl_stats_det (screen_timestamp);");
                    scripts.Add("CREATE INDEX IX_tbl_stats_det_screen_level ON tbl_stats_det (screen_level);");
                    scripts.Add("CREATE INDEX IX_tbl_stats_det_win_session ON tbl_stats_det (win_session);");
                    scripts.Add("CREATE TABLE tbl_app_log (app_log_id UNIQUEIDENTIFIER PRIMARY KEY NOT NULL, group_name TEXT, app_log_ts DATETIME NOT NULL, log_message TEXT NOT NULL, current_session_id UNIQUEIDENTIFIER, unit_name TEXT, win_session INTEGER NOT NULL);");
                    scripts.Add("CREATE INDEX IX_tbl_app_log_win_session ON tbl_app_log (win_session);");
                    scripts.Add("CREATE TABLE tbl_app_log_data (app_log_data_id UNIQUEIDENTIFIER PRIMARY KEY NOT NULL, app_log_id UNIQUEIDENTIFIER NOT NULL, data_name TEXT NOT NULL, data_value TEXT, unit_name TEXT, win_session INTEGER NOT NULL);");
                    scripts.Add("CREATE INDEX IX_tbl_app_log_data_app_log_id ON tbl_app_log_data (app_log_id);");
                    scripts.Add("CREATE INDEX IX_tbl_app_log_data_win_session ON tbl_app_log_data (win_session);");

                    List<string> v2 = new List<string>(2);
                    SchemaUpdates[1] = v2;
                    v2.Add("ALTER TABLE tbl_stats_det ADD COLUMN screen_num INTEGER NOT NULL DEFAULT 1");
                    v2.Add("CREATE INDEX IX_tbl_stats_det_screen_num ON tbl_stats_det (screen_num);");

                    // Starts at the file's current version, e.g. a file at version 1 runs only
                    // slot 1, which adds screen_num and its index, while a new file at 0 runs slot
                    // 0 then slot 1.
                    for (int i = userVersion; i < SchemaUpdates.Length; i++)
                    {
                        IEnumerable<string> x = SchemaUpdates[i];
                        // A null slot is skipped, so a version step with no scripts still counts
                        // towards the new user_version.
                        if (x != null)
                        {
                            foreach (string script in x)
                            {
                                conn.Execute(script);
                            }
                        }
                    }

                    // Stamps the file with the array length, 2 here, so the next process sees it
                    // as current and runs no scripts.
                    conn.ExecuteScalar<int>(string.Format("PRAGMA user_version = {0};", SchemaUpdates.Length));
                }

                // The commit comes before VACUUM because SQLite does not allow VACUUM inside an
                // open transaction.
                conn.Commit();
                conn.Execute("vacuum;");

                // Releases any other process waiting in WaitOne above; this happens only after the
                // schema is committed.
                globalMutex.Set();
                
                return true;
            }
            catch (System.Exception ex)
            {
                try
                {
                    // The handle is set even on failure so waiting processes do not block forever;
                    // they then go on as if init had worked.
                    globalMutex.Set();
                }
                catch (Exception)
                {
                }
                globalMutex = null;

                try
                {
                    if (conn != null && conn.IsInTransaction)
                    {
                        conn.Rollback();
                    }
                }
                catch (Exception)
                { }
                // Undoing the increment lets a later call try the whole init again instead of
                // returning true for a database that was never prepared.
                Interlocked.Decrement(ref _init);
                Log.Err("Error while initializing stats and app logging.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
            finally
            {
                // The lock is released before the connection is disposed, and failures in either
                // step are ignored so they cannot hide the result already chosen.
                if (null != lck)
                {
                    try 
                    {
                        lck.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    lck = null;
                }
                // Disposing this connection also ends its exclusive lock on the file, which lets
                // the cached connections used by the other methods open it.
                if (null != conn)
                {
                    try
                    {
                        conn.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    conn = null;
                }
            }
        }

        /// <summary>
        /// Returns a connection to the stats database or null. With init true it skips Init and the
        /// cache and returns a new connection in exclusive mode, owned by the caller. Otherwise it
        /// runs Init, returns the cached connection if one exists, or opens a new one and caches it
        /// unless nocache is true. Every caller here other than Init passes false and false, so
        /// they share one cached connection.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private static SQLiteConnectionWithLock GetDBConnection(bool init=false, bool nocache=false)
        {
            // Either flag is enough to open the database; the public methods check their own flag
            // before calling.
            if ((!StatsEnabled) && (!AppLogEnabled)) return null;

            try
            {
                if (!init)
                {
                    // Running Init first makes sure the schema exists before any shared connection
                    // is handed out; if Init fails no connection is returned.
                    if (!Init())
                    {
                        return null;
                    }

                    if(!nocache)
                    {
                        // The cache key is the same fixed string used when storing and in the
                        // removal callback; they must all match.
                        SQLiteConnectionWithLock cached = System.Runtime.Caching.MemoryCache.Default["BRIRONO.KioWare.Client.Platform.Shared.KioWareServer.ClientStatsHelper.GetDBConnection"] as SQLiteConnectionWithLock;
                        if (cached != null)
                        {
                            return cached;
                        }
                    }
                }

                // ReadWrite together with Create opens the file at Globals.DefaultStatsDBPath and
                // makes it if it is missing.
                SQLiteConnectionString scs = new SQLiteConnectionString(Globals.DefaultStatsDBPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, true);
                SQLiteConnectionWithLock conn = new SQLiteConnectionWithLock(scs);

                using (conn.Lock())
                {
                    // TRUNCATE makes SQLite shorten the rollback journal to zero length at commit
                    // instead of deleting it, and every connection here sets it.
                    conn.ExecuteScalar<string>("PRAGMA journal_mode=TRUNCATE;");
                    // The init connection returns before the cache step, so it is never shared and
                    // Init disposes it itself.
                    if (init)
                    {
                        //Exclusive when in init
                        conn.ExecuteScalar<string>("PRAGMA locking_mode=EXCLUSIVE;");
                        return conn;
                    }
                }

                if (!nocache)
                {
                    CacheItemPolicy ccp = new CacheItemPolicy();
                    // A sliding expiration removes the connection only after 60 seconds with no
                    // cache read, so a busy logger keeps reusing one connection.
                    ccp.SlidingExpiration = TimeSpan.FromSeconds(60);
                    // NotRemovable keeps the entry from being trimmed under memory pressure, so it
                    // leaves only through expiry or replacement, both of which run the callback
                    // below.
                    ccp.Priority = CacheItemPriority.NotRemovable;
                    // When the entry leaves the cache, the callback disposes the connection so its
                    // file handle is released.
                    ccp.RemovedCallback = (CacheEntryRemovedArguments args) =>
                    {
                        // Entries with any other key are left alone, since the callback only knows
                        // how to close this class's connection.
                        if ((args == null) || (args.CacheItem == null) || (args.CacheItem.Key != "BRIRONO.KioWare.Client.Platform.Shared.KioWareServer.ClientStatsHelper.GetDBConnection"))
                        {
                            return;
                        }
                        SQLiteConnectionWithLock cacheConn = args.CacheItem.Value as SQLiteConnectionWithLock;
                        if (cacheConn == null)
                        {
                            return;
                        }
                        // Taking the connection lock first makes disposal wait for any caller
                        // still inside a using block on this connection.
                        using (cacheConn.Lock())
                        {
                            try
                            {
                                cacheConn.Dispose();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    };

                    // Set replaces any entry under the same key, which runs the removal callback
                    // on the old connection.
                    System.Runtime.Caching.MemoryCache.Default.Set("BRIRONO.KioWare.Client.Platform.Shared.KioWareServer.ClientStatsHelper.GetDBConnection", conn, ccp);
                }

                return conn;
            }
            catch (System.Exception ex)
            {
                Log.Err("Error while creating database connection for stats and app logging.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Adds a session row and returns session.RowId as it stands after the insert, or null when
        /// stats are off, the session is null, no connection is available or the insert throws.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static long? InsertSession(ClientStatsSession session)
        {
            if (!StatsEnabled) return null;

            if (session == null)
            {
                return null;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    conn.Insert(session);
                    return session.RowId;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error inserting stats session.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool EndSession(Guid SessionId, DateTime SessionEnd) 
        {
            // Ends the session whose session_guid matches, by way of the private overload.
            return EndSession(SessionId, null, SessionEnd);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool EndSession(Int64 RowId, DateTime SessionEnd) 
        {
            // Ends the session whose stats_id matches, by way of the private overload.
            return EndSession(null, RowId, SessionEnd);
        }

        /// <summary>
        /// Updates a session object the caller already holds, keyed by its RowId. A null RowId is
        /// refused before any database work.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool EndSession(ClientStatsSession sess)
        {
            if (!StatsEnabled) return false;

            if ((sess == null) || (sess.RowId == null))
            {
                return false;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return false;
                }
                using (conn.Lock())
                {
                    // A missing end time is filled with the local clock, and the caller's object
                    // is changed too; an end time already set is kept.
                    if (!sess.EndTime.HasValue)
                    {
                        sess.EndTime = DateTime.Now;
                    }
                    // Update writes every mapped column of the object, so any other fields changed
                    // on it are saved as well.
                    conn.Update(sess);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Err("Error ending stats session instance.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
        }

        /// <summary>
        /// Shared body of the two public EndSession overloads: loads the session row by guid or by
        /// row id and writes SessionEnd into it. It returns false when neither key is given or no
        /// row matches.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private static bool EndSession(Guid? SessionId, Int64? RowId, DateTime SessionEnd) 
        {
            if (!StatsEnabled) return false;

            if ((SessionId == null) && (RowId == null))
            {
                return false;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return false;
                }
                using (conn.Lock())
                {
                    // The guid is used when both keys are present, e.g. (guid, 5) searches
                    // session_guid and ignores 5.
                    string cmd = "SELECT * FROM tbl_stats_master WHERE " +
                        (SessionId != null ? "session_guid=?" : "stats_id = ?");
                    // The key is boxed to object so one parameter can hold either a Guid or a long
                    // for the query's single placeholder.
                    object key = SessionId != null ? (object)SessionId.Value : RowId.Value;
                    ClientStatsSession sess = conn.Query<ClientStatsSession>(cmd, key).FirstOrDefault<ClientStatsSession>();
                    if (sess == null)
                    {
                        return false;
                    }
                    // Unlike EndSession(sess), the given end time always overwrites any end time
                    // already stored.
                    sess.EndTime = SessionEnd;
                    conn.Update(sess);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Err("Error ending stats session.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
        }

        /// <summary>
        /// Adds a page row for an existing session and returns page.RowId as it stands after the
        /// insert. A missing session, a null page or any database error gives null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static long? InsertPage(ClientStatsPage page)
        {
            if (!StatsEnabled) return null;

            if (page == null)
            {
                return null;
            }

            //Do all of this in a transaction to insure the caller this this call's existence
            //  Doesn't have to carry it on it's back
            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    conn.BeginTransaction();

                    try
                    {
                        //Don't allow orphaned pages
                        List<ClientStatsSession> parentsearch = conn.Query<ClientStatsSession>("SELECT * FROM tbl_stats_master WHERE session_guid=?", page.SessionId);
                        // Both the check and the insert run inside the transaction begun above, so
                        // the session cannot be deleted between them through this connection.
                        if (parentsearch.Count < 1)
                        {
                            // Throwing here routes the failure through the rollback below and then
                            // to the outer handler, which logs it and returns null.
                            throw new InvalidOperationException("Cannot insert a page for a session that doesn't exist.");
                        }

                        conn.Insert(page);

                        conn.Commit();
                    }
                    catch (Exception)
                    {
                        try
                        {
                            conn.Rollback();
                        }
                        catch (Exception)
                        {
                        }
                        // A bare throw keeps the original exception and stack trace for the log
                        // entry written by the outer catch.
                        throw;
                    }

                    return page.RowId;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error inserting stats page.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Returns the oldest ended session, by begin time, or null when there is none. Sessions
        /// still open, with session_end NULL, are never returned.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static ClientStatsSession GetFirstStatsSession()
        {
            if (!StatsEnabled) return null;

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<ClientStatsSession> sessions = conn.Query<ClientStatsSession>("SELECT * FROM tbl_stats_master WHERE session_end IS NOT NULL ORDER BY session_begin ASC LIMIT 1");
                    return sessions.FirstOrDefault<ClientStatsSession>();
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error retrieving top stats session.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Returns the first page of a session, ordered by screen_level and then by timestamp, e.g.
        /// a level 0 page always comes before a level 1 page even if it is later in time.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static ClientStatsPage GetFirstPageForSession(ClientStatsSession sess)
        {
            if (!StatsEnabled) return null;

            if (sess == null)
            {
                return null;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<ClientStatsPage> pages = conn.Query<ClientStatsPage>("SELECT * FROM tbl_stats_det WHERE session_guid = ? ORDER BY screen_level ASC, screen_timestamp ASC LIMIT 1", sess.SessionId);
                    return pages.FirstOrDefault<ClientStatsPage>();
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error retrieving first page for stats session.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Returns every ended session, oldest first, or null when stats are off or the query
        /// fails; an empty list means no ended sessions.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static List<ClientStatsSession> GetAllStatsSessions()
        {
            if (!StatsEnabled) return null;

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<ClientStatsSession> sessions = conn.Query<ClientStatsSession>("SELECT * FROM tbl_stats_master WHERE session_end IS NOT NULL ORDER BY session_begin ASC");
                    return sessions;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error retrieving stats session list.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Returns all pages of a session in the same order as GetFirstPageForSession; an empty
        /// list means the session has none.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static List<ClientStatsPage> GetAllPagesForSession(ClientStatsSession sess)
        {
            if (!StatsEnabled) return null;

            if (sess == null)
            {
                return null;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<ClientStatsPage> pages = conn.Query<ClientStatsPage>("SELECT * FROM tbl_stats_det WHERE session_guid = ? ORDER BY screen_level ASC, screen_timestamp ASC", sess.SessionId);
                    return pages;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error retrieving pages for stats session.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Finds one page whose session_guid matches no session row. The schema declares no foreign
        /// keys, so deleting a session through DeleteSession leaves its pages behind, and this
        /// query finds them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static ClientStatsPage GetFirstOrphanedPage()
        {
            if (!StatsEnabled) return null;

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<ClientStatsPage> pages = conn.Query<ClientStatsPage>("SELECT * FROM tbl_stats_det WHERE session_guid NOT IN (SELECT session_guid FROM tbl_stats_master) ORDER BY screen_level ASC, screen_timestamp ASC LIMIT 1");
                    return pages.FirstOrDefault<ClientStatsPage>();
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error retrieving first orphaned stats page.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Deletes only the session row; its pages stay in tbl_stats_det and become orphans.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool DeleteSession(ClientStatsSession sess)
        {
            if (!StatsEnabled) return false;

            if (sess == null)
            {
                return false;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return false;
                }
                using (conn.Lock())
                {
                    // Delete finds the row by the object's primary key, so the session must carry
                    // the key it was stored with.
                    conn.Delete(sess);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error deleting stats session.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
        }

        /// <summary>
        /// Deletes one page row by its primary key; true means the call did not throw, even if no
        /// row matched.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool DeletePage(ClientStatsPage page)
        {
            if (!StatsEnabled) return false;

            if (page == null)
            {
                return false;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return false;
                }
                using (conn.Lock())
                {
                    conn.Delete(page);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error deleting stats page entry.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
        }

        /// <summary>
        /// Writes an app log entry and any data items in one transaction, so either all rows are
        /// stored or none. Calling it with no data items stores only the entry.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool InsertAppLogEntry(AppLogEntry appLog, params AppLogData[] logData)
        {
            if (!AppLogEnabled) return false;

            if (appLog == null)
            {
                return false;
            }

            //Do all of this in a transaction to insure the caller this this call's existence
            //  Doesn't have to carry it on it's back
            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return false;
                }
                using (conn.Lock())
                {
                    conn.BeginTransaction();

                    try
                    {
                        conn.Insert(appLog);
                        // A caller can still pass an explicit null array, which is treated as no
                        // data.
                        if (logData != null)
                        {
                            foreach (AppLogData data in logData)
                            {
                                // Each item is linked to the entry's Id as it stands after the
                                // insert; a null item throws here, which rolls back the entry as
                                // well.
                                data.AppLogEntryId = appLog.Id;
                                conn.Insert(data);
                            }
                        }

                        conn.Commit();
                        return true;
                    }
                    catch (Exception)
                    {
                        try
                        {
                            conn.Rollback();
                        }
                        catch (Exception)
                        {
                        }
                        // The rethrown error reaches the outer catch, which logs it and returns
                        // false.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error inserting app log entry.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
        }

        /// <summary>
        /// Adds one data item on its own, with no transaction and no check that its entry exists,
        /// unlike InsertAppLogEntry and InsertPage.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool InsertAppLogData(AppLogData logData)
        {
            if (!AppLogEnabled) return false;

            if (logData == null)
            {
                return false;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return false;
                }
                using (conn.Lock())
                {
                    conn.Insert(logData);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error inserting app log data.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
        }

        /// <summary>
        /// Returns the entry with the earliest app_log_ts, or null when the table is empty or app
        /// logging is off.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static AppLogEntry GetFirstAppLogEntry()
        {
            if (!AppLogEnabled) return null;

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<AppLogEntry> apps = conn.Query<AppLogEntry>("SELECT * FROM tbl_app_log ORDER BY app_log_ts ASC LIMIT 1");
                    return apps.FirstOrDefault<AppLogEntry>();
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error getting top app log entry.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Returns one data item of the entry; there is no ORDER BY, so which matching row comes
        /// back is up to SQLite.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static AppLogData GetFirstDataForAppLog(AppLogEntry appLog)
        {
            if (!AppLogEnabled) return null;

            if (appLog == null)
            {
                return null;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<AppLogData> items = conn.Query<AppLogData>("SELECT * FROM tbl_app_log_data WHERE app_log_id = ? LIMIT 1", appLog.Id);
                    return items.FirstOrDefault<AppLogData>();
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error getting first app log data for entry.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Returns every app log entry ordered by timestamp; an empty list means the table is
        /// empty, null means it is switched off or failed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static List<AppLogEntry> GetAllAppLogEntries()
        {
            if (!AppLogEnabled) return null;

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<AppLogEntry> apps = conn.Query<AppLogEntry>("SELECT * FROM tbl_app_log ORDER BY app_log_ts ASC");
                    return apps;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error getting app log entry list.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Returns all data items linked to the entry's Id, in no stated order.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static List<AppLogData> GetAllDataForAppLog(AppLogEntry appLog)
        {
            if (!AppLogEnabled) return null;

            if (appLog == null)
            {
                return null;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<AppLogData> items = conn.Query<AppLogData>("SELECT * FROM tbl_app_log_data WHERE app_log_id = ?", appLog.Id);
                    return items;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error getting app log data for entry.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Finds one data item whose app_log_id matches no entry, e.g. one left after
        /// DeleteAppLogEntry removed its entry, or one added by InsertAppLogData for a missing
        /// entry.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static AppLogData GetFirstOrphanedAppLogData()
        {
            if (!AppLogEnabled) return null;

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return null;
                }
                using (conn.Lock())
                {
                    List<AppLogData> items = conn.Query<AppLogData>("SELECT * FROM tbl_app_log_data WHERE app_log_id NOT IN (SELECT app_log_id FROM tbl_app_log) LIMIT 1");
                    return items.FirstOrDefault<AppLogData>();
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error getting first orphaned app log data.\r\n\r\n" + ex.ToString(), logThrottle);
                return null;
            }
        }

        /// <summary>
        /// Deletes only the entry row; its data items stay and become orphans.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool DeleteAppLogEntry(AppLogEntry appLog)
        {
            if (!AppLogEnabled) return false;

            if (appLog == null)
            {
                return false;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return false;
                }
                using (conn.Lock())
                {
                    conn.Delete(appLog);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error deleting app log entry.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
        }

        /// <summary>
        /// Deletes one data item row by its primary key; true means the call did not throw.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool DeleteAppLogData(AppLogData logData)
        {
            if (!AppLogEnabled) return false;

            if (logData == null)
            {
                return false;
            }

            try
            {
                SQLiteConnectionWithLock conn = GetDBConnection(false, false);
                if (conn == null)
                {
                    return false;
                }
                using (conn.Lock())
                {
                    conn.Delete(logData);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error deleting app log data.\r\n\r\n" + ex.ToString(), logThrottle);
                return false;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Gives the shutdown helper the class name as its description.
        /// </summary>
        private static string ISW_Description()
        {
            return typeof(ClientStatsHelper).Name;
        }
        /// <summary>
        /// Reports the class as running while _isRunning is above zero.
        /// </summary>
        private static bool ISW_IsRunning()
        {
            return Interlocked.Read(ref _isRunning) > 0;
        }
        /// <summary>
        /// Stored as a long so it can be read and set with Interlocked like the feature flags; true
        /// is stored as 1.
        /// </summary>
        private static bool ShouldShutdown
        {
            get
            {
                return (Interlocked.Read(ref _shouldShutdown) != 0);
            }
            set
            {
                Interlocked.Exchange(ref _shouldShutdown, (value ? 1 : 0));
            }
        }
        /// <summary>
        /// Asking the class to shut down only raises ShouldShutdown.
        /// </summary>
        private static void ISW_Shutdown()
        {
            ShouldShutdown = true;
        }
        /// <summary>
        /// The minimum wait time given to the shutdown helper is a fixed 30 seconds.
        /// </summary>
        private static TimeSpan ISW_MinWaitTime()
        {
            return TimeSpan.FromSeconds(30);
        }
        /// <summary>
        /// Killing does the same as a normal shutdown request.
        /// </summary>
        private static void ISW_Kill()
        {
            ISW_Shutdown();
        }

        #endregion
    }
}
