using System;
using System.IO;
using NLog;
using ValdeRo.Config.Utils;

namespace ValdeRo.Utility
{
    /// <summary>
    /// Process-wide logger over NLog. Until Initialize names it after the program, messages go to
    /// the logger named "ValdeRo".
    /// </summary>
    public static class Log
    {
        private static Logger _Logger = LogManager.GetLogger("ValdeRo");

        /// <summary>
        /// Registers the layout renderers that log settings use. A program with no NLog config file
        /// gets one: the console and ${get-log-path}/{name}.log, from Info up.
        /// </summary>
        public static void Initialize(string name)
        {
            NLogLayoutRenderers.RegisterAll();
            if (LogManager.Configuration == null)
            {
                LogManager.Setup().LoadConfiguration(builder =>
                {
                    builder.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole();
                    builder.ForLogger().FilterMinLevel(LogLevel.Info).WriteToFile(Path.Combine("${get-log-path}", name + ".log"));
                });
            }
            _Logger = LogManager.GetLogger(name);
        }

        public static void Error(string message) => _Logger.Error(message);

        public static void Error(Exception ex) => _Logger.Error(ex, ex.Message);

        public static void Error(string message, Exception ex) => _Logger.Error(ex, message);

        public static void Warn(string message) => _Logger.Warn(message);

        public static void Warn(Exception ex) => _Logger.Warn(ex, ex.Message);

        public static void Warn(string message, Exception ex) => _Logger.Warn(ex, message);

        /// <summary>
        /// With arguments the message is a composite format string, as for string.Format.
        /// </summary>
        public static void Info(string message, params object[] args) =>
            _Logger.Info(args.Length == 0 ? message : string.Format(message, args));

        public static void Debug(string message) => _Logger.Debug(message);

        public static void Debug(string message, Exception ex) => _Logger.Debug(ex, message);

        /// <summary>
        /// Logs the exception under an id that the caller can show to the user, so a report can be
        /// matched to its log entry.
        /// </summary>
        public static void LogExceptionWithId(Guid id, Exception ex) => _Logger.Error(ex, "Exception id " + id);
    }
}
