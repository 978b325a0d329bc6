using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Log levels, from the most to the least verbose.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Verbose tracing.
        /// </summary>
        Trace,
        /// <summary>
        /// Debugging details.
        /// </summary>
        Debug,
        /// <summary>
        /// Information.
        /// </summary>
        Info,
        /// <summary>
        /// Warnings.
        /// </summary>
        Warn,
        /// <summary>
        /// Errors.
        /// </summary>
        Error,
        /// <summary>
        /// Fatal errors.
        /// </summary>
        Fatal
    }

    /// <summary>
    /// One logged event.
    /// </summary>
    public class LogEvent
    {
        /// <summary>
        /// Gets when it was logged.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// Gets its level.
        /// </summary>
        public LogLevel Level { get; private set; }

        /// <summary>
        /// Gets its tag.
        /// </summary>
        public string Tag { get; private set; }

        /// <summary>
        /// Gets its message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the exception logged with it, if any.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Creates a log event.
        /// </summary>
        public LogEvent(LogLevel level, string tag, string message, Exception exception)
        {
            // Local time, taken when the event is built.
            Timestamp = DateTime.Now;
            Level = level;
            Tag = tag;
            Message = message;
            Exception = exception;
        }
    }

    /// <summary>
    /// Writes log events somewhere; register it with <see cref="Log.RegisterProvider"/>.
    /// </summary>
    public abstract class LogProvider
    {
        /// <summary>
        /// Gets or sets the lowest level written.
        /// </summary>
        public LogLevel Level { get; set; }

        /// <summary>
        /// Writes the event if its level is high enough.
        /// </summary>
        public void Log(LogEvent logEvent)
        {
            // Compares enum order: a provider at Warn writes Warn, Error and Fatal. Level starts
            // at Trace, the first value, so a new provider writes everything.
            if (logEvent.Level >= Level)
            {
                DoLog(logEvent);
            }
        }

        /// <summary>
        /// Writes the event.
        /// </summary>
        protected abstract void DoLog(LogEvent logEvent);

        /// <summary>
        /// Gets the timestamp prefix of a log line.
        /// </summary>
        protected string GetPrefixTimestamp(DateTime timestamp)
        {
            return timestamp.ToString("yyyy/MM/dd-HH:mm:ss.fff");
        }

        /// <summary>
        /// Gets the whole log line of an event: timestamp, tag, level, message and exception.
        /// </summary>
        protected string GenerateLogLine(LogEvent logEvent)
        {
            var line = string.Format("{0} [{1}] {2} {3}", GetPrefixTimestamp(logEvent.Timestamp), logEvent.Tag, logEvent.Level.ToString().ToUpperInvariant(), logEvent.Message);
            // The exception follows the message on the same line, through its ToString.
            return logEvent.Exception == null ? line : line + " " + logEvent.Exception;
        }
    }

    /// <summary>
    /// The log: events go to every registered provider.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Replaced, never changed in place. Register and Unregister build a new array under the
        /// lock, and Write iterates a snapshot without locking.
        /// </summary>
        private static LogProvider[] _Providers = new LogProvider[0];

        /// <summary>
        /// Gets or sets the tag of logged events.
        /// </summary>
        public static string Tag { get; set; } = "VALMEBEX.IceLink";

        /// <summary>
        /// Registers a provider.
        /// </summary>
        public static void RegisterProvider(LogProvider provider)
        {
            // Serialises changes, so two providers registered at once are both kept.
            lock (typeof(Log))
            {
                var providers = new List<LogProvider>(_Providers);
                // A provider registered twice gets each event twice.
                providers.Add(provider);
                _Providers = providers.ToArray();
            }
        }

        /// <summary>
        /// Removes a registered provider.
        /// </summary>
        public static void UnregisterProvider(LogProvider provider)
        {
            lock (typeof(Log))
            {
                var providers = new List<LogProvider>(_Providers);
                // Removes one occurrence only. Removing a provider that is not registered changes
                // nothing.
                providers.Remove(provider);
                _Providers = providers.ToArray();
            }
        }

        /// <summary>
        /// Gets whether any provider writes verbose events.
        /// </summary>
        public static bool IsVerboseEnabled
        {
            // Only Trace counts as verbose; providers at Debug or higher make this false.
            get { return Array.Exists(_Providers, (p) => p.Level <= LogLevel.Trace); }
        }

        private static void Write(LogLevel level, string message, Exception exception)
        {
            var providers = _Providers;
            // With no providers, no event is built and no timestamp is taken.
            if (providers.Length > 0)
            {
                // All providers get one shared event with one timestamp. Each filters it by its
                // own Level.
                var logEvent = new LogEvent(level, Tag, message, exception);
                foreach (var provider in providers)
                {
                    provider.Log(logEvent);
                }
            }
        }

        /// <summary>
        /// Logs a verbose message.
        /// </summary>
        public static void Verbose(string message)
        {
            // Verbose messages are logged at Trace level.
            Write(LogLevel.Trace, message, null);
        }

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        public static void Debug(string message)
        {
            Write(LogLevel.Debug, message, null);
        }

        /// <summary>
        /// Logs an information message.
        /// </summary>
        public static void Info(string message)
        {
            Write(LogLevel.Info, message, null);
        }

        /// <summary>
        /// Logs a warning.
        /// </summary>
        public static void Warn(string message)
        {
            Write(LogLevel.Warn, message, null);
        }

        /// <summary>
        /// Logs an error.
        /// </summary>
        public static void Error(string message)
        {
            Write(LogLevel.Error, message, null);
        }

        /// <summary>
        /// Logs an error with its exception.
        /// </summary>
        public static void Error(string message, Exception exception)
        {
            Write(LogLevel.Error, message, exception);
        }
    }
}
