/*
 * Builds and holds two NHibernate session factories, a write factory and a read factory, from the
 * connection strings and database settings in AxConfig.Current plus the SQL display and timeout
 * options in CloudConfig. The constructor creates the cache listeners first and then builds both
 * factories, because every configuration built here attaches those same listener arrays. Rebuild
 * and Dispose work on the two shared factory fields and also clear the settings cache. A factory
 * stays null when its connection string is blank, and CreateSession or CreateReadSession then
 * throws.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Model.NH.Caching.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Event; 

namespace ValdeRo.Model.NH
{
    public class DbSessionFactorySelfContained : IDbSessionFactory, IDisposable
    {
        private readonly IOptionsMonitor<CloudConfig> _Configuration;
        private readonly IPostUpdateEventListener[] _PostUpdateEventListeners;
        private readonly IPostDeleteEventListener[] _PostDeleteEventListeners;
        private readonly ILogger<DbSessionFactorySelfContained> _Logger;

        public DbSessionFactorySelfContained(IOptionsMonitor<CloudConfig> configuration, CacheUserService cacheUserService,
            CacheSessionService cacheSessionService, ILogger<DbSessionFactorySelfContained> logger)
        {
            _Configuration = configuration;
            _Logger = logger;

            // These arrays must be filled before the factories are built below, because
            // GetNHibernateDbConfig assigns them to every configuration it creates.
            _PostUpdateEventListeners = [
                new CachePostUpdateEventListener(cacheUserService, cacheSessionService),
                ];

            _PostDeleteEventListeners = [
                new CachePostDeleteEventListener(cacheUserService, cacheSessionService),
                ];


            // false builds the write factory and true builds the read factory; either one may end
            // up null if its connection string is blank.
            _MasterSessionFactory = GetSessionFactory(false);
            _ReadSessionFactory = GetSessionFactory(true);
        }

        #region IDisposable Support
        public void Dispose()
        {
            _MasterSessionFactory?.Dispose();
            _ReadSessionFactory?.Dispose();
            AxConfig.Current.CleanupDbSettingsCache();
        }
        #endregion

        #region Configuration

        public const string ReadOnlyModeParameter = "ReadOnlyMode";

        #endregion

        public void Rebuild()
        {
            // The settings cache is cleared before both factories are rebuilt, so both builds
            // read the current settings.
            AxConfig.Current.CleanupDbSettingsCache();

            // The write factory is replaced first and the read factory second; each replacement
            // can now be null if its connection string has since become blank.
            _MasterSessionFactory?.Dispose();
            _MasterSessionFactory = GetSessionFactory(false);

            _ReadSessionFactory?.Dispose();
            _ReadSessionFactory = GetSessionFactory(true);
        }

        /// <summary>
        /// Returns null instead of throwing, and logs "read" or "write" so the log shows which
        /// connection is missing; the null surfaces later as an InvalidOperationException from
        /// CreateSession or CreateReadSession.
        /// </summary>
        private ISessionFactory GetSessionFactory(bool readOnly)
        {
            var currentConn = AxConfig.Current.GetConnectionString(readOnly);
            if (string.IsNullOrWhiteSpace(currentConn))
            {
                _Logger.LogWarning("Can't create NHibernate session factory. Connection string for {ReadOnly} database is null or empty.", readOnly ? "read" : "write");
                return null;
            }

            return GetNHibernateDbConfig(currentConn, readOnly).BuildSessionFactory();
        }

        private ISessionFactory _MasterSessionFactory;
        private ISessionFactory _ReadSessionFactory;

        private Configuration GetNHibernateDbConfig(string connectionString, bool readOnly = false)
        {
            var cfg = _Configuration.CurrentValue;
            var current = new Configuration();
            var dbcfg = AxConfig.Current.Database;

            // Without database settings in AxConfig, the dialect from CloudConfig picks the
            // defaults: SqlServer gives SqlServerConfig, and any other value gives MySqlConfig.
            dbcfg ??= (cfg.DbDialect == DbDialect.SqlServer ? new SqlServerConfig() : new MySqlConfig());

            current.Properties["connection.driver_class"] = dbcfg.ConnectionDriver;

            current.Properties["connection.connection_string"] = connectionString;

            // The ReadOnlyMode flag, as "True" or "False", is added only when a custom connection
            // provider is configured, so it travels together with that provider.
            if (!string.IsNullOrEmpty(dbcfg.ConnectionProvider))
            {
                current.Properties.Add(ReadOnlyModeParameter, readOnly.ToString());
                current.Properties["connection.provider"] = dbcfg.ConnectionProvider;
            }

            current.Properties["dialect"] = dbcfg.NHibernateDialect;

            // auto-quote makes NHibernate quote table and column names that are SQL keywords.
            current.Properties["hbm2ddl.keywords"] = "auto-quote";

            if (cfg.NHShowSql)
                current.Properties["show_sql"] = "true";

            // The timeout is written as plain text, so a value of 30 becomes "30".
            if (cfg.NHibernate_Timeout.HasValue)
                current.Properties["command_timeout"] = cfg.NHibernate_Timeout.Value.ToString();

            current.EventListeners.PostUpdateEventListeners = _PostUpdateEventListeners;
            current.EventListeners.PostDeleteEventListeners = _PostDeleteEventListeners;
            current.SetInterceptor(new InterceptorBase());

            current.SetNamingStrategy(ValdeRoNamingStrategy.Instance);

            // Mappings come from the embedded mapping resources of the assembly that contains Db.
            current.AddAssembly(typeof(Db).Assembly);


            return current;
        }

        #region IDbSessionFactory Members
        /// <summary>
        /// Each call opens a new session on the write factory, and the caller owns that session and
        /// must dispose it.
        /// </summary>
        public ISession CreateSession()
        {
            if (_MasterSessionFactory == null)
                throw new InvalidOperationException("Master session factory is not initialized.");
            return _MasterSessionFactory.OpenSession();
        }

        public ISession CreateReadSession()
        {
            if (_ReadSessionFactory == null)
                throw new InvalidOperationException("Read session factory is not initialized.");
            return _ReadSessionFactory.OpenSession();
        }
        #endregion
    }
}
