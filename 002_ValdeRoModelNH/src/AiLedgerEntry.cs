/*
 * Tracks AI credit spending per user and checks it against a fixed daily limit: the check sums the
 * amounts of the user's entries created in the last 24 hours and reports true once that total
 * reaches 0.5.
 */
using System;
using NHibernate;
using System.Linq;

namespace ValdeRo.Model.NH
{
    public class AiLedgerEntry
    {
        private static readonly decimal AI_CREDIT_LIMIT = 0.5m;

        public virtual int Identity { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual DateTime CreatedOn { get; set; }
        public virtual decimal Amount { get; set; }

        private static decimal CalculateUserAiCreditUsage(User user, TimeSpan pastPeriod, ISession session)
        {
            var start = DateTime.UtcNow - pastPeriod;
            // Casting to decimal? lets a user with no matching rows sum to null instead of
            // failing, and ?? then turns that into zero usage.
            return session.Query<AiLedgerEntry>()
                .Where(x => x.UserId == user.Id && x.CreatedOn >= start)
                .Sum(x => (decimal?)x.Amount) ?? 0.0m;
        }

        /// <summary>
        /// Returns true when the user has spent at least the limit in credits during the most recent 24 hour period.
        /// </summary>
        public static bool IsUserOverAiCreditLimit(User user, ISession session)
        {
            decimal usage = AiLedgerEntry.CalculateUserAiCreditUsage(user, TimeSpan.FromHours(24), session);
            return (usage >= AI_CREDIT_LIMIT);
        }
    }
}
