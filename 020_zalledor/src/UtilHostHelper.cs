/*
 * Runs the application's command-line maintenance tools instead of the web server: admin password
 * reset, database create or upgrade, SQL script export, Windows file permission grants, ad-hoc SQL
 * execution and http.sys port conflict resolution. ShouldRunUtils decides from the raw arguments
 * whether this path is taken. Run then picks the root folder, loads configuration into AxConfig,
 * parses the arguments into a UtilAgruments and dispatches a single command. Configuration has to
 * be loaded before dispatch, because the database commands fall back to AxConfig.Current for
 * connection settings and dialect. Missing database settings are asked for on the console, so
 * commands can block waiting for input.
 */
using ValdeRo.Admin;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using ValdeRo.Utils;
using zalledor.Utils;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using NHibernate.Util;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;

namespace zalledor;

public static class UtilHostHelper
{
  /// <summary>
  /// These are the exact tokens that switch startup into utility mode. Option-only flags such as
  /// --user, --port or --verbose are absent, so on their own they never trigger it.
  /// </summary>
  public static readonly string[] UTIL_COMMANDS =
  [
      "--resetpassword",
      "--configuredb",
      "--exportsql",
      "--set-permissions",
      "--sql",
      "--httpsys"
  ];
  /// <summary>
  /// Strips spaces and quote characters from both ends of a token before matching, so a quoted
  /// argument like '--sql' or "--help" still matches.
  /// </summary>
  public static readonly char[] TRIM_SYMBOLS = new[] { ' ', '\'', '"' };

  /// <summary>
  /// Returns true when any argument, after trimming, equals a command token exactly. Array.IndexOf
  /// uses default string equality, so the match is case-sensitive. It also returns true when the
  /// first argument is a help request. Example: "'--configuredb'" trims to --configuredb and
  /// returns true, but --CONFIGUREDB does not.
  /// </summary>
  public static bool ShouldRunUtils(string[] args)
  {
    foreach (var arg in args)
    {
      if (Array.IndexOf(UTIL_COMMANDS, Trim(arg)) >= 0) { return true; }
    }
    return IsHelpRequest(args);
  }
  /// <summary>
  /// The folder that settings files are resolved against. It is set at the start of Run and read by
  /// InitApp and SetPermissions.
  /// </summary>
  private static string _RootPath { get; set; }

  public static async Task Run(string[] args)
  {
    // Outside a debugger, the folder of the running executable is used, so settings are found
    // whatever the working directory is. Under a debugger, the working directory is used instead.
    if (!Debugger.IsAttached)
    {
      var processModule = Process.GetCurrentProcess().MainModule;
      var path = processModule.FileName;
      _RootPath = Path.GetDirectoryName(path);
    }
    else
    {
      _RootPath = Directory.GetCurrentDirectory();
    }
    // Must run before dispatch, since the command handlers read AxConfig.Current.
    InitApp();
    // Parsing runs outside RunCommand's try block. An exception here, such as a value flag given
    // as the last argument where Dequeue throws InvalidOperationException, is therefore not
    // printed by WriteError and leaves Run directly.
    var parsedArgs = ParseParameters(args);
    await RunCommand(parsedArgs);
  }

  /// <summary>
  /// Loads appsettings.json and then customsettings.json from the root folder and installs the
  /// result as AxConfig's config. Both files are optional. Later sources win, so keys in
  /// customsettings.json override the same keys in appsettings.json. A customsettings.json load
  /// error is printed through the error callback. SetPermissions calls this again after writing
  /// missing settings.
  /// </summary>
  private static void InitApp()
  {
    var appSettingsPath = Path.Combine(_RootPath, "appsettings.json");
    var awsSettingsPath = Path.Combine(_RootPath, "customsettings.json");
    var config = new ConfigurationBuilder()
        .AddJsonFile(appSettingsPath, optional: true)
        .AddSafeJsonFile(
            awsSettingsPath,
            optional: true,
            success: null,
            error: ex =>
            {
              WriteError("Unable to load customsettings.json", false, ex);
            })
        .Build();
    AxConfig.Init(config);
  }

