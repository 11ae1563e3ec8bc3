using System.Diagnostics;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Contracts.Utilities.ProcessRunner
{
    public interface IProcessRunnerFactory
    {
        /// <param name="exceptionOnErrorOutput">Whether any line on the error output makes Wait throw.</param>
        IProcessRunner Create(ProcessStartInfo processStartInfo, IStatusWriter statusWriter, bool exceptionOnErrorOutput);
    }
}
