using System;
namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A log provider that uses Log.d from android.util.
    /// </summary>
    public class LogProvider : VALMEBEX.IceLink.LogProvider
    {
        #region Constructors

        /// <summary>
        /// Creates a new instance with a level of Warn.
        /// </summary>
        public LogProvider() :
            this(LogLevel.Warn)
        {

        }

        /// <summary>
        /// Creates a new instance with the given level.
        /// </summary>
        /// <param name="level">The log level.</param>
        public LogProvider(LogLevel level)
        {
            Level = level;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Performs the logic required to reliably output a log event.
        /// </summary>
        /// <param name="logEvent">The log event to output.</param>
        protected override void DoLog(LogEvent logEvent)
        {
            // Messages of up to 2000 characters are logged as one entry. Longer ones are split on
            // "\r\n" only, and empty lines are dropped. A long message with no "\r\n" still goes
            // out as a single entry.
            var textLines = logEvent.Message.Length <= 2000 ? new string[] { logEvent.Message } : logEvent.Message.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var textLine in textLines)
            {
                // Every split line carries the event's timestamp prefix.
                var text = string.Format("{0} {1}", GetPrefixTimestamp(logEvent.Timestamp), textLine);

                if (logEvent.Level == LogLevel.Debug)
                {
                    global::Android.Util.Log.Debug(logEvent.Tag, text);
                }
                else if (logEvent.Level == LogLevel.Info)
                {
                    global::Android.Util.Log.Info(logEvent.Tag, text);
                }
                else if (logEvent.Level == LogLevel.Warn)
                {
                    global::Android.Util.Log.Warn(logEvent.Tag, text);
                }
                else if (logEvent.Level == LogLevel.Error || logEvent.Level == LogLevel.Fatal)
                {
                    global::Android.Util.Log.Error(logEvent.Tag, text);
                }
                else
                {
                    global::Android.Util.Log.Verbose(logEvent.Tag, text);
                }
            }
        }

        #endregion
    }
}
