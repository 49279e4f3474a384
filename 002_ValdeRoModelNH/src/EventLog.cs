using NHibernate.Linq;
using NHibernate;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Event logger.
    /// This table can be used by any function, to properly log that specific function event for tracking/performance analysis.
    /// 
    /// With this approach, a single table is used for tracking logic from disparate systems.
    /// </summary>
    public class EventLog : IdObject
    {
        // The base class is task/application semantic.
        // This table doesn't have a parent ID, since the "Parent" is generally the named application/utility
        // doing the logging
        public virtual EventTask Task { get; set; }
        /// <summary>
        /// If these values are stored as numbers, new members must be appended at the end so
        /// existing rows keep their meaning.
        /// </summary>
        public enum EventTask
        {
            // Identify the system doing the event
           NotificationEmailer
        }

        // What is being measured
        public virtual EventMetric Metric{ get; set; }
        /// <summary>
        /// Each metric carries its own unit, such as seconds, counts or bytes, and the value is
        /// always stored as text.
        /// </summary>
        public enum EventMetric
        {
            // Various units of measure (records, bytes, seconds, etc.)
            FirstQueryTime,
            AllQueryTime,
            EmailSendTime,
            QueryResultCount,
            TotalProcessTime,
            TotalEmailCount
        }

        // Value of the item logged
        public virtual string Value { get; set; }

        /// <summary>
        /// Create an event log object
        /// </summary>
        /// <param name="task">Which task this event is tied to</param>
        /// <param name="metric">What is being measured</param>
        /// <param name="value">Value captured</param>
        /// <param name="session">Database session used to interact with the database</param>
        /// <returns>The saved event log object</returns>
        public static EventLog Create(EventTask task, EventMetric metric, string value, ISession session)
        {
            EventLog O = new EventLog() { Task = task, Metric = metric, Value = value };

            // Each Create overload opens and commits its own transaction on the given session, so
            // it cannot be called while another transaction is active on that session.
            session.BeginTransaction();
            session.Save(O);
            session.Transaction.Commit();

            return O;
        }

        /// <summary>
        /// Create an event log object
        /// </summary>
        /// <param name="task">Which task this event is tied to</param>
        /// <param name="metric">What is being measured</param>
        /// <param name="value">Value captured</param>
        /// <param name="session">Database session used to interact with the database</param>
        /// <returns>The saved event log object</returns>
        public static EventLog Create(EventTask task, EventMetric metric, int value, ISession session)
        {
            // Stored with the current culture's formatting, for example 1234 becomes "1234".
            EventLog O = new EventLog() { Task = task, Metric = metric, Value = value.ToString() };

            session.BeginTransaction();
            session.Save(O);
            session.Transaction.Commit();

            return O;
        }

        /// <summary>
        /// Create an event log object
        /// </summary>
        /// <param name="task">Which task this event is tied to</param>
        /// <param name="metric">What is being measured</param>
        /// <param name="value">Value captured</param>
        /// <param name="session">Database session used to interact with the database</param>
        /// <returns>The saved event log object</returns>
        public static EventLog Create(EventTask task, EventMetric metric, long value, ISession session)
        {
            // Same as the int overload, and keeps the full 64-bit range, so byte totals above
            // int.MaxValue are not truncated.
            EventLog O = new EventLog() { Task = task, Metric = metric, Value = value.ToString() };

            session.BeginTransaction();
            session.Save(O);
            session.Transaction.Commit();

            return O;
        }
    }
}
