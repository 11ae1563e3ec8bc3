// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// A command of a pipeline: a cmdlet name, or script text.
    /// </summary>
    public sealed class Command
    {
        public Command(string command)
            : this(command, false)
        {
        }

        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }

        public bool IsScript { get; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }
}
