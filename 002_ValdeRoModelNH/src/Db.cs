/*
 * Builds and holds two NHibernate session factories, one on the primary connection and one on the
 * read connection, each created lazily on first access from AxConfig settings. Configure must
 * supply the cache services before the first factory is built, because GetSessionFactory passes
 * them to the post-update and post-delete listeners it installs. Cleanup disposes both factories
 * and resets their flags so the next access builds them again.
 */
using NHibernate;
using System.Configuration;
using System.Reflection;
using NHibernate.Cfg;
using NHibernate.Dialect;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Model.NH.Caching.Services;
using ValdeRo.Config;
using System.Web;
using NHibernate.Cache;
using NHibernate.Event;
using NHibernate.Persister.Collection;

namespace ValdeRo.Model.NH
{
    public static class Db
    {
        public const string ReadOnlyModeParameter = "ReadOnlyMode";

        private static bool _MasterInitialized;
        private static ISessionFactory _MasterDbFactory;

        private static bool _ReadDbInitialized;
        private static ISessionFactory _ReadDbFactory;

        public static CacheUserService _CacheUserService;
        public static CacheSessionService _CacheSessionService;

        public static ISessionFactory MasterDbFactory
        {
            get
            {
                // The flag makes the build run once: if no connection string exists the factory
                // stays null, and later calls return null without retrying until Cleanup resets
                // the flag.
                if (_MasterDbFactory == null && !_MasterInitialized)
                {
                    _MasterDbFactory = GetSessionFactory(false);
                    _MasterInitialized = true;
                }
                return _MasterDbFactory;
            }
        }

        public static ISessionFactory ReadDbFactory
        {
            get
            {
                // Same one-time lazy build as MasterDbFactory, on the read connection.
                if (_ReadDbFactory == null && !_ReadDbInitialized)
                {
                    _ReadDbFactory = GetSessionFactory(true);
                    _ReadDbInitialized = true;
                }
                return _ReadDbFactory;
            }
        }

        /// <summary>
        /// The listeners keep whatever services are set when a factory is built, so calling this
        /// later does not reach factories that already exist.
        /// </summary>
        public static void Configure(CacheUserService cacheUserService, CacheSessionService cacheSessionService)
        {
            _CacheUserService = cacheUserService;
            _CacheSessionService = cacheSessionService;
        }

        private static ISessionFactory GetSessionFactory(bool readOnly)
        {
            var connectionString = AxConfig.Current.GetConnectionString(readOnly: readOnly);
            // No connection string means no factory, and the property then returns null.
            if (string.IsNullOrWhiteSpace(connectionString)) { return null; }

            var configuration = GetNhibernateDbConfig(connectionString, AxConfig.Current.DbDialect, readOnly, AxConfig.Current.Database);

            if (System.Configuration.ConfigurationManager.AppSettings["NHShowSql"] == "true")
            {
                configuration.Properties["show_sql"] = "true";
            }

            // Only the presence of NHibernate_Timeout matters: its value is ignored and the
            // timeout is fixed at 500.
            if (System.Configuration.ConfigurationManager.AppSettings["NHibernate_Timeout"] != null)
            {
                configuration.Properties["command_timeout"] = "500";
            }

            var listener = new CachePostUpdateEventListener(_CacheUserService, _CacheSessionService);
            var postUpdateListeners = new IPostUpdateEventListener[] { listener };

            var listener2 = new CachePostDeleteEventListener(_CacheUserService, _CacheSessionService);
            var postDeleteListeners = new IPostDeleteEventListener[] { listener2 };

            // These assignments replace any configured post-update and post-delete listeners with
            // the two cache listeners.
            configuration.EventListeners.PostUpdateEventListeners = postUpdateListeners;
            configuration.EventListeners.PostDeleteEventListeners = postDeleteListeners;

            configuration.SetInterceptor(new InterceptorBase());

            var sessionFactory = configuration.BuildSessionFactory();
            return sessionFactory;
        }

        public static ISession CreateSession()
        {
            return MasterDbFactory.OpenSession();
        }

        public static ISession CreateReadSession()
        {
            return ReadDbFactory.OpenSession();
        }

        /// <summary>
        /// Clearing both flags lets the next property access build fresh factories; the DB settings
        /// cache in AxConfig is cleared too.
        /// </summary>
        public static void Cleanup()
        {
            _MasterDbFactory?.Dispose();
            _MasterDbFactory = null;
            _MasterInitialized = false;

            _ReadDbFactory?.Dispose();
            _ReadDbFactory = null;
            _ReadDbInitialized = false;

            AxConfig.Current.CleanupDbSettingsCache();
        }

        /// <summary>
        /// Produces the base configuration only, without the listeners, interceptor and SQL logging
        /// that GetSessionFactory adds; a blank connection string returns null.
        /// </summary>
        public static Configuration GetNhibernateDbConfig(string connectionString, DbDialect dbDialect, bool readOnly = false, DatabaseConfig dbConfig = null)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) { return null; }

            var configuration = new Configuration();

            // Without explicit settings, SqlServer selects SqlServerConfig and every other dialect
            // MySqlConfig.
            if (dbConfig is null) 
            { 
                dbConfig = dbDialect == DbDialect.SqlServer ? new SqlServerConfig() : new MySqlConfig(); 
            }

            configuration.Properties["connection.driver_class"] = dbConfig.ConnectionDriver;
            configuration.Properties["connection.connection_string"] = connectionString;
            // The read-only flag, stored as "True" or "False", is passed only when a custom
            // connection provider is configured.
            if (!string.IsNullOrEmpty(dbConfig.ConnectionProvider))
            {
                configuration.Properties.Add(ReadOnlyModeParameter, readOnly.ToString());
                configuration.Properties["connection.provider"] = dbConfig.ConnectionProvider;
            }

            configuration.Properties["dialect"] = dbConfig.NHibernateDialect;
            configuration.Properties["hbm2ddl.keywords"] = "auto-quote";

            if (System.Configuration.ConfigurationManager.AppSettings["NHibernate_Timeout"] != null)
            {
                configuration.Properties["command_timeout"] = "500";
            }

            // Class-derived table names gain the valdero_ prefix; mappings come from the embedded
            // mapping resources of this assembly.
            configuration.SetNamingStrategy(ValdeRoNamingStrategy.Instance);

            configuration.AddAssembly(typeof(Db).Assembly);
            return configuration;
        }
    }
}
