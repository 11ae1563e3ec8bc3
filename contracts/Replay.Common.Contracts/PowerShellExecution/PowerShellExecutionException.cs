using System;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// A PowerShell script failed; the inner exception is the failure.
    /// </summary>
    [Serializable]
    public class PowerShellExecutionException : Exception
    {
        public PowerShellExecutionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
