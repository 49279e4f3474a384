/*
 * Creates, upgrades and administers a MySQL or SQL Server database. Versioned SQL scripts are
 * embedded in the assembly, read line by line, split into statements and run in order on one open
 * connection, with a progress event after each statement and an error event on failure.
 * UpdateSchema reads the stored schema version, runs every newer script in version order, and
 * after certain versions on-premises also runs a data conversion. Any statement or conversion
 * error sets a shared flag that makes UpdateSchema stop. The connection string for every call
 * comes from GetConnectionString, and other members manage databases, a restricted login, the
 * admin account and key/value settings.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using MySqlConnector;
using NLog;
using System.Reflection;
using System.Text;
using ValdeRo.Admin.Conversions;
using EventArgs = System.EventArgs;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;

namespace ValdeRo.Admin
{
	public class DbManager
	{
		public static readonly Guid DEFAULT_INSTANCE_ID = new Guid("00DE3840-A431-482E-BEF4-573E2F1297D6");

		/// <summary>
		/// System databases that ListDatabases filters out; the Exclusions property picks the array
		/// for the current Dialect.
		/// </summary>
		private static readonly string[] MYSQL_DB_EXCLUSIONS = new[] { "innodb", "mysql", "performance_schema", "tmp" };
		private static readonly string[] SQLSERVER_DB_EXCLUSIONS = new[] { "master", "tempdb", "model", "msdb", "rdsadmin" };

		public static readonly Version ACCOUNTS_TRIALS_UPGRADE_VERSION = new Version(1, 0, 0, 42);
		private static readonly Version ORGANIZATIONS_CHANGES_SCRIPT_VERSION = new Version(1, 0, 0, 45);
		public static readonly Version FS_NODE_UPGRADE_VERSION = new Version(1, 0, 0, 55);
		/// <summary>
		/// GetCurrentVersion looks for this user id to recognise a database whose schema predates
		/// the stored version setting.
		/// </summary>
		public static readonly Guid INITIAL_ADMIN_USER_ID = new Guid("E47B7BBF-1076-488D-8660-44E9916730B1");

		/// <summary>
		/// Prepended to every clear password before hashing, so changing it makes every stored hash
		/// stop matching.
		/// </summary>
		private const string GLOBAL_SALT = "quaratia";
		private const string SCRIPTS_RESOURCE_NAME = "Scripts";
		/// <summary>
		/// Length passed to Security.GetRandomKey for the password of the login made by
		/// CreateLeastPrivlegedUser.
		/// </summary>
		private const int PASSWORD_LENGTH = 32;
		private const string ORGANIZATIONS_CHANGES_SCRIPT_NAME = "organizations-changes.sql";

		private string[] Exclusions => Dialect == DbDialect.MySQL ? MYSQL_DB_EXCLUSIONS : SQLSERVER_DB_EXCLUSIONS;

		/// <summary>
		/// Enumerable.Max on an empty sequence of reference types returns null, so with no
		/// versioned scripts this is null rather than an exception.
		/// </summary>
		public Version LatestVersion => GetDbVersionScripts().Select(x => x.Version).Max();

		public DbDialect Dialect { get; set; }
		public string UserConnectionString { get; set; }
		public string UserNameOverride { get; set; }
		public string PasswordOverride { get; set; }

		/// <summary>
		/// Raised once for each statement queued from a script, including blank ones, after it runs
		/// or is skipped.
		/// </summary>
		public event EventHandler<StatementEventArgs> StatementExecuted;
		private void OnStatementExecuted(StatementEventArgs e) => StatementExecuted?.Invoke(this, e);

		/// <summary>
		/// Both counts are reset at the start of each script, so they describe only the script
		/// currently running.
		/// </summary>
		public int StatementCountTotal { get; private set; }
		public int StatementsCompletedCount { get; private set; }

		public event EventHandler<StatementErrorEventArgs> StatementError;
		/// <summary>
		/// Set by OnStatementError; UpdateSchema checks it after each script and each data
		/// conversion and stops the loop once it is true.
		/// </summary>
		private bool _FailedScript;

		private void OnStatementError(StatementErrorEventArgs e)
		{
			_FailedScript = true;
			Logger?.Error(e.Exception);
			StatementError?.Invoke(this, e);
		}

		public event EventHandler<DbOperationEventArgs> DbOperationStarted;
		private void OnDbOperationStarted(string message)
		{
			Logger?.Info(message);
			DbOperationStarted?.Invoke(this, new DbOperationEventArgs(message));
		}

		public bool IncreaseTimestampPrecision { get; set; }

		public NLog.Logger Logger = LogManager.GetCurrentClassLogger();
		private const int StatementCommandTimeoutSeconds = 120;

		public List<ScriptItem> GetDbVersionScripts()
		{
			var dialectScriptPattern = GetDialectScriptResourcePattern(Dialect);
			var resources = Assembly.GetExecutingAssembly().GetManifestResourceNames()
				.Where(x => x.StartsWith(dialectScriptPattern, StringComparison.OrdinalIgnoreCase) && x.EndsWith(".sql", StringComparison.OrdinalIgnoreCase));
			var results = resources
				.Where(x => !x.EndsWith("create.sql", StringComparison.OrdinalIgnoreCase) && !x.EndsWith(ORGANIZATIONS_CHANGES_SCRIPT_NAME, StringComparison.OrdinalIgnoreCase))
				.Select(x =>
				{
					var name = x.Replace(dialectScriptPattern, "");
					return new ScriptItem() { Version = GetVersionFromFileName(name), ResourceName = x };
				}).ToList();

			// Insert the organization changes script right before the script for the subsequent version if it exists
			var organizationChangesScriptIndex = results.IndexOf(results.SingleOrDefault(x => x.Version == ORGANIZATIONS_CHANGES_SCRIPT_VERSION));
			if (organizationChangesScriptIndex >= 0)
			{
				var organizationChangesScript = resources.SingleOrDefault(x => x.EndsWith(ORGANIZATIONS_CHANGES_SCRIPT_NAME, StringComparison.OrdinalIgnoreCase));
				if (!string.IsNullOrEmpty(organizationChangesScript))
				{
					results.Insert(organizationChangesScriptIndex, new ScriptItem() { Version = ORGANIZATIONS_CHANGES_SCRIPT_VERSION, ResourceName = organizationChangesScript });
				}
			}

			return results;
		}

		private Version GetVersionFromFileName(string name)
		{
			var noExtension = name.Replace(".sql", "");
			var fileNameParts = noExtension.Split('-');
			return new Version(int.Parse(fileNameParts[0]), int.Parse(fileNameParts[1]), int.Parse(fileNameParts[2]), int.Parse(fileNameParts[3]));
		}

		/// <summary>
		/// IF NOT EXISTS makes a repeated call a no-op. The name is quoted with backticks on MySQL
		/// and brackets on SQL Server, with the closing quote character doubled so it cannot end
		/// the identifier early.
		/// </summary>
		public async Task CreateDatabase(string dbName)
		{
			var sql = Dialect == DbDialect.MySQL ?
				$"CREATE DATABASE IF NOT EXISTS `{dbName?.Replace("`", "``")}` char set = utf8;" :
				$"IF NOT EXISTS(SELECT * FROM sys.databases WHERE name = '{dbName?.Replace("'", "''")}') CREATE DATABASE [{dbName?.Replace("]", "]]")}];";
			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), sql, null, true))
			{
				await cmd.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Runs the dialect's create.sql, then UpdateSchema applies every versioned script newer
		/// than the version the new tables report.
		/// </summary>
		public async Task InitializeSchema()
		{
			await ValidateSettings();
			var createTableScriptResource = $"{GetDialectScriptResourcePattern(Dialect)}create.sql";
			OnDbOperationStarted("Initializing schema");
			await ExecuteScript(createTableScriptResource);

			await UpdateSchema();
		}

		/// <summary>
		/// Writes one file with create.sql first and then every versioned script in version order,
		/// each followed by a newline, creating the target directory if needed.
		/// </summary>
		public async Task CollectScriptAsync(string path)
		{
			var scripts = GetDbVersionScripts().OrderBy(item => item.Version).Select(item => item.ResourceName).ToList();
			scripts.Insert(0, GetDialectScriptResourcePattern(Dialect) + "create.sql");
			var sb = new StringBuilder();

			foreach (var script in scripts)
			{
				using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(script))
				using (var reader = new StreamReader(resourceStream))
					sb.Append(await reader.ReadToEndAsync()).Append(Environment.NewLine);
			}

			var result = sb.ToString();
			var directory = Path.GetDirectoryName(path);
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);
			File.WriteAllText(path, result);
		}

		/// <summary>
		/// Gives the resource prefix, for example "Assembly.Scripts.MySQL.", so resource folder
		/// names must match the DbDialect member names exactly.
		/// </summary>
		protected string GetDialectScriptResourcePattern(DbDialect dialect)
		{
			var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
			return $"{assemblyName}.{SCRIPTS_RESOURCE_NAME}.{dialect.ToString()}.";
		}

		private async Task ExecuteScript(string scriptResourceName)
		{
			if (Dialect == DbDialect.MySQL)
			{
				await ExecuteScriptMySql(scriptResourceName);
			}
			else
			{
				await ExecuteScriptSqlServer(scriptResourceName);
			}
		}

		public async Task<IEnumerable<Version>> UpdateSchema()
		{
			var currentVersion = await GetCurrentVersion();
			var version = currentVersion ?? new Version(1, 0, 0, 0);
			var results = GetDbVersionScripts().Where(x => x.Version > version);
			var sortedResults = results.OrderBy(x => x.Version);
			var runScriptsResults = new List<Version>();
			foreach (var item in sortedResults)
			{
				OnDbOperationStarted($"Upgrading to schema version: {item.Version}");
				await ExecuteScript(item.ResourceName);
				if (_FailedScript) break;
				runScriptsResults.Add(item.Version);

				await ExecuteAdvancedDbDataUpgrade(item);
				if (_FailedScript) break;
			}

			return runScriptsResults;
		}

		/// <summary>
		/// Splits a T-SQL script into batches on lines that read GO, ignoring case and spaces.
		/// Lines after the final GO are never queued, so each batch needs a closing GO line. The
		/// line number stored for a batch is that of its GO line.
		/// </summary>
		private async Task ExecuteScriptSqlServer(string scriptResourceName)
		{
			var statements = new List<(string statement, int sqlLineNo)>();
			int sqlLineNo = 0;
			using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(scriptResourceName))
			using (var reader = new StreamReader(resourceStream))
			{
				var sb = new StringBuilder();
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					sqlLineNo++;
					if (line.Trim().ToUpper() == "GO")
					{
						statements.Add((sb.ToString(), sqlLineNo));
						sb = new StringBuilder();
						continue;
					}

					sb.AppendLine(line);
				}
			}

			StatementCountTotal = statements.Count;
			StatementsCompletedCount = 0;
			using (var conn = await OpenConnection())
			{
				// Statements run one at a time on the same connection. The first failure raises
				// the error event and returns, so the remaining statements are skipped and the
				// completed count shows how far the script got.
				foreach (var s in statements)
				{
					var cmdTxt = s.statement;
					if (!string.IsNullOrWhiteSpace(cmdTxt))
					{
						try
						{
							await ExecuteStatement(cmdTxt, conn);
						}
						catch (Exception exc)
						{
							OnStatementError(new StatementErrorEventArgs(scriptResourceName, cmdTxt, s.sqlLineNo, exc));
							return;
						}
					}

					StatementsCompletedCount++;
					OnStatementExecuted(new StatementEventArgs(scriptResourceName, cmdTxt, s.sqlLineNo));
				}
			}

		}

		/// <summary>
		/// Only MySQL is checked. If log_bin_trust_function_creators is not ON, it tries SET
		/// GLOBAL, which needs server privileges, then reads the value again and logs an error and
		/// returns false if it is still not ON.
		/// </summary>
		private async Task<bool> ValidateSettings()
		{
			if (Dialect == DbDialect.MySQL)
			{
				using (var conn = await OpenConnection())
				using (var sqlCommand = new MySqlCommand("show variables like 'log_bin_trust_function_creators'", conn as MySqlConnection))
				using (var reader = await DbUtils.RealExecuteReaderAsync(sqlCommand, CommandBehavior.SingleRow))
				{
					reader.Read();
					if (!reader["Value"].Equals("ON"))
					{
						// The first reader is closed before the second command runs because a
						// connection allows only one open reader.
						reader.Close();
						using (var updateCommand = new MySqlCommand("SET GLOBAL log_bin_trust_function_creators = 1; show variables like 'log_bin_trust_function_creators';", conn as MySqlConnection))
						using (var reader2 = await DbUtils.RealExecuteReaderAsync(updateCommand, CommandBehavior.SingleRow))
						{
							reader2.Read();
							if (!reader2["Value"].Equals("ON"))
							{
								Logger.Error("Creating the db requires the MySQL Parameter log_bin_trust_function_creators be set to 'ON.' Please set this parameter and try again.");
								return false;
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Splits a MySQL script into statements, honouring DELIMITER lines so routine bodies that
		/// contain semicolons stay in one statement. Text after the last delimiter is not queued.
		/// </summary>
		private async Task ExecuteScriptMySql(string scriptResourceName)
		{
			var statements = new List<(string statement, int sqlLineNo)>();
			int sqlLineNo = 0;
			
			var defaultDelimiter = ";";
			var delimiter = defaultDelimiter;
			using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(scriptResourceName))
			using (var reader = new StreamReader(resourceStream))
			{
				var sb = new StringBuilder();
				string line;

				while ((line = reader.ReadLine()) != null)
				{
					// A line such as "DELIMITER $$" switches the delimiter to "$$" (upper-cased)
					// and discards any buffered text. Neither this line nor the line that ends a
					// custom-delimited statement adds to sqlLineNo, so the stored numbers count
					// only the other lines.
					if (line.StartsWith("DELIMITER", StringComparison.OrdinalIgnoreCase))
					{
						delimiter = line.ToUpper().Replace("DELIMITER ", "");
						sb = new StringBuilder();
					}
					else if (!delimiter.Equals(defaultDelimiter) && line.EndsWith(delimiter))
					{
						// Every occurrence of the custom delimiter in the line is removed, not
						// only the trailing one.
						var lineWithOutDelimiter = line.Replace(delimiter, "");
						sb.AppendLine(lineWithOutDelimiter);
						statements.Add((sb.ToString(), sqlLineNo));
						sb = new StringBuilder();
					}
					else
					{
						sqlLineNo++;

						// Rewrites column types and defaults to microsecond precision. Only
						// matches with the shown spaces or comma count, so " created TIMESTAMP NOT
						// NULL" becomes " created TIMESTAMP(6) NOT NULL", while a line that ends a
						// custom-delimited statement is never rewritten.
						if (IncreaseTimestampPrecision)
						{
							line = Regex.Replace(line, " TIMESTAMP ", " TIMESTAMP(6) ", RegexOptions.IgnoreCase);
							line = Regex.Replace(line, " DATETIME ", " DATETIME(6) ", RegexOptions.IgnoreCase);
							line = Regex.Replace(line, @" DATETIME\(0\) ", " DATETIME(6) ", RegexOptions.IgnoreCase);
							line = Regex.Replace(line, @" CURRENT_TIMESTAMP\(0\),", " CURRENT_TIMESTAMP(6),", RegexOptions.IgnoreCase);
							line = Regex.Replace(line, " CURRENT_TIMESTAMP,", " CURRENT_TIMESTAMP(6),", RegexOptions.IgnoreCase);
							line = Regex.Replace(line, " CURRENT_TIMESTAMP ", " CURRENT_TIMESTAMP(6) ", RegexOptions.IgnoreCase);
						}
						sb.AppendLine(line);
						// With the default delimiter the semicolon stays in the statement text
						// sent to the server.
						if (line.EndsWith(delimiter))
						{
							statements.Add((sb.ToString(), sqlLineNo));
							sb = new StringBuilder();
						}
					}
				}
			}

			StatementCountTotal = statements.Count;
			StatementsCompletedCount = 0;
			using (var conn = await OpenConnection())
			{
				foreach (var s in statements)
				{
					var cmdTxt = s.statement;
					if (!string.IsNullOrWhiteSpace(cmdTxt))
					{
						try
						{
							await ExecuteStatement(cmdTxt, conn);
						}
						catch (Exception exc)
						{
							OnStatementError(new StatementErrorEventArgs(scriptResourceName, cmdTxt, s.sqlLineNo, exc));
							return;
						}
					}

					StatementsCompletedCount++;
					OnStatementExecuted(new StatementEventArgs(scriptResourceName, cmdTxt, s.sqlLineNo));
				}
			}
		}

		/// <summary>
		/// Does nothing unless AxConfig.ON_PREM is set; otherwise it runs the conversion that
		/// belongs to the script version just applied.
		/// </summary>
		private async Task ExecuteAdvancedDbDataUpgrade(ScriptItem item)
		{
			if (!AxConfig.ON_PREM)
				return;

			if (item.Version == ACCOUNTS_TRIALS_UPGRADE_VERSION)
			{
				OnDbOperationStarted("Performing Accounts Trials Update");
				await PerformAccountsTrialsConversion();
			}

			if (item.Version == FS_NODE_UPGRADE_VERSION)
			{
				OnDbOperationStarted("Performing Filesystem Node Conversion");
				await PerformFilesystemNodeConversion();
			}
		}

		/// <summary>
		/// Batch sizes and the starting identity come from AxConfig.Current. The converter's error
		/// events go through OnStatementError, so a conversion failure sets the flag that stops
		/// UpdateSchema.
		/// </summary>
		private async Task PerformFilesystemNodeConversion()
		{
			var converter = new FilesystemNodeConverter(GetConnectionString(), Dialect, AxConfig.Current.FsConversionBatchSize, AxConfig.Current.FsConversionPersistBatchSize);
			converter.DbOperationError += OnDataUpgradeError;
			converter.DbOperationInfo += OnDataUpgradeInfo;
			await converter.Run(AxConfig.Current.StartingFsConversionIdentity);
			converter.DbOperationError -= OnDataUpgradeError;
			converter.DbOperationInfo -= OnDataUpgradeInfo;
		}

		private async Task PerformAccountsTrialsConversion()
		{
			var converter = new AccountTrialsConverter(GetConnectionString(), Dialect);
			converter.DbOperationError += OnDataUpgradeError;
			converter.DbOperationInfo += OnDataUpgradeInfo;
			await converter.Run();
			converter.DbOperationError -= OnDataUpgradeError;
			converter.DbOperationInfo -= OnDataUpgradeInfo;
		}

		private void OnDataUpgradeInfo(object sender, DbOperationEventArgs e)
		{
			OnDbOperationStarted(e.Name);
		}

		private void OnDataUpgradeError(object sender, StatementErrorEventArgs e)
		{
			OnStatementError(e);
		}

		/// <summary>
		/// With neither override set, the stored string is used unchanged. Otherwise the string is
		/// parsed and rebuilt with the parsed user name and password replaced by the two override
		/// values as they are, keeping host, port, database and other properties.
		/// </summary>
		private string GetConnectionString()
		{
			if (UserNameOverride == null && PasswordOverride == null)
			{
				return UserConnectionString;
			}

			DbUtils.ParseConnectionString(UserConnectionString, Dialect, out string hostName, out int? port, out string dbName, out string userName, out string password, out Dictionary<string, string> additionalConnProps);
			return DbUtils.BuildConnectionString(Dialect, hostName, port, dbName, UserNameOverride, PasswordOverride, additionalConnProps);
		}

		/// <summary>
		/// Returns an already open connection; the caller owns it and must dispose it.
		/// </summary>
		public async Task<DbConnection> OpenConnection()
		{
			var connStr = GetConnectionString();
			DbConnection conn = Dialect == DbDialect.MySQL ? new MySqlConnection(connStr) : new SqlConnection(connStr);
			await conn.OpenAsync();
			return conn;
		}

		public DbCommand CreateDbCommand(string commandText, DbConnection conn)
		{
			if (Dialect == DbDialect.MySQL)
			{
				return new MySqlCommand(commandText, conn as MySqlConnection);
			}

			return new SqlCommand(commandText, conn as SqlConnection);
		}

		/// <summary>
		/// Each statement gets a 120-second timeout. Exceptions pass to the caller, which turns
		/// them into the error event, and the command is disposed either way.
		/// </summary>
		private async Task<int> ExecuteStatement(string currentStatement, DbConnection conn)
		{
			DbCommand cmd = CreateDbCommand(currentStatement, conn);
			try
			{
				cmd.CommandTimeout = StatementCommandTimeoutSeconds;
				return await cmd.ExecuteNonQueryAsync();
			}
			finally
			{
				if (cmd != null)
					await cmd.DisposeAsync();
			}
		}

		/// <summary>
		/// The clear password, prefixed with GLOBAL_SALT, is hashed by Encryption.GetHashedString;
		/// the hex form of 16 random salt bytes is put in front of that text, and the UTF-8 bytes
		/// are hashed with SHA-512 into a 64-byte value. Checking a password means repeating these
		/// steps with the stored salt.
		/// </summary>
		public static void GetHashAndSalt(string clearPassword, out byte[] hashedDbPassword, out byte[] salt)
		{
			var hashedPassword = Encryption.GetHashedString(GLOBAL_SALT + clearPassword);
			salt = GenSalt(16);

			var joinedBytes = Encoding.UTF8.GetBytes(Encryption.ByteArrayToHexString(salt) + hashedPassword);
			hashedDbPassword = System.Security.Cryptography.SHA512.HashData(joinedBytes);
		}

		private static byte[] GenSalt(int bytes = 16)
		{
			return System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes);
		}

		public async Task<DbResult> SetAdminPassword(string email, string password, Guid userId)
		{
			GetHashAndSalt(password, out var hash, out var salt);

			// ExecuteScalar returns only the first matching id. A match that belongs to a
			// different user stops the change, while a match on the same user is allowed.
			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), "SELECT id from valdero_User where Email like @email", new Params { { "email", email } }))
			{
				var existingId = await cmd.ExecuteScalarAsync<Guid?>();
				if (existingId.HasValue && existingId != userId)
				{
					return new DbResult { Error = true, Message = "There is already an account in use with that email. Please choose another email for the admin account." };
				}
			}

			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), "UPDATE valdero_User set Email = @email, HashedPassword = @hash, Salt = @salt WHERE id = @id", new Params { { "@email", email }, { "@hash", hash }, { "@salt", salt }, { "@id", userId } }))
			{
				// Succeeds only if exactly one row changed, so an unknown userId returns an error
				// result instead of throwing.
				return await cmd.ExecuteNonQueryAsync() == 1 ? DbResult.Success() : new DbResult { Error = true, Message = "Admin was not updated" };
			}
		}

		private class AdminUserRow
		{
			public Guid Id { get; set; }
			public string Email { get; set; }
		}
		public async Task<(Guid Id, string Email)> GetAdminUser()
		{
			// The admin is the user with the super admin type on the default sub-instance. If several
			// match, the first row returned is used.
			var select = "SELECT u.id, u.Email from valdero_User AS u INNER JOIN valdero_UserToSubInstance AS uts ON u.id = uts.UserId where uts.Type = @type AND uts.SubInstanceId = @subInstanceId";
			var parameters = new Params
			{
				{ "@type", (int) User.UserType.SubInstanceSuperAdmin },
				{ "@subInstanceId", SubInstance.DEFAULT_SUBINSTANCE_ID }
			};

			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), select, parameters))
			{
				await cmd.Connection.RealOpenAsync();
				var user = (await cmd.ExecuteToResultsAsync<AdminUserRow>()).FirstOrDefault();
				// An empty result throws rather than returning an empty tuple.
				if (user == null)
					throw new Exception("Admin not found");

				return (user.Id, user.Email);
			}
		}

		/// <summary>
		/// Returns the SchemaVersion setting parsed as a Version, or null when the row is missing.
		/// A malformed value makes the Version constructor throw.
		/// </summary>
		public async Task<Version> GetCurrentVersion()
		{
			string version = null;
			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), "SELECT SettingValue from valdero_OnPremSetting where SettingKey = 'SchemaVersion';"))
			{
				await cmd.Connection.RealOpenAsync();
				try
				{
					version = (string)(await cmd.ExecuteScalarAsync());
				}
				catch (DbException)
				{
					// Table does not exist
					// Check if original table setup
					using (var cmd2 = DbUtils.GetCommand(Dialect, GetConnectionString(), "SELECT id from valdero_User where id = @id", new Params { { "id", INITIAL_ADMIN_USER_ID } }))
					{
						try
						{
							var user = await cmd2.ExecuteScalarAsync<Guid?>();
							if (user.HasValue) return new Version(1, 0, 0, 0);
						}
						catch (DbException)
						{
							// Table does not exist
							return null;
						}
					}
				}
			}

			return version != null ? new Version(version) : null;
		}

		/// <summary>
		/// Fills a dialect template with the given user and schema names, overriding its
		/// placeholder names, with identifier quotes doubled. MySQL replaces them only for
		/// non-blank values and SQL Server for any non-null value. The random password is written
		/// into the SQL text as a quoted literal and returned, because the caller has no other way
		/// to learn it.
		/// </summary>
		public async Task<string> CreateLeastPrivlegedUser(string user = null, string dbOrSchema = null)
		{
			string createUser;
			if (Dialect == DbDialect.MySQL)
			{
				createUser = @"create user `axshare_user` identified by @password;

grant select, insert, update, delete, execute
on `axshare`.* to `axshare_user`;";

				if (!string.IsNullOrWhiteSpace(user)) createUser = createUser.Replace("axshare_user", user.Replace("`", "``"));
				if (!string.IsNullOrWhiteSpace(dbOrSchema)) createUser = createUser.Replace("`axshare`.", "`" + dbOrSchema.Replace("`", "``") + "`.");
			}
			else
			{
				// On SQL Server the login gets a database user with read and write roles in
				// whichever database the connection string selects.
				createUser = @"
create login [axshare_user] with password = @password;
create user [axshare_user] with default_schema = [axshare];
exec sp_addrolemember db_datareader, 'axshare_user';
exec sp_addrolemember db_datawriter, 'axshare_user';";

				if (user != null) createUser = createUser.Replace("[axshare_user]", "[" + user.Replace("]", "]]") + "]").Replace("'axshare_user'", "'" + user.Replace("'", "''") + "'");
				if (dbOrSchema != null) createUser = createUser.Replace("default_schema = [axshare]", "default_schema = [" + dbOrSchema.Replace("]", "]]") + "]");
			}

			var randomPassword = Security.GetRandomKey(PASSWORD_LENGTH);
			createUser = createUser.Replace("@password", "'" + randomPassword + "'");

			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), createUser, null, true))
			{
				await cmd.ExecuteNonQueryAsync();
			}

			return randomPassword;
		}

		private class ListDatabasesRow
		{
			public string Database { get; set; }
		}

		/// <summary>
		/// Both queries expose the column as Database so the same row type maps them.
		/// string[].Contains compares ordinally, so the exclusions only match exact case.
		/// </summary>
		public async Task<List<string>> ListDatabases()
		{
			var sql = Dialect == DbDialect.MySQL ? "show databases;" : "SELECT name as [Database] FROM master.dbo.sysdatabases;";
			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), sql))
			{
				return (await cmd.ExecuteToResultsAsync<ListDatabasesRow>()).Select(x => x.Database).Where(x => !Exclusions.Contains(x)).ToList();
			}
		}

		private class ListUsersRow
		{
			public string Name { get; set; }
		}
		public async Task<IEnumerable<string>> ListUsers()
		{
			var sql = Dialect == DbDialect.MySQL ? "SELECT User as `Name` FROM mysql.user;" : "SELECT name as [Name] FROM syslogins;";
			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), sql))
			{
				return (await cmd.ExecuteToResultsAsync<ListUsersRow>()).Select(x => x.Name);
			}
		}

		/// <summary>
		/// Doubles single quotes for both dialects; MySQL also treats backslash as an escape, so
		/// O'Re\x becomes O''Re\\x there.
		/// </summary>
		public string DbEscapeString(string s)
		{
			var escaped = s.Replace("'", "''");
			if (Dialect == DbDialect.MySQL)
			{
				escaped = escaped.Replace("\\", "\\\\");
			}

			return escaped;
		}

		public async Task SaveSettings(Dictionary<string, string> settings)
		{
			foreach (var setting in settings)
			{
				DbEscapeString(setting.Value);

				var select = Dialect == DbDialect.MySQL ?
					"insert into valdero_OnPremSetting(SettingKey, SettingValue) values (@key, @val) on duplicate key update SettingValue = @val, ModifiedOn = CURRENT_TIMESTAMP; " :
					@"update valdero_OnPremSetting set SettingValue = @val, ModifiedOn = CURRENT_TIMESTAMP where SettingKey = @key;
if @@rowcount = 0 insert into valdero_OnPremSetting(SettingKey, SettingValue) values (@key, @val)
";

				using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), select, new Params { { "key", setting.Key }, { "val", setting.Value } }))
				{
					await cmd.ExecuteNonQueryAsync();
				}
			}
		}

		private class SettingsRow
		{
			public string SettingKey { get; set; }
			public string SettingValue { get; set; }
		}

		public async Task<IEnumerable<KeyValuePair<string, string>>> LoadSettings()
		{
			var select = $"SELECT SettingKey, SettingValue FROM valdero_OnPremSetting";
			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), select))
			{
				return (await cmd.ExecuteToResultsAsync<SettingsRow>()).Select(x => new KeyValuePair<string, string>(x.SettingKey, x.SettingValue));
			}
		}

		/// <summary>
		/// GetArrayParams creates one named parameter per key, and their names are joined into the
		/// IN list, so each key is bound as a parameter rather than written into the SQL.
		/// </summary>
		public async Task<IEnumerable<KeyValuePair<string, string>>> LoadSettings(IEnumerable<string> settingKeys)
		{
			var parameters = DbUtils.GetArrayParams(settingKeys, "settings");
			var keyParams = string.Join(", ", parameters.Select(c => "@" + c.Key));
			var select = $"SELECT SettingKey, SettingValue FROM valdero_OnPremSetting WHERE SettingKey IN ({keyParams})";
			using (var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), select, parameters, true))
			{
				return (await cmd.ExecuteToResultsAsync<SettingsRow>()).Select(x => new KeyValuePair<string, string>(x.SettingKey, x.SettingValue));
			}
		}
		/// <summary>
		/// Only DbException becomes a failed result; any other exception propagates. The connection
		/// is closed whether or not opening succeeded.
		/// </summary>
		public async Task<DbOperationResult> CheckConnection()
		{
			var connectionString = GetConnectionString();
			var connection = DbUtils.Connect(Dialect, connectionString);
			try
			{
				await connection.RealOpenAsync();
			}
			catch (DbException ex)
			{
				Logger?.Error(ex, "Unable to connect to the server with the specified server type and connection string.");
				return DbOperationResult.Fail(ex);;
			}
			finally
			{
				if (connection.State == ConnectionState.Open) connection.Close();
			}
			return DbOperationResult.Ok;
		}

		/// <summary>
		/// The TrialStartDate IS NULL condition makes repeated calls keep the first date, and the
		/// logged count is the number of rows changed, 0 once the date exists.
		/// </summary>
		public async Task AddTrialDateToUserIfDoesNotExist(Guid id)
		{
			var update = "UPDATE valdero_User set TrialStartDate = @date, IsRpEnterprise = 1 WHERE id = @id AND TrialStartDate IS NULL";
			var cmd = DbUtils.GetCommand(Dialect, GetConnectionString(), update, new Params
			{
				{ "@date", DateTime.UtcNow },
				{ "@id", id }
			});
			using (cmd)
			{
				var result = await cmd.ExecuteNonQueryAsync();
				Logger?.Info($"{nameof(DbManager)} TrialStartDate set for {result} admin");
			}
		}
	}
}