  private static void WriteHelpInfo()
  {
    var message = @"usage: zalledor [--help] [--service] [--resetpassword [<new_password>]] 
                   [--configuredb] [--server <server>]
                   [--dbname <name>] [--dialect <SqlServer|MySql>]
                   [--user <db_user>] [--password <password>] [--verbose]
                   [--exportsql <export_path>]
                   [--set-permissions [--user]]
                   [--sql <command>]
                   [--httpsys <reverse>]

DESCRIPTION
        Runs Quaratia Cloud for Business On-Premises. This application will apply 
        the settings from customsettings.json and, if no arguments are specified
        start the web server in console mode.

OPTIONS
        --help
            Displays this message.
        --service
            Runs this application as a windows service. This should be invoked
            from the windows service manager.
        --resetpassword <new_password>
            Resets the password for the private administrative user to the provided value.
        --configuredb
            Either creates or upgrades a db. If the user specified in
            customsettings.json does not have access to modify the database an error
            will be raised. Use the --user and --password flags to override this.
        --exportsql <export_path>
            Export SQL scripts to create the database for Quaratia Cloud. 
            All files will be written to the <export_path> directory. 
            The files should be executed starting with create.sql and 
            then 1-0-0-1.sql, 1-0-0-2.sql, etc
        --server <server>
            Overrides the database server
        --dbname <name>
            Overrides the database (SQL Server) or schema (MySql)
        --dialect <SqlServer|MySql>
            Overrides the database server dialect. This must be MySql or SqlServer
        --user <user>
            Overrides the db user
        --password <password>
            Overrides the password for database user
        --verbose
            Shows verbose output
        --set-permissions
            Sets the proper file system permissions required for Quaratia Cloud. 
            By default, the Network Service account will be granted the necessary permissions.
            You can use the --user flag to specify a different user account if required.
        --sql <command>
            Allow execution of arbitrary sql to the database server and return a formatted response
        --httpsys <reverse>
            Resolves conflicts for same ports usage by http.sys process. Use 'reverse' to restore original http.sys bindings";
    Console.WriteLine(message);
  }

  private static void WriteArgsError(UtilAgruments args)
  {
    Console.ForegroundColor = ConsoleColor.Red;
    Console.WriteLine(args.ErrorMessage);
    Console.ResetColor();
    WriteHelpInfo();
  }

  private static void WriteWarning(string message)
  {
    Console.ForegroundColor = ConsoleColor.Yellow;
    Console.WriteLine(message);
    Console.ResetColor();
  }

  /// <summary>
  /// An access-denied database failure gets the --user/--password hint instead of the red error,
  /// and the error text passed in is not printed. In that case exception details appear only with
  /// --verbose. Otherwise the non-empty message and then the full exception chain are printed in
  /// red.
  /// </summary>
  private static void WriteError(string error, bool verbose = false, Exception exception = null)
  {

    if (IsDbAccessDeniedError(exception))
    {
      if (verbose)
      {
        Console.WriteLine(exception.GetFullExceptionString());
      }
      WriteDbAccessDeniedMessage();
      return;
    }

    Console.ForegroundColor = ConsoleColor.Red;
    if (!string.IsNullOrEmpty(error))
    {
      Console.WriteLine(error);
    }

    if (exception != null)
    {
      Console.WriteLine(exception.GetFullExceptionString());
    }
    Console.ResetColor();
  }

  /// <summary>
  /// Recognises permission failures by provider error number. MySqlException and SqlException are
  /// each checked against their own list, and null or any other exception type counts as not
  /// denied.
  /// </summary>
  private static bool IsDbAccessDeniedError(Exception ex)
  {
    if (ex == null) { return false; }
    if (ex is MySqlException)
    {
      // https://mariadb.com/kb/en/mariadb-error-codes/#mariadb-specific (win from MariaDB)
      var accessDeniedErrors = new[] { 1044, 1045, 1046, 1227, 1698, 3118, 3202, 3630, 3879 };
      var dbException = ex as MySqlException;
      return accessDeniedErrors.Contains(dbException.Number);
    }
    if (ex is SqlException)
    {
      // https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/database-engine-events-and-errors?view=sql-server-ver16#error-codes
      var accessDeniedErrors = new[] { 233, 262, 4060, 10011, 18456 };
      var dbException = ex as SqlException;
      return accessDeniedErrors.Contains(dbException.Number);
    }

    return false;
  }

