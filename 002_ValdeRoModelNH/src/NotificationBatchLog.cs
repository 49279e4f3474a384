/*
 * Tracks runs of a notification batch job, one row per run, ordered by the integer Identity. A run
 * calls Create, which saves and commits a new row, and later Complete, which stamps CompletedOn
 * and commits. GetProcessingTimeRange pairs the current row with the row before it to give the
 * time span this run covers.
 */
using System;
using ValdeRo.Config;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
	public class NotificationBatchLog : IdObject
	{
		public virtual Int32 Identity {get; set;}
		public virtual DateTime? CompletedOn {get; set;}

		public static NotificationBatchLog Create(ISession session)
		{
			var log = new NotificationBatchLog();
			// Each call opens a transaction on the session and commits it, so the row is committed
			// once Create returns.
			session.BeginTransaction();
			session.Save(log);
			session.GetCurrentTransaction().Commit();
			return log;
		}
		
		public static NotificationBatchLog Complete(NotificationBatchLog currentLog, DateTime completeTime, ISession session)
		{
			session.BeginTransaction();
			currentLog.CompletedOn = completeTime;
			session.Update(currentLog);
			session.GetCurrentTransaction().Commit();
			return currentLog;
		}
		
		public static NotificationBatchLog GetLogFromIdentity(Int32 identity, ISession session)
		{
			// UniqueResult returns null when no row matches and throws if more than one does.
			return session.CreateCriteria<NotificationBatchLog>()
				.Add(Restrictions.Eq("Identity", identity))
				.UniqueResult<NotificationBatchLog>();
		}
		
		public static NotificationBatchLog GetLogFromGuid(Guid id, ISession session)
		{
			return session.CreateCriteria<NotificationBatchLog>()
				.Add(Restrictions.Eq("Id", id))
				.UniqueResult<NotificationBatchLog>();
		}

		public static NotificationBatchLog GetPreviousLogFromCurrentEntry(NotificationBatchLog current, ISession session)
		{
			try
			{
				// Picks the row with the largest Identity below the current one, whether or not
				// that run completed. SetMaxResults(1) ensures UniqueResult never sees more than
				// one row.
				return session.CreateCriteria<NotificationBatchLog>()
				.Add(Restrictions.Lt("Identity", current.Identity))
				.AddOrder(Order.Desc("Identity"))
				.SetMaxResults(1)
				.UniqueResult<NotificationBatchLog>();
			}
			catch
			{
				// Any query failure is passed on to the caller rather than treated as having no previous run.
				throw;
			}
		}
		
		public static Tuple<DateTime, DateTime> GetProcessingTimeRange(NotificationBatchLog current, ISession session)
		{
			var previousLog = GetPreviousLogFromCurrentEntry(current, session);
			if (previousLog != null)
			{
				// Example: if the previous run was created at 10:00 and the current one at 10:15,
				// the range is 10:00 to 10:15. Creation times are used, not completion times.
				return new Tuple<DateTime, DateTime>(previousLog.CreatedOn, current.CreatedOn);
			}
			else
			{
				// By default, if it's the first log, go back to MIN_DATE
				return new Tuple<DateTime, DateTime>(Config.Constants.MIN_DATE, current.CreatedOn);
			}
		}
	}
}
