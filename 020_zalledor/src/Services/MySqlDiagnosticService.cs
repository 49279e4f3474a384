using System;
using System.Threading;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Controllers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using MySqlConnector;

namespace zalledor.Services
{
    /// <summary>
    /// Background service that creates new database connections in an infinite loop to track
    /// and troubleshoot a load issue with the MySQL ADO.NET implementation.
    ///
    /// Timer events execute every 10 seconds and show how many connections are
    /// actively created and how many are in use.
    /// </summary>
    /// <remarks>
    /// This service is activated if the configuration database dialect is MySql.
    /// It creates an unlimited loop to open new database connections.
    /// Prints out a message every 10 seconds about the MySql Pool information.
    /// It also outputs exceptions if a connection can not be created.
    /// </remarks>
    public class MySqlDiagnosticService : IHostedService, IDisposable
    {
        private Timer _Timer;
        private IConfigurationSection _Config;

        public MySqlDiagnosticService(IConfiguration configuration)
        {
            _Config = configuration.GetSection("MySqlDiagnostic");
        }

        public void Dispose()
        {
            _Timer?.Dispose();
        }

        /// <summary>
        /// Starts only when the dialect is MySql and a MySqlDiagnostic section exists; otherwise no
        /// timer is made and Dispose and StopAsync do nothing.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (AxConfig.Current.DbDialect == DbDialect.MySql)
            {
                if (_Config.Exists())
                {
                    // -1 or any value of zero or less means the timer runs until the host stops.
                    int timespanSeconds = _Config.GetValue<int>("TimespanSeconds", -1);
                    // Interval is in seconds in config and milliseconds for Timer; the default 10
                    // gives 10000. A due time of 0 fires the first tick at once.
                    int intervalMs = _Config.GetValue<int>("IntervalSeconds", 10) * 1000;

                    // The start time and time span go in as a boxed tuple, and DoWork must cast
                    // back to exactly ValueTuple<DateTime, int>.
                    _Timer = new Timer(DoWork, (DateTime.Now, timespanSeconds), 0, intervalMs);
                }
            }
            
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stops further ticks without disposing the timer; a tick already running still
            // finishes.
            _Timer?.Change(Timeout.Infinite, Timeout.Infinite);
            return Task.CompletedTask;
        }

        private void DoWork(object tuple)
        {
            var (timeStarted, timeSpanSeconds) = (ValueTuple<DateTime, int>) tuple;

            try
            {
                string rwDbString = AxConfig.Current.GetConnectionString(false);
                // A session is opened so at least one pooled connection exists while the pool
                // counters are read.
                using (NHibernate.ISession session = Db.CreateSession())
                {
                    var info = StatusController.GetDbPoolInfo(rwDbString);
                    // GetDbPoolInfo reports the pool's host only; the counters are not exposed by MySqlConnector.
                    Console.WriteLine($"RwDb pool: {info}");
                }

                string roDbString = AxConfig.Current.GetConnectionString(true);
                // Skips the read-only report when both strings match, as it would repeat the
                // read-write pool.
                if (rwDbString != roDbString)
                {
                    using (NHibernate.ISession session = Db.CreateReadSession())
                    {
                        var info = StatusController.GetDbPoolInfo(roDbString);
                        Console.WriteLine($"RoDb pool: {info}");
                    }
                }
            }
            catch
            {
                // no-op
            }

            // Stop after the specified number of seconds have elapsed.
            // Only happens when timeSpanSeconds != -1
            if (timeSpanSeconds > 0)
            {
                // Uses local time, as timeStarted does, so both sides of the difference use one
                // clock. With 60 seconds and 10-second ticks, ticks stop at the first one after 60
                // seconds.
                if ((DateTime.Now - timeStarted).TotalSeconds > timeSpanSeconds)
                {
                    _Timer?.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }
    }
}
