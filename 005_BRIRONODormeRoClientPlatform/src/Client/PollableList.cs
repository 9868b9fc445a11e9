/*
 * Holds callbacks grouped by priority and runs them on demand, either all priorities from Highest
 * down to Lowest or one priority only. A recursive reader-writer lock lets several Poll calls run
 * at once, while Add, Remove and ClearAll take it exclusively. Each list has one throttle, which
 * limits repeated error logs from failing callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BRIRONO.Shared.UtilityLib;

namespace BRIRONO.DormeRo.Client.Platform.Client {
	internal class PollableList {
		private ReaderWriterLockSlim _lock;
		private Dictionary<Priority, ConcurrentList<Action>> _priorityList;

		//For log throttle -- all actions held in the poll list are statically defined; thus
		//same log will be thrown no matter where --- block duplicate logs
		private Log.SimpleThrottle _logThrottle = new Log.SimpleThrottle();

		public PollableList() {
			// SupportsRecursion lets Add call Remove while it already holds the write lock. An
			// action that calls Add or Remove from inside Poll would ask for the write lock while
			// the read lock is held, and ReaderWriterLockSlim rejects that with an exception,
			// which Poll's catch logs.
			_lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
			_priorityList = new Dictionary<Priority, ConcurrentList<Action>>();
		}

		public enum Priority : byte {
			Highest = 0,
			High = 1,
			Normal = 2,
			Low = 3,
			Lowest = 4
		}

		public void Poll() { Poll(null); }
		public void Poll(Priority priority) { Poll((Priority?)priority); }
		private void Poll(Priority? priority) {
			_lock.EnterReadLock();
			try {
				// Enum.GetValues returns the values sorted, so priorities run from Highest (0) to
				// Lowest (4).
				Priority[] priorities = (Priority[])Enum.GetValues(typeof(Priority));
				ConcurrentList<Action> actions;
				foreach (Priority p in priorities) {
					if (priority == null || p == priority.Value) {
						if (_priorityList.TryGetValue(p, out actions) && actions != null) {
							foreach (var act in actions) {
								try {
									act();
								} catch (Exception ex) {
									Log.Err("An unhandled error occurred while polling:\r\n\r\n" + ex.ToString(), _logThrottle);
								}
							}
						}
					}
				}
			} finally {
				_lock.ExitReadLock();
			}
		}

		public void Add(Action act, Priority priority = Priority.Normal) {
			_lock.EnterWriteLock();
			try {
				// Removing first keeps each delegate in at most one priority, so adding it again
				// moves it. Delegates match by equality.
				Remove(act);
				ConcurrentList<Action> actions;
				if (!_priorityList.TryGetValue(priority, out actions) || actions == null) {
					actions = new ConcurrentList<Action>();
					if (_priorityList.ContainsKey(priority))
						_priorityList[priority] = actions;
					else
						_priorityList.Add(priority, actions);
				}
				actions.Add(act);
			} finally {
				_lock.ExitWriteLock();
			}
		}

		public int Remove(Action act) {
			_lock.EnterWriteLock();
			try {
				int itemsRemoved = 0;
				foreach (var key in _priorityList.Keys) {
					var actions = _priorityList[key];
					if (actions != null)
						itemsRemoved += actions.RemoveAll(a => a == act);
				}
				return itemsRemoved;
			} finally {
				_lock.ExitWriteLock();
			}
		}

		public void ClearAll() {
			_lock.EnterWriteLock();
			try {
				_priorityList.Clear();
			} finally {
				_lock.ExitWriteLock();
			}
		}
	}
}
