// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs commands in a runspace; what they output is what the installed ScriptHost hands back.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        private readonly List<Command> _commands = new List<Command>();

        private PowerShell()
        {
        }

        public Runspace Runspace { get; set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string cmdlet)
        {
            _commands.Add(new Command(cmdlet));
            return this;
        }

        /// <summary>
        /// Binds the parameter to the last command added.
        /// </summary>
        public PowerShell AddParameter(string parameterName, object value)
        {
            _commands[_commands.Count - 1].Parameters.Add(parameterName, value);
            return this;
        }

        /// <summary>
        /// The output as T: objects of type T as they are, PSObjects unwrapped to a base object
        /// of type T, anything else wrapped when T is PSObject.
        /// </summary>
        public Collection<T> Invoke<T>()
        {
            var invocation = new ScriptInvocation(Runspace, _commands, CancellationToken.None);
            var output = new Collection<T>();
            foreach (var item in ScriptHost.Require().Invoke(invocation))
            {
                var psObject = item as PSObject;
                if (item is T)
                {
                    output.Add((T)item);
                }
                else if (psObject != null && psObject.BaseObject is T)
                {
                    output.Add((T)psObject.BaseObject);
                }
                else if (typeof(T) == typeof(PSObject))
                {
                    output.Add((T)(object)new PSObject(item));
                }
                else
                {
                    throw new InvalidCastException("Cannot convert " + item + " to " + typeof(T));
                }
            }

            return output;
        }

        public void Dispose()
        {
        }
    }
}
