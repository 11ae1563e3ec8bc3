using Replay.Logging;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.LogExtension
{
    /// <summary>
    /// this class act like an extension to EventLog object in order to handle exceptions wile writing to the event log without using try / catch in the business logic
    /// </summary>
    public static class EventLogExtension
    {
        /// <summary>
        /// The _logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger(); 
        /// <summary>
        /// event log writer with exception handling wile trying to write to the event log (i.e missing permission for a user to write on the event log)
        /// </summary>
        /// <param name="eventLog">the event log</param>
        /// <param name="message">the message</param>
        /// <param name="type">the type</param>
        /// <param name="eventId">the event id</param>
        public static void SafeWriteEntry(this EventLog eventLog, string message, EventLogEntryType type, int eventId)
        {
            // Passes the write as a delegate so every overload shares one catch path. The event id
            // goes to the event log unchanged.
            SafeWriteEntry(() => eventLog.WriteEntry(message, type, eventId));
        }

        /// <summary>
        /// a wrapper for writing logs to the event log in a side effect free manner (consider logging as a side effect as it shouldn't affect the program and silenced all exceptions)
        /// </summary>
        /// <param name="eventLog">the event log that will write the log</param>
        /// <param name="message">the message to write</param>
        /// <param name="type">the log type</param>
        public static void SafeWriteEntry(this EventLog eventLog, string message, EventLogEntryType type)
        {
            // Same as the overload above, but the entry is written without an event id.
            SafeWriteEntry(() => eventLog.WriteEntry(message, type));
        }

        /// <summary>
        /// this wrapper silence all exceptions as writing to the event log should have no affect on the program outcome
        /// </summary>
        /// <param name="writeEntry">the delegate that actually writing to the event log</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw any exceptions")]
        private static void SafeWriteEntry(Action writeEntry)
        {
            // Any exception from the event log, such as a user lacking permission to write to it,
            // is swallowed here so that logging never changes the caller's outcome.
            try
            {
                writeEntry();
            }
            catch (Exception ex)
            {
                // The failure is recorded at debug level only, through the separate logger, and is
                // not rethrown.
                _logger.DebugException(ex, "Failed to write entry");
            }
        }
    }
}
