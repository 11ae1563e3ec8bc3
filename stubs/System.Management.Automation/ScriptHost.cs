// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Collections.Generic;

namespace System.Management.Automation
{
    /// <summary>
    /// Not a PowerShell type: the stand-in's hook for what the real host would do. A test derives
    /// from it and installs it; every pipeline and PowerShell.Invoke then hands its invocation to
    /// Invoke and outputs what Invoke returns. The installed type is also named in an environment
    /// variable, so code running in another AppDomain of the process gets its own instance.
    /// </summary>
    public abstract class ScriptHost
    {
        private const string HostTypeVariable = "STUBS_POWERSHELL_SCRIPT_HOST";

        private static ScriptHost _current;

        /// <summary>
        /// The installed host, or null when none is (PowerShell is then not installed).
        /// </summary>
        public static ScriptHost Current
        {
            get
            {
                var typeName = Environment.GetEnvironmentVariable(HostTypeVariable);
                if (typeName == null)
                {
                    return null;
                }

                if (_current == null || _current.GetType().AssemblyQualifiedName != typeName)
                {
                    _current = (ScriptHost)Activator.CreateInstance(Type.GetType(typeName, true));
                }

                return _current;
            }
        }

        public static void Install<THost>() where THost : ScriptHost, new()
        {
            Environment.SetEnvironmentVariable(HostTypeVariable, typeof(THost).AssemblyQualifiedName);
        }

        public static void Uninstall()
        {
            Environment.SetEnvironmentVariable(HostTypeVariable, null);
            _current = null;
        }

        /// <summary>
        /// Whether the snap-in is registered on this machine; none is unless the host says so.
        /// </summary>
        public virtual bool HasSnapIn(string name)
        {
            return false;
        }

        /// <summary>
        /// Runs the invocation's commands: returns the output objects and adds what goes to the
        /// error stream to invocation.Errors.
        /// </summary>
        public abstract IEnumerable<object> Invoke(ScriptInvocation invocation);

        internal static ScriptHost Require()
        {
            var host = Current;
            if (host == null)
            {
                throw new InvalidOperationException("Windows PowerShell is not available on this machine.");
            }

            return host;
        }
    }
}
