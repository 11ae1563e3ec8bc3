using System.Diagnostics;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Contracts.Utilities.ProcessRunner
{
    public interface IProcessRunnerFactory
    {
        /// <param name="exceptionOnErrorOutput">Whether any line on the error output makes Wait throw.</param>
        /// <param name="startProcess">Whether the runner starts the process now; otherwise the caller calls Start.</param>
        IProcessRunner Create(ProcessStartInfo processStartInfo, IStatusWriter statusWriter, bool exceptionOnErrorOutput = false, bool startProcess = false);
    }
}
