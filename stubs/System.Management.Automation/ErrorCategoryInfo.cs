// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
namespace System.Management.Automation
{
    public class ErrorCategoryInfo
    {
        private readonly ErrorCategory _category;
        private readonly object _target;
        private readonly Exception _reason;

        internal ErrorCategoryInfo(ErrorCategory category, object target, Exception reason)
        {
            _category = category;
            _target = target;
            _reason = reason;
        }

        /// <summary>
        /// As PowerShell prints it, e.g. "NotSpecified: (x:String) [], IOException".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: ({1}:{2}) [], {3}", _category, _target, _target == null ? string.Empty : _target.GetType().Name, _reason == null ? string.Empty : _reason.GetType().Name);
        }
    }
}
