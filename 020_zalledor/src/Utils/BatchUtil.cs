using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public static class BatchUtil
    {
        /// <summary>
        /// Helper method for batched updates using HQL.
        /// </summary>
        /// <param name="items">Items to update in batches</param>
        /// <param name="updateAction">Function that performs the actual HQL update for each batch</param>
        /// <param name="session">NHibernate session</param>
        /// <param name="batchSize">Number of items to process in each batch</param>
        /// <returns>Total number of affected rows</returns>
        public static async Task<int> ExecuteBatchedUpdateAsync<T>(
            IEnumerable<T> items,
            Func<T[], ISession, Task<int>> updateAction,
            ISession session,
            int batchSize = 100)
        {
            // Empty input returns 0 without calling updateAction. Items may be enumerated more
            // than once, so a one-shot sequence should be materialized first.
            if (!items.Any())
            {
                return 0;
            }

            int totalAffectedRows = 0;
            // Example: 250 items with batchSize 100 give batches of 100, 100 and 50.
            var itemBatches = items.Chunk(batchSize);

            foreach (var batch in itemBatches)
            {
                // Batches run one after another on the same session, never in parallel. If one
                // fails, earlier batches stay applied unless a surrounding transaction rolls them
                // back.
                int affectedRows = await updateAction(batch, session);
                totalAffectedRows += affectedRows;
            }

            return totalAffectedRows;
        }
    }
}
