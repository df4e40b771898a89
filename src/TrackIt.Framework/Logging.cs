using System;
using System.Configuration;
using System.Threading;

namespace TrackIt.Utility.Common.Logging
{
    /// <summary>
    /// The category a log entry belongs to.
    /// </summary>
    [Serializable]
    public class LoggingCategory
    {
        private string _name;

        /// <summary>
        /// Creates the category with the given name.
        /// </summary>
        public LoggingCategory(string name)
        {
            _name = name;
        }

        /// <summary>
        /// The name of the category.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }
    }

    /// <summary>
    /// A marker written with timing entries.
    /// </summary>
    [Serializable]
    public class LoggingMarker : LoggingCategory
    {
        /// <summary>
        /// Creates the marker with the given name.
        /// </summary>
        public LoggingMarker(string name) : base(name)
        {
        }
    }

    /// <summary>
    /// The log of the product: one line per entry on standard error, filtered by the LogLevel setting
    /// (Error, Warn, Info or Debug).
    /// </summary>
    public static class Log
    {
        private enum Level
        {
            Error,
            Warn,
            Info,
            Debug
        }

        private static Level? _level;

        private static Level CurrentLevel
        {
            get
            {
                if (!_level.HasValue)
                {
                    Level level;
                    _level = Enum.TryParse(ConfigurationManager.AppSettings["LogLevel"], true, out level) ? level : Level.Info;
                }
                return _level.Value;
            }
        }

        #region Properties
        /// <summary>
        /// Whether Debug entries are written.
        /// </summary>
        public static bool IsDebugLoggingEnabled
        {
            get { return CurrentLevel >= Level.Debug; }
        }

        /// <summary>
        /// Whether Info entries are written.
        /// </summary>
        public static bool IsInfoLoggingEnabled
        {
            get { return CurrentLevel >= Level.Info; }
        }

        /// <summary>
        /// Whether timing entries are written for the category.
        /// </summary>
        public static bool IsTimingLoggingEnabledForCategory(LoggingCategory category)
        {
            return IsDebugLoggingEnabled;
        }
        #endregion

        #region Methods
        /// <summary>Writes an error.</summary>
        public static void Error(string format, params object[] args) { Write(Level.Error, "ERROR", null, null, format, args); }
        /// <summary>Writes an error.</summary>
        public static void Error(LoggingCategory category, string format, params object[] args) { Write(Level.Error, "ERROR", category, null, format, args); }
        /// <summary>Writes an error with its exception.</summary>
        public static void Error(Exception exception, string format, params object[] args) { Write(Level.Error, "ERROR", null, exception, format, args); }
        /// <summary>Writes an exception.</summary>
        public static void Error(LoggingCategory category, Exception exception) { Write(Level.Error, "ERROR", category, exception, null); }
        /// <summary>Writes an error with its exception.</summary>
        public static void Error(LoggingCategory category, Exception exception, string format, params object[] args) { Write(Level.Error, "ERROR", category, exception, format, args); }
        /// <summary>Writes a warning.</summary>
        public static void Warn(string format, params object[] args) { Write(Level.Warn, "WARN", null, null, format, args); }
        /// <summary>Writes a warning.</summary>
        public static void Warn(LoggingCategory category, string format, params object[] args) { Write(Level.Warn, "WARN", category, null, format, args); }
        /// <summary>Writes an information.</summary>
        public static void Info(string format, params object[] args) { Write(Level.Info, "INFO", null, null, format, args); }
        /// <summary>Writes an information.</summary>
        public static void Info(LoggingCategory category, string format, params object[] args) { Write(Level.Info, "INFO", category, null, format, args); }
        /// <summary>Writes an information whatever the level.</summary>
        public static void InfoForce(string format, params object[] args) { Write(Level.Error, "INFO", null, null, format, args); }
        /// <summary>Writes an information whatever the level.</summary>
        public static void InfoForce(LoggingCategory category, string format, params object[] args) { Write(Level.Error, "INFO", category, null, format, args); }
        /// <summary>Writes a debug entry.</summary>
        public static void Debug(string format, params object[] args) { Write(Level.Debug, "DEBUG", null, null, format, args); }
        /// <summary>Writes a debug entry.</summary>
        public static void Debug(LoggingCategory category, string format, params object[] args) { Write(Level.Debug, "DEBUG", category, null, format, args); }

        /// <summary>
        /// Enters a traced call: returns a running stopwatch while debug logging is enabled, else null.
        /// </summary>
        public static Stopwatch TraceIn(LoggingCategory category, string message = "Enter")
        {
            if (!IsDebugLoggingEnabled)
            {
                return null;
            }
            Write(Level.Debug, "TRACE", category, null, message);
            return new Stopwatch();
        }

        /// <summary>
        /// Leaves a traced call.
        /// </summary>
        public static void TraceOut(LoggingCategory category, Stopwatch stopwatch)
        {
            TraceOut(stopwatch, category + " Leave");
        }

        /// <summary>
        /// Leaves a traced call.
        /// </summary>
        public static void TraceOut(Stopwatch stopwatch, string message)
        {
            if (stopwatch != null)
            {
                Write(Level.Debug, "TRACE", null, null, "{0} ({1:F3} s)", message, stopwatch.ElapsedSeconds());
            }
        }

        /// <summary>
        /// Writes the time a call took.
        /// </summary>
        public static void Timing(LoggingMarker marker, LoggingCategory category, Stopwatch stopwatch, string message)
        {
            Write(Level.Debug, "TIMING", category, null, "[{0}] {1:F3} s {2}", marker, stopwatch.ElapsedSeconds(), message);
        }

        private static void Write(Level level, string label, LoggingCategory category, Exception exception, string format, params object[] args)
        {
            if (level > CurrentLevel)
            {
                return;
            }
            string message = format == null ? "" : (args == null || args.Length == 0 ? format : string.Format(format, args));
            if (exception != null)
            {
                message += " " + TrackIt.Framework.ErrorHandling.ErrorUtility.GetExceptionReport(exception);
            }
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}{4}", DateTime.Now, label, Thread.CurrentThread.ManagedThreadId,
                category == null ? "" : category + ": ", message);
        }
        #endregion
    }

    /// <summary>
    /// The log of configuration and start-up events.
    /// </summary>
    public static class ConfigurationLog
    {
        private static readonly LoggingCategory Category = new LoggingCategory("Configuration");

        /// <summary>Writes an information whatever the level.</summary>
        public static void Info(string message)
        {
            Log.InfoForce(Category, message);
        }

        /// <summary>Writes an error with its exception.</summary>
        public static void Error(Exception exception, string message)
        {
            Log.Error(Category, exception, message);
        }
    }
}
