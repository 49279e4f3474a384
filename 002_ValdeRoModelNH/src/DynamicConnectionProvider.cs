/*
 * Supplies NHibernate with the connection string and opens connections with it. The
 * ConnectionString getter uses either a fixed string from the provider settings or a string from
 * AxConfig that depends on a read-only flag. That flag is read once from the settings stored by
 * Configure. Before Configure runs, the getter uses AxConfig with read-only mode on. GetConnection
 * creates each connection through the configured driver and opens it. If opening fails, it logs
 * credential timing and rethrows.
 */
using System.Collections.Generic;
using System.Data.Common;
using ValdeRo.Config;
using ValdeRo.Utility;
using NHibernate.Connection;

namespace ValdeRo.Model.NH
{
    public class DynamicConnectionProvider : DriverConnectionProvider
    {
        /// <summary>
        /// Settings passed to Configure. Until then this is null, so the getter skips the fixed
        /// string and treats read-only mode as on.
        /// </summary>
        private IDictionary<string, string> _settings;
        /// <summary>
        /// Parsed on first use of the getter and then cached, so later changes to the ReadOnlyMode
        /// setting are not picked up.
        /// </summary>
        private bool? _readOnlyMode;

        #region Abstract method implementations

        protected override string ConnectionString
        {
            get
            {
                // The fixed string is used only when dynamic strings are off and the key exists.
                // If the key is missing, the AxConfig path below runs even with dynamic strings
                // off.
                if (!AxConfig.Current.UseDynamicConnectionString() && _settings?.TryGetValue("connection.connection_string", out var connectionString) == true)
                {
                    return connectionString;
                }

                if (_readOnlyMode == null)
                {
                    // Default to true if validation fails and this is only called initially
                    bool readOnlyMode = true;
                    if (_settings != null && _settings.ContainsKey("ReadOnlyMode"))
                    {
                        // A missing key keeps the default of true. A value that bool.TryParse
                        // rejects sets readOnlyMode to false, because TryParse writes false on
                        // failure. "True" and "false" parse in any letter case.
                        bool.TryParse(_settings["ReadOnlyMode"], out readOnlyMode);
                    }

                    _readOnlyMode = readOnlyMode;
                }

                return AxConfig.Current.GetConnectionString((bool)_readOnlyMode);
            }
        }

        public override void Configure(IDictionary<string, string> settings)
        {
            this._settings = settings;
            base.Configure(settings);
        }
        #endregion

        public override DbConnection GetConnection(string connectionString)
        {
            // Creating the connection through Driver means a driver subclass that wraps
            // connections, such as the profiled one, also wraps these.
            var connection = Driver.CreateConnection();
            try
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                return connection;
            }
            catch (System.Exception exc)
            {
                if (exc.Message.Contains("Access denied"))
                {
                    // Log timing data
                    var connectionStrs = connectionString.Split(';', System.StringSplitOptions.None);
                    // Only the second ';'-separated segment is logged, so for "A=x;B=y" the log
                    // shows "B=y". A string with no ';' logs nothing.
                    if (connectionStrs.Length > 1)
                    {
                        // Usually, the hostname comes in 2nd
                        string hostname = connectionStrs[1];
                        // Both ages are in minutes, measured from UtcNow back to AxConfig's last
                        // read and write credential updates.
                        Log.Error($"Access denied connecting to {hostname}, time since last credential update time: read {(System.DateTime.UtcNow - AxConfig.Current.LastReadCredentialUpdateTime).TotalMinutes} write {(System.DateTime.UtcNow - AxConfig.Current.LastWriteCredentialUpdateTime).TotalMinutes}");
                    }
                }
                // The failed connection is disposed, then the bare throw rethrows the original
                // exception with its stack trace.
                connection.Dispose();
                throw;
            }
        }
    }
}
