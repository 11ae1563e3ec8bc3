using System.Collections.Generic;
using System.Threading;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// Runs PowerShell cmdlets and scripts on this machine.
    /// </summary>
    public interface IPowerShellInteractor
    {
        /// <summary>
        /// Runs one cmdlet in a runspace with the Exchange management snap-in and returns the
        /// values of the named properties of its output.
        /// </summary>
        Dictionary<string, object> RunSingleCmdletForExchange(string cmdlet, Dictionary<string, object> parameters, IEnumerable<string> propertiesToGet = null);

        /// <summary>
        /// Runs the script in the file with the parameters bound to it; a failure of the script
        /// comes back as <see cref="PowerShellExecutionException"/>.
        /// </summary>
        void RunPowerShellScriptFromFile(string filePath, Dictionary<string, object> parameters, bool isRunInRemoteRunspace, CancellationToken cancellationToken);
    }
}
