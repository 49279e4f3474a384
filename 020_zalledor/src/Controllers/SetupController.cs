/*
 * Drives database setup over JSON actions: checking a connection, listing databases and users,
 * creating or upgrading the schema, creating a database user, setting the admin password, saving
 * connection settings and reading or setting the license key. Every action builds its dialect and
 * connection string through GetDbDialect and GetConnectionString. When the configuration says a
 * database upgrade is needed, those two ignore the request's dialect and take host, port and
 * database from the current configuration, keeping only the request's user and password.
 * CreateDatabase and UpgradeDatabase feed statement progress into three static fields through
 * DbManager events, and GetProgressDetails reads those fields, so a client can poll while a schema
 * operation runs. SaveSettings comes after the database work: it persists the connection, clears
 * the upgrade flag, re-initializes configuration and rebuilds the session factory before touching
 * the default sub-instance's admin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using ValdeRo.Admin;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using Microsoft.Extensions.Configuration;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Utils;
using NHibernate;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using ValdeRo.Utility;
using ValdeRo.Shared;
using zalledor.Extensions;

namespace zalledor.Controllers
{
    [SetupAvailable]
    public class SetupController : BaseController
    {
        private readonly IConfiguration _Configuration;
        private readonly DbSessionManager _DbSessionManager;
        private readonly IDbSessionFactory _DbSessionFactory;
        private readonly ManageLicenseKeyUtil _ManageLicenseKeyUtil;
        private readonly IWebHostEnvironment _HostingEnvironment;
        private readonly UserActions _UserActions;

        /// <summary>
        /// The session manager and factory are used by SaveSettings to move onto the new connection
        /// and by HasRpEnterpriseUsers to query the current database; the license utility serves
        /// only SetLicenseKey.
        /// </summary>
        public SetupController(DbSessionManager dbSessionManager, IDbSessionFactory dbSessionFactory, IConfiguration configuration, IWebHostEnvironment hostingEnvironment, UserActions userActions, ManageLicenseKeyUtil manageLicenseKeyUtil)
        {
            _DbSessionManager = dbSessionManager;
            _DbSessionFactory = dbSessionFactory;
            _Configuration = configuration;
            _HostingEnvironment = hostingEnvironment;
            _UserActions = userActions;
            _ManageLicenseKeyUtil = manageLicenseKeyUtil;
        }

        /// <summary>
        /// Creates a named database and its schema, refusing a name that already exists on the
        /// server; statement errors abort the run and come back as a failure message built from the
        /// full exception string.
        /// </summary>
        [HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> CreateDatabase(string dialect, DatabaseConnection connection)
        {
            try
            {
                var dbDialect = GetDbDialect(dialect);
                // The database argument is null here because the target database does not exist
                // yet, so this string only reaches the server for listing and creating.
                var connectionString = DbUtils.BuildConnectionString(dbDialect, connection.Hostname, connection.Port, null, connection.User, connection.Password);

                var creator = new DbManager { Dialect = dbDialect, UserConnectionString = connectionString };
                var existingDbs = await creator.ListDatabases();
                // The name check ignores case, so asking for "Sales" fails when "sales" is already
                // listed.
                if (existingDbs.Contains(connection.Database, StringComparer.OrdinalIgnoreCase))
                {
                    return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage("Failed to create new database with name " + connection.Database + " because another database with this name already exists. Please provide a different name."));
                }

                // Progress is reset before the handlers are attached, so a client polling
                // GetProgressDetails does not see the log or percentage of an earlier run.
                CleanUpDbOperationStatus();

                // These handlers write the static progress fields; the error handler rethrows, so
                // a failing statement ends up in the catch below.
                creator.StatementExecuted += CurrentCreator_OnStatementExecuted;
                creator.StatementError += CurrentCreator_OnStatementError;
                creator.DbOperationStarted += OnDbOperationStarted;

                await creator.CreateDatabase(connection.Database);
                // After creation the string is swapped for the one from GetConnectionString, which
                // names a database, so the schema is built inside it rather than on the bare
                // server connection.
                creator.UserConnectionString = GetConnectionString(dbDialect, connection);
                await creator.InitializeSchema();

                creator.StatementExecuted -= CurrentCreator_OnStatementExecuted;
                creator.StatementError -= CurrentCreator_OnStatementError;
                creator.DbOperationStarted -= OnDbOperationStarted;
            }
            catch (Exception exception)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(exception.GetFullExceptionString()));
            }

            return Json(ValdeRo.Shared.Models.ResponseObject.Success);
        }

        /// <summary>
        /// Brings an existing database up to date: a database with no recorded version gets the
        /// full schema, otherwise the pending updates are applied, with the same progress reporting
        /// as CreateDatabase.
        /// </summary>
        [HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> UpgradeDatabase(string dialect, DatabaseConnection connection)
        {
            try
            {
                var dbDialect = GetDbDialect(dialect);
                var connectionString = GetConnectionString(dbDialect, connection);

                var upgrader = new DbManager { Dialect = dbDialect, UserConnectionString = connectionString };

                CleanUpDbOperationStatus();

                upgrader.StatementExecuted += CurrentCreator_OnStatementExecuted;
                upgrader.StatementError += CurrentCreator_OnStatementError;
                upgrader.DbOperationStarted += OnDbOperationStarted;

                var currentVersion = await upgrader.GetCurrentVersion();
                // A null version is treated as an empty database, so InitializeSchema runs instead
                // of UpdateSchema.
                if (currentVersion is null)
                {
                    await upgrader.InitializeSchema();
                }
                else
                {
                    var appliedUpdates = await upgrader.UpdateSchema();
                }

                upgrader.StatementExecuted -= CurrentCreator_OnStatementExecuted;
                upgrader.StatementError -= CurrentCreator_OnStatementError;
                upgrader.DbOperationStarted -= OnDbOperationStarted;
            }
            catch (Exception exception)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(exception.GetFullExceptionString()));
            }

            return Json(ValdeRo.Shared.Models.ResponseObject.Success);
        }

        /// <summary>
        /// Lists databases on the server using a connection with no database named, so it works
        /// before a database is chosen; failures return only the exception's Message.
        /// </summary>
        [HttpGet, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> ListDatabases(string dialect, DatabaseConnection connection)
        {
            try
            {
                var dbDialect = GetDbDialect(dialect);
                var connectionString = DbUtils.BuildConnectionString(dbDialect, connection.Hostname, connection.Port, null, connection.User, connection.Password);
                var manager = new DbManager { Dialect = dbDialect, UserConnectionString = connectionString };
                var dbs = await manager.ListDatabases();
                return Json(new ResponseObject<List<string>> { success = true, data = dbs });
            }
            catch (Exception exception)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(exception.Message));
            }
        }

        [HttpGet, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> ListAvailableUsers(string dialect, DatabaseConnection connection)
        {
            try
            {
                var dbDialect = GetDbDialect(dialect);
                var connectionString = GetConnectionString(dbDialect, connection);
                var manager = new DbManager { Dialect = dbDialect, UserConnectionString = connectionString };
                var usernames = await manager.ListUsers();
                return Json(new ResponseObject<List<string>> { success = true, data = usernames.ToList() });
            }
            catch (Exception exception)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(exception.Message));
            }
        }

        [HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> CreateDbUser(string dialect, DatabaseConnection connection, string newUser)
        {
            try
            {
                var dbDialect = GetDbDialect(dialect);
                var connectionString = GetConnectionString(dbDialect, connection);
                var manager = new DbManager { Dialect = dbDialect, UserConnectionString = connectionString };
                var newUserPassword = await manager.CreateLeastPrivlegedUser(newUser, connection.Database);
                return Json(new ResponseObject<string> { success = true, data = newUserPassword });
            }
            catch (Exception exception)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(exception.GetFullExceptionString()));
            }
        }

        [HttpGet, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> GetAdminEmail(string dialect, DatabaseConnection connection)
        {
            try
            {
                var dbDialect = GetDbDialect(dialect);
                var connectionString = GetConnectionString(dbDialect, connection);
                var manager = new DbManager { Dialect = dbDialect, UserConnectionString = connectionString };
                var (adminUserId, adminUserEmail) = await manager.GetAdminUser();
                return Json(new ResponseObject<string> { success = true, data = adminUserEmail });
            }
            catch (Exception e)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(e.Message));
            }
        }

        [HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> SetAdmin(DatabaseConnection connection, string adminEmail, string adminPassword)
        {
            bool isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext);
            // password lead/trail whitespace check
            if (adminPassword.Trim().Length < adminPassword.Length)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(UserActions.GetChangePasswordErrorMessage(RpErrorTypes.TrailingSpaceInPassword, isSubInstance)));
            }
            // complexity check
            if (!PasswordGenerator.ValidatePassword(adminPassword, adminEmail, HostUrlFunctions.IsSubInstance(HttpContext)))
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(UserActions.GetChangePasswordErrorMessage(RpErrorTypes.InvalidPasswordComplexity, isSubInstance)));
            }

            try
            {
                // Unlike the other actions, the dialect comes from the connection object rather
                // than a separate parameter.
                var dbDialect = GetDbDialect(connection.Dialect);
                var connectionString = GetConnectionString(dbDialect, connection);
                var manager = new DbManager { Dialect = dbDialect, UserConnectionString = connectionString };

                // The existing admin is looked up first so the password and trial date are applied
                // to that user's id.
                var (adminId, _) = await manager.GetAdminUser();
                var result = await manager.SetAdminPassword(adminEmail, adminPassword, adminId);
                // This step runs before result.Error is checked, so it happens whether or not the
                // password update reported an error.
                await manager.AddTrialDateToUserIfDoesNotExist(adminId);
                if(result.Error)
                {
                    return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(result.Message));
                }
            }
            catch (Exception e)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(e.Message));
            }
            return Json(ValdeRo.Shared.Models.ResponseObject.Success);
        }

        [HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> CheckConnection(DatabaseConnection connection)
        {
            try
            {
                var dbDialect = GetDbDialect(connection.Dialect);
                var connectionString = GetConnectionString(dbDialect, connection);
                var dbManager = new DbManager { Dialect = dbDialect, UserConnectionString = connectionString };
                var result = await dbManager.CheckConnection();
                if (result.Success)
                {
                    return Json(ValdeRo.Shared.Models.ResponseObject.Success);
                }

                // BuildErrorMessage appends the full exception text after a header line, or
                // returns the base message alone when no exception was captured.
                var errorMessage = BuildErrorMessage("Unable to connect to the server with the specified server type and connection string.", result.OperationException);
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(errorMessage));
            }
            catch (Exception exception)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(exception.Message));
            }
        }

        [HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> SaveSettings(string dialect, DatabaseConnection connection)
        {
            try
            {
                // During an upgrade the existing connection settings are left untouched; only a
                // fresh setup writes new ones.
                if (!((PublicConfiguration)ValdeRo.Config.OnPremConfiguration.Current).NeedsDbUpgrade)
                {
                    var dbDialect = GetDbDialect(dialect);
                    var connectionString = GetConnectionString(dbDialect, connection);

                    // In the testing environment the values go only into the in-memory
                    // configuration, with no settings file written.
                    if (_HostingEnvironment.IsTesting())
                    {
                        _Configuration["ConnectionStrings:ApplicationServices"] = connectionString;
                        _Configuration["DbDialect"] = dbDialect.ToString();
                    }
                    else
                    {
                        // Outside testing the settings are written to customsettings.json and the
                        // configuration is reloaded so AxConfig.Init below reads the new values.
                        AxSettingsWriter.WriteSettings(dbDialect, connectionString, GetSettingsFilePath());
                        (_Configuration as IConfigurationRoot)?.Reload();
                    }
                }

                // Setup is finished, we don't need it anymore
                ((PublicConfiguration)ValdeRo.Config.OnPremConfiguration.Current).NeedsDbUpgrade = false;

                // Re-initialization has to follow the flag change and the reload, so the rebuilt
                // session factory picks up the new connection string.
                AxConfig.Init(_Configuration, true);

                // get new session with the new connection 
                _DbSessionManager.Cleanup();
                // The old sessions are cleaned up before the factory is rebuilt, and only then is
                // a fresh session taken, which is bound to the new connection.
                _DbSessionFactory.Rebuild();
                var session = _DbSessionManager.Current();

                // The default sub-instance's first super admin is fixed up; FirstOrDefault yields
                // null when there is none, which EnsureCorrectOrganizationName tolerates.
                var defaultSubInstance = SubInstance.GetSubInstanceByGuid(SubInstance.DEFAULT_SUBINSTANCE_ID, session, false);
                var defaultAdmin = defaultSubInstance.GetSuperAdminUsers(session).FirstOrDefault();
                EnsureCorrectOrganizationName(defaultAdmin, session);
                // update legacy user fields
                await _UserActions.InitializeUser(defaultAdmin, false, session, SubInstance.DEFAULT_SUBINSTANCE_ID);
            }
            catch (Exception e)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage(e.Message));
            }

            return Json(ValdeRo.Shared.Models.ResponseObject.Success);
        }

        /// <summary>
        /// Throws the reported exception from inside the event call, so a failing statement
        /// surfaces as an exception in the DbManager call that raised it.
        /// </summary>
        private void CurrentCreator_OnStatementError(object sender, StatementErrorEventArgs e)
        {
            throw e.Exception;
        }

        /// <summary>
        /// Handlers for senders that are not a DbManager are ignored; otherwise the statement is
        /// logged and the fraction done is updated.
        /// </summary>
        private void CurrentCreator_OnStatementExecuted(object sender, StatementEventArgs e)
        {
            if (!(sender is DbManager creator))
            {
                return;
            }
            // Statements are concatenated with no separator added, so any line breaks must already
            // be in the statement text.
            _Log += e.Statement;
            // The numerator is cast to float first, so this is a real fraction: 30 of 120
            // statements gives 0.25.
            _Progress = (float)creator.StatementsCompletedCount / creator.StatementCountTotal;
        }

        /// <summary>
        /// The settings file sits in the content root, next to the application's other
        /// configuration.
        /// </summary>
        private string GetSettingsFilePath()
        {
            return System.IO.Path.Combine(_HostingEnvironment.ContentRootPath, "customsettings.json");
        }

        [HttpGet, IsJson, AllowReadOnlyMode]
        public ActionResult GetProgressDetails()
        {
            var progressDetails = new SetupProgressDetails
            {
                Progress = SetupController._Progress,
                Log = SetupController._Log,
                Operation = SetupController._CurrentOperationName
            };
            var response = new ResponseObject<SetupProgressDetails>
            {
                success = true,
                data = progressDetails
            };

            return Json(response);
        }

        /// <summary>
        /// Clears all three progress fields together so log, percentage and operation name always
        /// describe the same run.
        /// </summary>
        private static void CleanUpDbOperationStatus()
        {
            _Log = string.Empty;
            _Progress = 0f;
            _CurrentOperationName = string.Empty;
        }

        /// <summary>
        /// Records the name of the phase DbManager has just started, shown as Operation in the
        /// progress details.
        /// </summary>
        private static void OnDbOperationStarted(object sender, DbOperationEventArgs e)
        {
            _CurrentOperationName = e.Name;
        }

        /// <summary>
        /// Rebuilds the configured connection string with new credentials: host, port, database and
        /// any extra properties are parsed from the current configuration, and only user and
        /// password come from the request.
        /// </summary>
        private static string GetConnectionStringForDbUpgrade(DatabaseConnection connection)
        {
            var config = AxConfig.Current;
            var dbDialect = config.DbDialect;
            var configConnectionString = config.GetConnectionString(false);
            // The configured user and password are discarded, and otherConnectionStringProperties
            // carries remaining settings through unchanged.
            DbUtils.ParseConnectionString(configConnectionString, dbDialect, out var hostname, out var port, out var database, out _, out _, out var otherConnectionStringProperties);
            var newConnectionString = DbUtils.BuildConnectionString(dbDialect, hostname, port, database, connection.User, connection.Password, otherConnectionStringProperties);

            return newConnectionString;
        }

        [HttpGet, IsJson, AllowReadOnlyMode]
        public ActionResult HasRpEnterpriseUsers()
        {
            var session = _DbSessionManager.Current();
            var subInstance = SubInstance.GetSubInstanceByGuid(SubInstance.DEFAULT_SUBINSTANCE_ID, session, false);
            var hasRpEnterpriseUsers = subInstance.GetRpEnterpriseUsers(session).Count > 0;
            var response = new ResponseObject<bool>
            {
                success = true,
                data = hasRpEnterpriseUsers
            };

            return Json(response);
        }

        /// <summary>
        /// Renames the default sub-instance only when its display name still equals the default
        /// on-prem name, compared ignoring case, and an admin user exists; it sets Name while the
        /// test reads DisplayName.
        /// </summary>
        private static void EnsureCorrectOrganizationName(User adminUser, ISession session)
        {
            var subInstance = SubInstance.GetSubInstanceByGuid(SubInstance.DEFAULT_SUBINSTANCE_ID, session, false);
            // Don't change the org name if it's set to something else
            // and don't change it for enterprises
            if (subInstance != null && string.Equals(subInstance.DisplayName, SubInstance.DEFAULT_ONPREM_SUBINSTANCE_NAME, StringComparison.InvariantCultureIgnoreCase) && adminUser != null)
            {
                subInstance.Name = SubInstance.DEFAULT_ONPREM_ORGANIZATION_NAME;
            }
        }
        #region License Key
        [HttpGet, IsJson, AllowReadOnlyMode]
        public ActionResult GetLicenseKey()
        {
            var licenseKeyString = OnPremConfiguration.Current.LicenseKey; // raw string
            var licenseKeyData = GetLicenseKeyFromConfigString(licenseKeyString); // interpreted, decrypted string

            // A missing key also arrives here as null, so an unset key produces the same
            // decryption error message as a corrupt one.
            if (licenseKeyData == null)
            {
                return Json(ValdeRo.Shared.Models.ResponseObject.FailWithMessage("Error encountered while decrypting license key, please make sure it is valid."));
            }

            return Json(new ResponseObject<string>
            {
                success = true,
                data = licenseKeyString
            });
        }

        [HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> SetLicenseKey(string licenseKey)
        {
            try
            {
                var (keyIsValid, message) = await _ManageLicenseKeyUtil.SetLicenseKey(licenseKey);
                return Json(new ResponseObject
                {
                    success = true,
                    message = message
                });
            }
            catch (SetLicenseKeyException e)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = e.Message
                });
            }
        }

        /// <summary>
        /// Returns null both for a null input and for a key that fails to decrypt, logging only the
        /// latter case.
        /// </summary>
        private static KeyData GetLicenseKeyFromConfigString(string licenseKeyString)
        {
            KeyData licenseKeyData = null;
            if (licenseKeyString != null)
            {
                try
                {
                    licenseKeyData = LicenseKeyUtil.GetKey(licenseKeyString);
                }
                catch (Exception e)
                {
                    Log.Error("Error decrypting license key: ", e);
                    return null;
                }
            }

            return licenseKeyData;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// For a fresh setup the request's fields form the whole string; during an upgrade only the
        /// credentials come from the request.
        /// </summary>
        private static string GetConnectionString(DbDialect dbDialect, DatabaseConnection connection)
        {
            if (!AxConfig.Current.NeedsDbUpgrade)
            {
                return DbUtils.BuildConnectionString(
              dbDialect,
              connection.Hostname,
              connection.Port,
              connection.Database,
              connection.User,
              connection.Password);
            }
            else
            {
                return GetConnectionStringForDbUpgrade(connection);
            }
        }

        /// <summary>
        /// Chooses the dialect in priority order: the configured one during an upgrade, then the
        /// request's value, then the configured one again when the request gave none.
        /// </summary>
        private static DbDialect GetDbDialect(string dialect)
        {
            if (AxConfig.Current.NeedsDbUpgrade)
            {
                // Setup is being created for db upgrade
                return AxConfig.Current.DbDialect;
            }
            else if (!string.IsNullOrEmpty(dialect))
            {
                // Setup has just begun for the new install and needs to know dialect
                return (DbDialect)Enum.Parse(typeof(DbDialect), dialect);
            }
            else
            {
                // Setup being created to assist with troubleshooting or a new license key
                return AxConfig.Current.DbDialect;
            }
        }

        /// <summary>
        /// Keeps the base message first so the readable summary precedes the technical details.
        /// </summary>
        private static string BuildErrorMessage(string baseMessage, Exception exception)
        {
            if (exception == null)
            {
                return baseMessage;
            }

            return baseMessage + "\nException Details:\n" + exception.GetFullExceptionString();
        }
        #endregion Helpers

        /// <summary>
        /// These fields are static, so they are shared across controller instances and requests;
        /// that is what lets a separate GetProgressDetails request see a running operation's
        /// progress.
        /// </summary>
        private static string _Log = string.Empty;
        private static float _Progress = 0f;
        private static string _CurrentOperationName = string.Empty;
    }
}
