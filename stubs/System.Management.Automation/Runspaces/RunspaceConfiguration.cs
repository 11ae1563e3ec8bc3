// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Collections.Generic;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// The snap-ins a runspace loads.
    /// </summary>
    public sealed class RunspaceConfiguration
    {
        private readonly List<string> _snapIns = new List<string>();

        private RunspaceConfiguration()
        {
        }

        /// <summary>
        /// Not a PowerShell member: the names of the snap-ins added.
        /// </summary>
        public IList<string> SnapInNames => _snapIns.AsReadOnly();

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        /// <summary>
        /// Adds a snap-in the ScriptHost has; throws ArgumentException, as PowerShell does, for
        /// one that is not installed.
        /// </summary>
        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            var host = ScriptHost.Current;
            if (host == null || !host.HasSnapIn(name))
            {
                throw new ArgumentException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.", nameof(name));
            }

            _snapIns.Add(name);
        }
    }
}
