// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace(null, InitialSessionState.CreateDefault(), null, false);
        }

        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace(runspaceConfiguration, null, null, false);
        }

        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace(null, initialSessionState, null, false);
        }

        public static Runspace CreateRunspace(RunspaceConnectionInfo connectionInfo)
        {
            return new Runspace(null, null, connectionInfo, false);
        }

        public static Runspace CreateOutOfProcessRunspace(TypeTable typeTable)
        {
            return new Runspace(null, InitialSessionState.CreateDefault(), null, true);
        }
    }
}
