/*
 * Tracks digest runs; each row holds the end of the time window its run covers. Create stamps that
 * end and commits a new row, and Complete stamps CompletedOn. GetProcessingTimeRange runs from the
 * window end of the last completed earlier run to the current run's window end. A run that never
 * completes therefore leaves its window to be covered by the next one.
 */
using System;
using ValdeRo.Config;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
	public class NotificationDigestBatchLog : IdObject
	{
		public virtual Int32 Identity {get; set;}
		/// <summary>
		/// The upper bound of the window this run covers. The next run's window starts here once
		/// this run is completed.
		/// </summary>
		public virtual DateTime EndingTimeWindow {get; set;}
		public virtual DateTime? CompletedOn {get; set;}

		public static NotificationDigestBatchLog Create(ISession session, DateTime? endingTime = null, bool testEmailer = false)
		{
			// Without an override, the window ends at 03:00 UTC on the current UTC day. A call at
			// 14:20 UTC gives 03:00 that day. A call at 01:00 UTC also gives 03:00 that day, two
			// hours after now. testEmailer uses the current moment instead.
			var now = DateTime.UtcNow;
			
			// This is in UTC purposefully.
			var previousDayOf = testEmailer ? now : new DateTime(now.Year, now.Month, now.Day, 3, 0, 0);
			
			// An explicit endingTime overrides both the 03:00 choice and the testEmailer choice.
			if (endingTime != null) previousDayOf = endingTime.Value;
			
			var log = new NotificationDigestBatchLog{EndingTimeWindow = previousDayOf};
			session.BeginTransaction();
			session.Save(log);
			session.GetCurrentTransaction().Commit();
			return log;
		}
		
		public static NotificationDigestBatchLog Complete(NotificationDigestBatchLog currentLog, DateTime completeTime, ISession session)
		{
			session.BeginTransaction();
			currentLog.CompletedOn = completeTime;
			session.Update(currentLog);
			session.GetCurrentTransaction().Commit();
			return currentLog;
		}
		
		public static NotificationDigestBatchLog GetLogFromGuid(Guid id, ISession session)
		{
			return session.CreateCriteria<NotificationDigestBatchLog>()
				.Add(Restrictions.Eq("Id", id))
				.UniqueResult<NotificationDigestBatchLog>();
		}
		
		public static NotificationDigestBatchLog GetLogFromIdentity(Int32 identity, ISession session)
		{
			return session.CreateCriteria<NotificationDigestBatchLog>()
				.Add(Restrictions.Eq("Identity", identity))
				.UniqueResult<NotificationDigestBatchLog>();
		}
		
		public static NotificationDigestBatchLog GetLogFromEndingTimeWindow(DateTime time, ISession session)
		{
			// Exact match on the window end. UniqueResult returns null if no run has this end and
			// throws if two runs share it.
			return session.CreateCriteria<NotificationDigestBatchLog>()
				.Add(Restrictions.Eq("EndingTimeWindow", time))
				.UniqueResult<NotificationDigestBatchLog>();
		}

		public static NotificationDigestBatchLog GetPreviousLogFromCurrentEntry(NotificationDigestBatchLog current, ISession session)
		{
			try
			{
				// Unlike the non-digest log, only completed runs count here. An earlier run that
				// stopped before Complete is skipped, and the window reaches back to the last run
				// that finished.
				return session.CreateCriteria<NotificationDigestBatchLog>()
				.Add(Restrictions.Lt("Identity", current.Identity))
				.Add(Restrictions.IsNotNull("CompletedOn"))
				.AddOrder(Order.Desc("Identity"))
				.SetMaxResults(1)
				.UniqueResult<NotificationDigestBatchLog>();
			}
			catch
			{
				// Any query failure is passed on to the caller rather than treated as having no previous run.
				throw;
			}
		}
		
		public static Tuple<DateTime, DateTime> GetProcessingTimeRange(NotificationDigestBatchLog current, ISession session)
		{
			var previousLog = GetPreviousLogFromCurrentEntry(current, session);
			if (previousLog != null)
			{
				// Example: if the last completed run's window ended at 03:00 one day and the
				// current run ends at 03:00 the next day, the range spans those 24 hours.
				return new Tuple<DateTime, DateTime>(previousLog.EndingTimeWindow, current.EndingTimeWindow);
			}
			else
			{
				// By default, if it's the first log, go back to MIN_DATE
				return new Tuple<DateTime, DateTime>(Config.Constants.MIN_DATE, current.EndingTimeWindow);
			}
		}
	}
}
