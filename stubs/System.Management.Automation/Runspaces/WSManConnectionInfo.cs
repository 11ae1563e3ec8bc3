// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// A WinRM connection; the default one is to this machine.
    /// </summary>
    public sealed class WSManConnectionInfo : RunspaceConnectionInfo
    {
    }
}
