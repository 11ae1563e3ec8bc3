/*
 * Writes a DiagnosticContext with DataContractSerializer, checks the element names and their order
 * in the XML, and reads the object back.
 */
using System.IO;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Diagnostics.O3EDiagnosticsService;
using Replay.Common.Implementation.Diagnostics.O3EDiagnosticsService;
using Xunit;

namespace Replay.Common.Implementation.Tests.Diagnostics
{
    public class DiagnosticContextTests
    {
        [Fact]
        public void RoundTripsThroughTheDataContractSerializer()
        {
            var serializer = new DataContractSerializer(typeof(DiagnosticContext));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new DiagnosticContext(DiagnosticMonitoredJob.None) { StackTrace = "at X" });

            string xml = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            Assert.Contains("<diagnosticContext", xml);
            // Job is written before stackTrace, and both use camel-case names.
            Assert.Contains("<job>None</job><stackTrace>at X</stackTrace>", xml);
            stream.Position = 0;
            var copy = (DiagnosticContext)serializer.ReadObject(stream);
            Assert.Equal("at X", copy.StackTrace);
            // The shared context for unobserved jobs carries the None job.
            Assert.Equal(DiagnosticMonitoredJob.None, DiagnosticContext.UnobservedJobContext.Job);
        }
    }
}
