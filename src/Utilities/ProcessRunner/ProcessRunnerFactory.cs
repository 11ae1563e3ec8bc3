using System.Diagnostics;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Implementation.Utilities.ProcessRunner
{
    /// <summary>
    /// Creates runners that stream a process's output lines to a status writer.
    /// </summary>
    public class ProcessRunnerFactory : IProcessRunnerFactory
    {
        public IProcessRunner Create(ProcessStartInfo processStartInfo, IStatusWriter statusWriter, bool exceptionOnErrorOutput = false, bool startProcess = false)
        {
            var runner = new ProcessRunnerEx(processStartInfo, statusWriter) { ExceptionOnErrorOutput = exceptionOnErrorOutput };
            if (startProcess)
            {
                runner.Start();
            }

            return runner;
        }
    }
}
