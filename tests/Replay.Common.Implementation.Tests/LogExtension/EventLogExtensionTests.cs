/*
 * Checks that SafeWriteEntry does not rethrow when EventLog.WriteEntry throws, but writes the
 * failure to Trace. A TextWriterTraceListener captures Trace output into a StringWriter for the
 * assertion, and the finally removes it so later code is not traced into this writer.
 */
using System.Diagnostics;
using System.IO;
using Replay.Common.Implementation.LogExtension;
using Xunit;

namespace Replay.Common.Implementation.Tests.LogExtension
{
    public class EventLogExtensionTests
    {
        [Fact]
        public void AFailedWriteIsLoggedAndSwallowed()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                using (var eventLog = new EventLog())
                {
                    // No Source: EventLog.WriteEntry throws.
                    eventLog.SafeWriteEntry("message", EventLogEntryType.Error, 5);
                    eventLog.SafeWriteEntry("message", EventLogEntryType.Warning);
                }
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // The message and the exception type come out on consecutive lines.
            Assert.Contains("Failed to write entry" + System.Environment.NewLine + "System.ArgumentException", log.ToString());
        }
    }
}
