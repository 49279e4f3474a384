/*
 * Runs a one-off conversion of rows in the valdero_User table. First, every user with type code 4
 * or 5 gets IsRpEnterprise set. Then the configured license key decides which of two updates is
 * applied to users of type 1, 2 or 3 that still have no TrialStartDate. Each step builds its own
 * command through DbUtils.GetCommand and reports the affected row count through the logger and the
 * DbOperationInfo event. Any failure is logged, raised on DbOperationError and rethrown.
 */
using System;
using System.Threading.Tasks;
using ValdeRo.Config;
using MySqlConnector;
using NLog;

namespace ValdeRo.Admin.Conversions
{
    public class AccountTrialsConverter
    {
        private readonly string _ConnectionString;
        private readonly DbDialect _DbDialect;
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        public AccountTrialsConverter(string connectionString, DbDialect dbDialect)
        {
            _ConnectionString = connectionString;
            _DbDialect = dbDialect;
        }

        /// <summary>
        /// Raised only from the catch block in Run, before the exception is rethrown, so
        /// subscribers learn of the failure even though the caller also receives it.
        /// </summary>
        public event EventHandler<StatementErrorEventArgs>? DbOperationError;

        void OnDbOperationError(string message, Exception? exception = null)
        {
            _Logger?.Error(message, exception);
            DbOperationError?.Invoke(this, new StatementErrorEventArgs(nameof(FilesystemNodeConverter), message, -1, exception));
        }

        public event EventHandler<DbOperationEventArgs>? DbOperationInfo;

        void OnDbOperationInfo(string message)
        {
            _Logger?.Info(message);
            DbOperationInfo?.Invoke(this, new DbOperationEventArgs(message));
        }

        /// <summary>
        /// The IsRpEnterprise update always runs first and is not undone if a later step fails. A
        /// null key skips the trial step entirely, leaving every TrialStartDate as it was.
        /// </summary>
        public async Task Run()
        {
            try
            {
                await SetReviewersAndTechnicalAdminsAsRpEnterprise();
                var key = ValdeRo.Config.Utils.LicenseKeyUtil.GetKey(OnPremConfiguration.Current.LicenseKey);

                if (key != null)
                {
                    if (key.IsTrial)
                        await MakeAdminsAndAuthorsTrialAndResetTrialStartDate();
                    else
                        await SetTrialStartDateAsExpiredForAdminsAndAuthors();
                }
            }
            catch (Exception e)
            {
                OnDbOperationError("Accounts Trials Conversion failed", e);
                // A bare throw keeps the original stack trace, so the caller still sees the real
                // failure after it has been reported.
                throw;
            }
        }

        private async Task SetReviewersAndTechnicalAdminsAsRpEnterprise()
        {
            using (var cmd = DbUtils.GetCommand(_DbDialect, _ConnectionString, @"UPDATE valdero_User set valdero_User.IsRpEnterprise = 1 WHERE valdero_User.TYPE IN (4, 5)"))
            {
                var rowsAffected = await cmd.ExecuteNonQueryAsync();
                OnDbOperationInfo($"{rowsAffected} users have been set as RPEnterprise");
            }
        }

        private async Task MakeAdminsAndAuthorsTrialAndResetTrialStartDate()
        {
            // Only rows whose TrialStartDate is still NULL are touched, so a second run leaves
            // dates written by an earlier run unchanged. The same statement also sets
            // IsRpEnterprise for these users.
            const string sql = "UPDATE valdero_User set TrialStartDate = @date, IsRpEnterprise = 1 WHERE valdero_User.TYPE IN (1, 2, 3) AND valdero_User.TrialStartDate IS NULL";
            // The UTC time is read once and passed as a parameter, so every updated row gets the
            // same value. GetCommand rewrites @date into the MySQL placeholder form when needed.
            using (var cmd = DbUtils.GetCommand(_DbDialect, _ConnectionString, sql, new Params() { { "@date", DateTime.UtcNow } }))
            {
                var rowsAffected = await cmd.ExecuteNonQueryAsync();
                OnDbOperationInfo($"TrialStartDate has been reset for {rowsAffected} users");
            }
        }

        private async Task SetTrialStartDateAsExpiredForAdminsAndAuthors()
        {
            // Writes a fixed literal date rather than the current time, and only for rows with no
            // TrialStartDate. The literal is part of the SQL, so no parameters are passed.
            using (var cmd = DbUtils.GetCommand(_DbDialect, _ConnectionString, @"UPDATE valdero_User set TrialStartDate = '2000-01-01' WHERE valdero_User.TYPE IN (1, 2, 3) AND valdero_User.TrialStartDate IS NULL"))
            {
                var rowsAffected = await cmd.ExecuteNonQueryAsync();
                OnDbOperationInfo($"TrialStartDate has been set as expired for {rowsAffected} users");
             }

        }
    }
}
