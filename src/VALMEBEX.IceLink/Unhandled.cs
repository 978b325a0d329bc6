using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Reports exceptions thrown by application handlers, which the library catches so that they do not end its own work.
    /// </summary>
    public static class Unhandled
    {
        /// <summary>
        /// Logs an exception that an application handler threw, naming where it was caught.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="location">Where it was caught, e.g. "Client -> JoinConference -> OnSuccess".</param>
        public static void LogException(Exception exception, string location)
        {
            // A null exception logs an empty message instead of throwing here.
            Log.Error("Unhandled exception in " + location + ": " + (exception == null ? "" : exception.Message), exception);
        }
    }
}
