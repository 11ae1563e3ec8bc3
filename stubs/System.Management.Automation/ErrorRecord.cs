// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
namespace System.Management.Automation
{
    /// <summary>
    /// An entry of a pipeline's error stream.
    /// </summary>
    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            CategoryInfo = new ErrorCategoryInfo(errorCategory, targetObject, exception);
        }

        public Exception Exception { get; }

        public string FullyQualifiedErrorId { get; }

        public ErrorCategoryInfo CategoryInfo { get; }
    }
}