  private static void WriteDbAccessDeniedMessage()
  {
    var message = @"The specified user does not have permissions to modify the database. 
Please run this command again using the --user and --password flags with a user that has permissions to modify the database schema.";
    WriteWarning(message);
  }

  private static string Trim(string val)
  {
    return val.Trim(TRIM_SYMBOLS);
  }

  /// <summary>
  /// Consumes tokens from a queue from left to right. A help request as the first argument wins,
  /// and nothing else is parsed. Flags are matched case-insensitively through ToLower, but tokens
  /// are not trimmed here as they are in ShouldRunUtils. The first unknown token or bad dialect
  /// stops parsing with Error and ErrorMessage set; flags parsed before it stay set.
  /// </summary>
  private static UtilAgruments ParseParameters(string[] args)
  {
    var ret = new UtilAgruments();
    ret.Help = IsHelpRequest(args);
    if (ret.Help) { return ret; }
    var parameters = new Queue<string>(args);
    while (parameters.Count > 0)
    {
      var val = parameters.Dequeue();
      switch (val.ToLower())
      {
        case "--resetpassword":
          ret.IsResetPassword = true;
          // The value is optional and is taken only if the next token does not begin with --. So
          // '--resetpassword --verbose' leaves NewAdminPassword null, and RunResetPassword prompts
          // for it.
          if (parameters.Count > 0 && !parameters.Peek().StartsWith("--"))
          {
            ret.NewAdminPassword = parameters.Dequeue();
          }
          break;
        case "--configuredb":
          ret.IsConfigureDatabase = true;
          break;
        case "--user":
          // This is a mandatory value: the next token is taken whatever it is, and Dequeue throws
          // if none is left.
          ret.User = parameters.Dequeue();
          break;
        case "--password":
          ret.DbPassword = parameters.Dequeue();
          break;
        case "--server":
          ret.DbServer = parameters.Dequeue();
          break;
        case "--port":
          {
            var port = parameters.Dequeue();
            // A non-numeric port such as 'abc' becomes null, so GetConnectionString falls back to
            // the configured port.
            ret.DbServerPort = int.TryParse(port, out int intPort) ? intPort : null;
          }
          break;
        case "--dbname":
          ret.DbName = parameters.Dequeue();
          break;
        case "--exportsql":
          ret.IsExportSql = true;
          // Unlike --resetpassword, the next token is taken even if it starts with --. With no
          // tokens left, the path is empty and RunExportSql prompts for it.
          ret.ExportPath = parameters.Count > 0
              ? parameters.Dequeue()
              : string.Empty;
          break;
        case "--dialect":
          {
            var drawType = parameters.Dequeue();
            DbDialect dbDialect;
            // Enum.TryParse without ignoreCase matches member names case-sensitively, so MySql is
            // accepted and mysql is rejected.
            if (!Enum.TryParse(drawType, out dbDialect))
            {
              ret.Error = true;
              ret.ErrorMessage = $"ERROR: Unrecognized dialect {drawType}";
              return ret;
            }
            ret.DbDialect = dbDialect;
          }
          break;
        case "--verbose":
          ret.Verbose = true;
          break;
        case "--set-permissions":
          ret.IsSetPermissions = true;
          break;
        case "--sql":
          ret.IsSqlCommand = true;
          // Follows the same rule as --exportsql. An empty command is prompted for by
          // RunSqlCommand.
          ret.SqlCommand = parameters.Count > 0
              ? parameters.Dequeue()
              : string.Empty;
          break;
        case "--httpsys":
          ret.IsHttpSysResolver = true;
          // Any following non-flag token is consumed, but only 'reverse' (in any case) turns on
          // reverse mode. For example, '--httpsys foo' runs the normal resolver.
          if (parameters.Count > 0 && !parameters.Peek().StartsWith("--"))
          {
            var reverseParam = parameters.Dequeue();
            ret.IsReverseHttpSysResolver = reverseParam.Equals("reverse", StringComparison.OrdinalIgnoreCase);
          }
          break;
        case "--rethrow":
          ret.RethrowException = true;
          break;
        default:
          ret.Error = true;
          ret.ErrorMessage = "Unrecognized argument " + val;
          return ret;
      }
    }
    return ret;
  }

