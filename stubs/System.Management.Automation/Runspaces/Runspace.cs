// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// A PowerShell session. It records how it was made (connection, snap-ins, modules, out of
    /// process), so a ScriptHost can see where its commands run.
    /// </summary>
    public sealed class Runspace : IDisposable
    {
        internal Runspace(RunspaceConfiguration runspaceConfiguration, InitialSessionState initialSessionState, RunspaceConnectionInfo connectionInfo, bool isOutOfProcess)
        {
            RunspaceConfiguration = runspaceConfiguration;
            InitialSessionState = initialSessionState;
            ConnectionInfo = connectionInfo;
            IsOutOfProcess = isOutOfProcess;
        }

        public RunspaceConfiguration RunspaceConfiguration { get; }

        public InitialSessionState InitialSessionState { get; }

        /// <summary>
        /// The remote connection, or null for a local runspace.
        /// </summary>
        public RunspaceConnectionInfo ConnectionInfo { get; }

        /// <summary>
        /// Not a PowerShell member: whether the runspace runs in a separate PowerShell process.
        /// </summary>
        public bool IsOutOfProcess { get; }

        internal bool IsOpen { get; private set; }

        public void Open()
        {
            ScriptHost.Require();
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        /// <summary>
        /// A pipeline whose one command is the script text.
        /// </summary>
        public Pipeline CreatePipeline(string command)
        {
            var pipeline = new Pipeline(this);
            pipeline.Commands.Add(new Command(command, true));
            return pipeline;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
