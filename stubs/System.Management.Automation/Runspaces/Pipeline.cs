// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Commands run one after another in a runspace; Invoke hands them to the installed
    /// ScriptHost and keeps what it writes to the error stream in Error.
    /// </summary>
    public sealed class Pipeline : IDisposable
    {
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();

        internal Pipeline(Runspace runspace)
        {
            Runspace = runspace;
        }

        public Runspace Runspace { get; }

        public CommandCollection Commands { get; } = new CommandCollection();

        public PipelineReader<object> Error { get; private set; } = new PipelineReader<object>(new object[0]);

        public Collection<PSObject> Invoke()
        {
            if (!Runspace.IsOpen)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }

            var invocation = new ScriptInvocation(Runspace, Commands, _stopping.Token);
            var output = ScriptHost.Require().Invoke(invocation).Select(AsPSObject).ToList();
            Error = new PipelineReader<object>(invocation.Errors.Select(AsPSObject));
            return new Collection<PSObject>(output);
        }

        public void Stop()
        {
            _stopping.Cancel();
        }

        public void Dispose()
        {
            _stopping.Dispose();
        }

        private static PSObject AsPSObject(object item)
        {
            return item as PSObject ?? new PSObject(item);
        }
    }
}
