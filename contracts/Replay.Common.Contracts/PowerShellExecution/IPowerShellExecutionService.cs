using System.Collections.Generic;
using System.Threading;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// Runs the product's PowerShell scripts from the configured scripts folder.
    /// </summary>
    public interface IPowerShellExecutionService
    {
        void RunPowerShellScriptOnExportedVM(ScriptName scriptName, Dictionary<string, object> parameters, bool ignoreException, CancellationToken cancellationToken);

        void RunPowerShellScriptFromFile(ScriptName scriptName, Dictionary<string, object> parameters, CancellationToken cancellationToken);
    }
}