  /// <summary>
  /// Only the first argument is checked, after trimming and case-insensitively. So HELP or "'-?'"
  /// count, but '--verbose --help' does not, and an empty argument list is not a help request.
  /// </summary>
  private static bool IsHelpRequest(string[] args)
  {
    if (args.Length == 0)
    {
      return false;
    }

    string[] helpCommands = { "?", "-?", "help", "-help", "--help" };
    return helpCommands.Any(x => x.Equals(Trim(args[0]), StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Dispatches one command in a fixed priority order: help, argument error, reset password,
  /// configure database, export SQL, set permissions, SQL command, then http.sys. If several
  /// command flags are given, only the first in that order runs. With none, the usage text is
  /// printed. Exceptions are printed and swallowed unless --rethrow was passed.
  /// </summary>
  private static async Task RunCommand(UtilAgruments args)
  {
    try
    {
      if (args.Help)
      {
        WriteHelpInfo();
        return;
      }

      if (args.Error)
      {
        WriteArgsError(args);
        return;
      }

      if (args.IsResetPassword)
      {
        await RunResetPassword(args);
        return;
      }
      if (args.IsConfigureDatabase)
      {
        await RunConfigureDatabase(args);
        return;
      }

      if (args.IsExportSql)
      {
        await RunExportSql(args);
        return;
      }

      if (args.IsSetPermissions)
      {
        if (OperatingSystem.IsWindows())
        {
          SetPermissions(args);
        }
        else
        {
          WriteError("Failed to set proper file system permissions. This is only supported on Windows.");
        }

        return;
      }

      if (args.IsSqlCommand)
      {
        await RunSqlCommand(args);
        return;
      }

      if (args.IsHttpSysResolver)
      {
        RunHttpSysResolver(args);
        return;
      }
      WriteHelpInfo();
    }
    catch (Exception ex)
    {
      WriteError("", args.Verbose, ex);
      if (args.RethrowException)
      {
        throw;
      }
    }
  }

  /// <summary>
  /// Reads the admin user's id and email, then loops until a password passes two checks: no leading
  /// or trailing whitespace, and ValidatePassword's rules against that email. The command-line
  /// password is tried first, and each failure warns and reads a replacement from the console.
  /// Example: ' Secret1!' has length 9 but trims to 8, so it triggers the whitespace warning.
  /// </summary>
  private static async Task RunResetPassword(UtilAgruments args)
  {
    Console.WriteLine("Resetting Administrative Password...");
    var connectionString = GetConnectionString(args);
    var dbManager = new DbManager
    {
      Dialect = args.DbDialect ?? AxConfig.Current.DbDialect,
      UserConnectionString = connectionString,
      Logger = null
    };
    var (adminUserId, adminEmail) = await dbManager.GetAdminUser();
    var valid = false;
    string newPassword;
    do
    {
      newPassword = args.NewAdminPassword;
      // A null or empty password skips the whitespace test and is left to ValidatePassword.
      if (!string.IsNullOrEmpty(newPassword) && newPassword.Trim().Length < newPassword.Length)
      {
        WriteWarning(UserActions.GetChangePasswordErrorMessage(RpErrorTypes.TrailingSpaceInPassword, AxConfig.ON_PREM));
      }
      else if (!PasswordGenerator.ValidatePassword(newPassword, adminEmail, false))
      {
        WriteWarning(UserActions.GetChangePasswordErrorMessage(RpErrorTypes.InvalidPasswordComplexity, AxConfig.ON_PREM));
      }
      else
      {
        valid = true;
      }
      if (!valid)
      {
        Console.WriteLine("Please specify password you want to use for the System Admin user [" + adminEmail + "]:");
        // Storing the input back in args makes the next pass check it, and SetAdminPassword later
        // reads the same field.
        args.NewAdminPassword = Console.ReadLine();
      }
    } while (!valid);

    var result = await dbManager.SetAdminPassword(adminEmail, args.NewAdminPassword, adminUserId);

    if (result.Error)
    {
      WriteError(result.Message, args.Verbose);
    }
    else
    {
      Console.WriteLine("The password was successfully applied for user [" + adminEmail + "].");
    }
  }

  /// <summary>
  /// Connects first without a database name so that CreateDatabase can run on the server, then
  /// switches to the full string to read the schema version. A null version gets InitializeSchema;
  /// otherwise UpdateSchema runs. The attached handlers print each statement and operation name,
  /// and rethrow statement errors.
  /// </summary>
  private static async Task RunConfigureDatabase(UtilAgruments args)
  {
    Console.WriteLine("Running Database Configuration Tool...");

    var connectionString = GetConnectionString(
        args,
        out var dialect,
        out var hostname,
        out var port,
        out var db,
        out var user,
        out var password,
        out var extraProps);
    // Uses the same host, port, user, password and extra properties as the full string, but db is
    // null, so the connection is not bound to the database being created.
    var rootConnectionString = DbUtils.BuildConnectionString(dialect, hostname, port, null, user, password, extraProps);
    var dbManager = new DbManager
    {
      Dialect = dialect,
      UserConnectionString = rootConnectionString,
      Logger = null
    };

    Console.WriteLine($"The database latest version is {dbManager.LatestVersion}. Processing scripts...");

    //setup output
    dbManager.StatementExecuted += CurrentCreator_OnStatementExecuted;
    dbManager.StatementError += CurrentCreator_OnStatementError;
    dbManager.DbOperationStarted += OnDbOperationStarted;

    await dbManager.CreateDatabase(db);
    // The database-specific connection is used only after CreateDatabase, since before that the
    // database may not exist.
    dbManager.UserConnectionString = connectionString;
    var version = await dbManager.GetCurrentVersion();
    if (version == null)
    {
      await dbManager.InitializeSchema();
    }
    else
    {
      await dbManager.UpdateSchema();
    }
    dbManager.StatementExecuted -= CurrentCreator_OnStatementExecuted;
    dbManager.StatementError -= CurrentCreator_OnStatementError;
    dbManager.DbOperationStarted -= OnDbOperationStarted;
    Console.WriteLine("The database was successfully configured.");
  }

  /// <summary>
  /// The export path is prompted for if missing. The dialect comes from --dialect, then from config
  /// when a connection string is configured, else from a key press: '0' means MySql and any other
  /// key means SqlServer. Failures are printed here, so --rethrow does not apply to this command.
  /// </summary>
  private static async Task RunExportSql(UtilAgruments args)
  {
    Console.WriteLine("Exporting SQL scripts...");

    if (string.IsNullOrEmpty(args.ExportPath))
    {
      Console.WriteLine("Please specify path for SQL scripts to export");
      args.ExportPath = Console.ReadLine();
    }

    if (args.DbDialect == null)
    {
      var connectionString = AxConfig.Current.GetConnectionString(false);
      var dbSettingsExists = !string.IsNullOrEmpty(connectionString);
      if (!dbSettingsExists)
      {
        Console.WriteLine("Please specify database dialect. 0 for MySql, 1 for SqlServer");
        var key = Console.ReadKey();
        Console.WriteLine();
        args.DbDialect = key.KeyChar == '0' ? DbDialect.MySql : DbDialect.SqlServer;
      }
    }

    var dialect = args.DbDialect ?? AxConfig.Current.DbDialect;
    var dbManager = new DbManager()
    {
      Dialect = dialect
    };
    try
    {
      await dbManager.CollectScriptAsync(args.ExportPath);
      Console.WriteLine("SQL scripts were successfully exported to " + args.ExportPath);
    }
    catch (Exception ex)
    {
      WriteError(ex.GetFullExceptionString());
    }
  }

  /// <summary>
  /// Rethrows the failing statement's exception from inside the event, so the error reaches the
  /// code that raised StatementError instead of being ignored.
  /// </summary>
  private static void CurrentCreator_OnStatementError(object sender, StatementErrorEventArgs e)
  {
    throw e.Exception;
  }

  /// <summary>
  /// Echoes each executed statement. Events whose sender is not a DbManager are ignored.
  /// </summary>
  private static void CurrentCreator_OnStatementExecuted(object sender, StatementEventArgs e)
  {
    var creator = sender as DbManager;
    if (creator == null) { return; }
    Console.WriteLine(e.Statement);
  }

  private static void OnDbOperationStarted(object sender, DbOperationEventArgs e)
  {
    Console.WriteLine("Current Operation: " + e.Name);
  }

  [SupportedOSPlatform("windows")]
  private static string GetNetworkServiceAccountName()
  {
    // Translating the well-known Network Service SID yields the account name as the local system
    // names it, rather than relying on a fixed English name.
    var securityIdentifier = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, domainSid: null);
    if (securityIdentifier.Translate(typeof(NTAccount)) is not NTAccount account)
    {
      throw new InvalidOperationException("Unable to retrieve the Network Service account. Please ensure your system supports this account and you have the necessary permissions.");
    }
    return account.Value;
  }

  [SupportedOSPlatform("windows")]
  private static void SetPermissions(UtilAgruments args)
  {
    var accountName = string.IsNullOrEmpty(args.User)
        ? GetNetworkServiceAccountName()
        : args.User;

    Console.WriteLine("Setting the proper file system permissions for " + accountName + " account...");

    // Missing required settings are written and config is reloaded first, so RootStoragePath below
    // reflects the new file. This must happen before the paths array is built.
    if (AxConfig.ON_PREM && AxConfig.Current.RequiredSettingsMissing)
    {
      var path = Path.Combine(_RootPath, "customsettings.json");
      Console.WriteLine("App required settings are missed. Creating " + path + " file...");
      if (AxSettingsWriter.WriteMissingSettings(path))
      {
        InitApp();
      }
    }

    var paths = new[] {
            AxConfig.Current.RootStoragePath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quaratia", "Share", "logs"),
            Path.Combine(_RootPath, "customsettings.json")
        };
    foreach (var path in paths)
    {
      if (System.IO.File.Exists(path))
      {
        Console.WriteLine("Granting access for file " + path);
        var fileInfo = new FileInfo(path);
        var fileSecurity = fileInfo.GetAccessControl();
        fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(accountName, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        fileInfo.SetAccessControl(fileSecurity);
      }
      else if (Directory.Exists(path))
      {
        Console.WriteLine("Granting access for folder " + path);
        var dirInfo = new DirectoryInfo(path);
        var dirSecurity = dirInfo.GetAccessControl();
        // ContainerInherit plus ObjectInherit with no propagation flags applies the rule to the
        // folder itself and lets subfolders and files inherit it.
        var accessRule = new System.Security.AccessControl.FileSystemAccessRule(
            accountName,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow);
        dirSecurity.AddAccessRule(accessRule);
        dirInfo.SetAccessControl(dirSecurity);
      }
      else
      {
        Console.WriteLine("Unable to grant access for path " + path + ". The path does not exists");
      }
    }
  }

  private static string GetConnectionString(UtilAgruments args)
  {
    var ret = GetConnectionString(args, out _, out _, out _, out _, out _, out _, out _);
    return ret;
  }
  /// <summary>
  /// Merges three sources for each part: arguments win, then values parsed from the configured
  /// connection string. Only when both are empty does it prompt, writing the answer into args for
  /// the ?? merge. Example: config host db1 with no --server gives db1, while --server db2 gives
  /// db2. Extra properties come only from config, which is parsed with the configured dialect even
  /// if --dialect differs.
  /// </summary>
  private static string GetConnectionString(
    UtilAgruments args,
    out DbDialect dialect,
    out string hostname,
    out int? port,
    out string db,
    out string user,
    out string password,
    out IEnumerable<KeyValuePair<string, string>> extraProps)
  {
    var connectionString = AxConfig.Current.GetConnectionString(false);
    var dbSettingsExists = !string.IsNullOrEmpty(connectionString);
    string tempHostname = string.Empty;
    string tempDb, tempUser, tempPassword;
    tempPassword = tempUser = tempDb = tempHostname = string.Empty;
    Dictionary<string, string> tempExtraProps = null;
    int? tempPort = default;
    if (dbSettingsExists)
    {
      DbUtils.ParseConnectionString(connectionString, AxConfig.Current.DbDialect, out tempHostname, out tempPort, out tempDb, out tempUser, out tempPassword, out tempExtraProps);
    }

    // Asks for the dialect only when neither --dialect nor a configured connection string provides
    // one. Key '0' selects MySql and any other key SqlServer.
    if (args.DbDialect == null && !dbSettingsExists)
    {
      Console.WriteLine("Please specify database dialect. 0 for MySql, 1 for SqlServer");
      var key = Console.ReadKey();
      Console.WriteLine();
      args.DbDialect = key.KeyChar == '0' ? DbDialect.MySql : DbDialect.SqlServer;
    }
    if (string.IsNullOrEmpty(args.DbServer) && string.IsNullOrEmpty(tempHostname))
    {
      Console.WriteLine("Please specify database host name");
      args.DbServer = Console.ReadLine();
    }

    if (string.IsNullOrEmpty(args.DbName) && string.IsNullOrEmpty(tempDb))
    {
      Console.WriteLine("Please specify database name");
      args.DbName = Console.ReadLine();
    }

    if (string.IsNullOrEmpty(args.User) && string.IsNullOrEmpty(tempUser))
    {
      Console.WriteLine("Please specify database user");
      args.User = Console.ReadLine();
    }

    if (string.IsNullOrEmpty(args.DbPassword) && string.IsNullOrEmpty(tempPassword))
    {
      Console.WriteLine("Please specify database user password");
      args.DbPassword = Console.ReadLine();
    }

    hostname = args.DbServer ?? tempHostname;
    db = args.DbName ?? tempDb;
    user = args.User ?? tempUser;
    password = args.DbPassword ?? tempPassword;
    dialect = args.DbDialect ?? AxConfig.Current.DbDialect;
    extraProps = tempExtraProps;
    // There is no prompt for the port. Without --port or a configured port it stays null.
    port = args.DbServerPort ?? tempPort;
    var ret = DbUtils.BuildConnectionString(dialect, hostname, port, db, user, password, tempExtraProps);
    return ret;
  }

  /// <summary>
  /// Prints the result as comma-separated lines: a header of double-quoted column names, then one
  /// unquoted line per row. Example: id 1 and name abc print "id","name" and then 1,abc.
  /// </summary>
  private static async Task RunSqlCommand(UtilAgruments args)
  {
    Console.WriteLine("Running Sql command tool...");

    if (string.IsNullOrEmpty(args.SqlCommand))
    {
      Console.WriteLine("Please write SQL command to execute");
      args.SqlCommand = Console.ReadLine();
    }

    var connectionString = GetConnectionString(args);
    var dialect = args.DbDialect ?? AxConfig.Current.DbDialect;
    var dbManager = new DbManager()
    {
      Dialect = dialect,
      UserConnectionString = connectionString,
      Logger = null
    };
    using (var conn = await dbManager.OpenConnection())
    using (var cmd = dbManager.CreateDbCommand(args.SqlCommand, conn))
    using (DbDataReader reader = await DbUtils.RealExecuteReaderAsync(cmd))
    {
      // Only the first result set is read. A statement that returns no rows prints no header, only
      // the success message.
      if (!reader.IsClosed && reader.HasRows)
      {
        var fieldCount = reader.FieldCount;
        var header = string.Empty;
        for (var i = 0; i < fieldCount; i++)
        {
          if (i > 0)
          {
            header += ",";
          }
          header += "\"" + reader.GetName(i) + "\"";
        }
        Console.WriteLine(header);

        while (reader.Read())
        {
          var rowStr = string.Empty;
          for (var i = 0; i < fieldCount; i++)
          {
            if (i > 0)
            {
              rowStr += ",";
            }
            // SQL NULL comes back as DBNull, whose ToString is empty, so nulls appear as nothing
            // between commas.
            rowStr += reader.GetValue(i)?.ToString();
          }
          Console.WriteLine(rowStr);
        }
      }
    }

    Console.WriteLine("SQL command was successfully executed");
  }

  /// <summary>
  /// Runs the resolver, normal or reverse, then always offers a reboot.
  /// </summary>
  private static void RunHttpSysResolver(UtilAgruments args)
  {
    Console.WriteLine("Running Http.sys resolver tool...");
    HttpSysResolver.ResolveHttpSysConflict(args.IsReverseHttpSysResolver);
    RebootPc();
  }

  private static void RebootPc()
  {
    Console.WriteLine("It is required to reboot your PC.");
    Console.WriteLine($"Press 'Y' to reboot your PC or any other key to exit...");
    var key = Console.ReadKey();
    char rebootKey = key.KeyChar;
    // Only Y or y restarts. shutdown /r /t 0 restarts Windows with no delay.
    if (rebootKey.Equals('Y') || rebootKey.Equals('y'))
    {
      ExternalProcessUtil.RunProcess("shutdown", "/r /t 0");
    }
  }
}
