// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Collections.Generic;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// The modules a runspace imports when it opens.
    /// </summary>
    public sealed class InitialSessionState
    {
        private readonly List<string> _modules = new List<string>();

        private InitialSessionState()
        {
        }

        /// <summary>
        /// Not a PowerShell member: the names of the modules imported.
        /// </summary>
        public IList<string> ImportedModules => _modules.AsReadOnly();

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public void ImportPSModule(string[] name)
        {
            _modules.AddRange(name);
        }
    }
}
