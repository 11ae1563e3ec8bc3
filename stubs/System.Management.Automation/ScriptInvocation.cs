// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace System.Management.Automation
{
    /// <summary>
    /// Not a PowerShell type: one run handed to ScriptHost.Invoke.
    /// </summary>
    public sealed class ScriptInvocation
    {
        internal ScriptInvocation(Runspace runspace, IList<Command> commands, CancellationToken stopping)
        {
            Runspace = runspace;
            Commands = commands;
            Stopping = stopping;
        }

        public Runspace Runspace { get; }

        public IList<Command> Commands { get; }

        /// <summary>
        /// What the run writes to the error stream (ErrorRecords, as PowerShell does).
        /// </summary>
        public IList<object> Errors { get; } = new List<object>();

        /// <summary>
        /// Cancelled when the pipeline is stopped.
        /// </summary>
        public CancellationToken Stopping { get; }
    }
}
