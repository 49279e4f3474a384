/*
 * Bulk-updates user columns, and one per-organization role, through native SQL UPDATE statements
 * on the given session. Each method hands its list to BatchUtil.ExecuteBatchedUpdateAsync, which
 * splits it into chunks of batchSize and awaits one statement per chunk in turn, binding that
 * chunk's user ids to the IN list. The returned total is the sum of the rows each statement
 * reports. The statements do not go through loaded entities, so User objects already in the
 * session keep their old values.
 */
using ValdeRo.Model.NH;
using NHibernate;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public static class OrganizationSeatRoleUtils
    {
        public static async Task<int> UpdateRpEnterpriseForUsersAsync(
            List<User> users,
            bool isRpEnterprise,
            ISession session,
            int batchSize = 100)
        {
            // Example: 250 users with batchSize 100 run three statements with 100, 100 and 50 ids.
            // An empty list returns 0 without touching the database, and batchSize must be
            // positive because Chunk throws otherwise.
            int totalAffectedRows = await BatchUtil.ExecuteBatchedUpdateAsync(
                users,
                async (batch, s) =>
                {
                    // Only the id list changes between batches; isRpEnterprise stays the value
                    // captured from the outer call.
                    string sql = @"
                    UPDATE valdero_User
                    SET IsRpEnterprise = :isRpEnterprise
                    WHERE Id IN (:userIds)
                ";

                    // The affected count is per row, so a user listed twice in one chunk counts
                    // once, while a user repeated across chunks is updated and counted twice.
                    int affectedRows = await s.CreateSQLQuery(sql)
                        .SetParameter("isRpEnterprise", isRpEnterprise)
                        .SetParameterList("userIds", batch.Select(u => u.Id).ToList())
                        .ExecuteUpdateAsync();
                    return affectedRows;
                },
                session,
                batchSize
            );

            return totalAffectedRows;
        }

        public static async Task<int> UpdateTrialStartDateForUsersAsync(
            List<User> users,
            System.DateTime trialStartDate,
            ISession session,
            int batchSize = 100)
        {
            int totalAffectedRows = await BatchUtil.ExecuteBatchedUpdateAsync(
                users,
                async (batch, s) =>
                {
                    string sql = @"
                    UPDATE valdero_User
                    SET TrialStartDate = :trialStartDate
                    WHERE Id IN (:userIds)
                ";

                    int affectedRows = await s.CreateSQLQuery(sql)
                        .SetParameter("trialStartDate", trialStartDate)
                        .SetParameterList("userIds", batch.Select(u => u.Id).ToList())
                        .ExecuteUpdateAsync();
                    return affectedRows;
                },
                session,
                batchSize
            );

            return totalAffectedRows;
        }

        public static async Task<int> UpdateWhitelistDateForUsersAsync(
            List<User> users,
            System.DateTime? whitelistDate,
            ISession session,
            int batchSize = 100)
        {
            int totalAffectedRows = await BatchUtil.ExecuteBatchedUpdateAsync(
                users,
                async (batch, s) =>
                {
                    string sql = @"
                    UPDATE valdero_User
                    SET WhitelistDate = :whitelistDate
                    WHERE Id IN (:userIds)
                ";

                    // A null whitelistDate stores NULL in WhitelistDate.
                    int affectedRows = await s.CreateSQLQuery(sql)
                        .SetParameter("whitelistDate", whitelistDate)
                        .SetParameterList("userIds", batch.Select(u => u.Id).ToList())
                        .ExecuteUpdateAsync();
                    return affectedRows;
                },
                session,
                batchSize
            );

            return totalAffectedRows;
        }

        public static async Task<int> UpdateQuaratiaRpRoleForUsersAsync(
            List<User> users,
            SubInstance subInstance,
            User.UserQuaratiaRpRole quaratiaRpRole,
            ISession session,
            int batchSize = 100)
        {
            int totalAffectedRows = await BatchUtil.ExecuteBatchedUpdateAsync(
                users,
                async (batch, s) =>
                {
                    // Only membership rows for this sub-instance change, and listed users without
                    // such a row are not counted, so the total can be below users.Count.
                    string sql = @"
                    UPDATE valdero_UserToSubInstance
                    SET QuaratiaRpRole = :quaratiaRpRole
                    WHERE UserId IN (:userIds) AND SubInstanceId = :subInstanceId
                ";

                    // subInstance.Id is read only when a batch runs, so a null subInstance with an
                    // empty list still returns 0.
                    int affectedRows = await s.CreateSQLQuery(sql)
                        .SetParameter("quaratiaRpRole", quaratiaRpRole)
                        .SetParameter("subInstanceId", subInstance.Id)
                        .SetParameterList("userIds", batch.Select(u => u.Id).ToList())
                        .ExecuteUpdateAsync();
                    return affectedRows;
                },
                session,
                batchSize
            );

            return totalAffectedRows;
        }

        public static async Task<int> ClearRpAutoExpireDateForUsersAsync(
            List<User> users,
            ISession session,
            int batchSize = 100)
        {
            int totalAffectedRows = await BatchUtil.ExecuteBatchedUpdateAsync(
                users,
                async (batch, s) =>
                {
                    string sql = @"
                    UPDATE valdero_User
                    SET RpAutoExpireDate = null
                    WHERE Id IN (:userIds)
                ";

                    int affectedRows = await s.CreateSQLQuery(sql)
                        .SetParameterList("userIds", batch.Select(u => u.Id).ToList())
                        .ExecuteUpdateAsync();
                    return affectedRows;
                },
                session,
                batchSize
            );

            return totalAffectedRows;
        }
    }
}
