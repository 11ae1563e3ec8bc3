using System;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The Hyper-V agent on a remote host could not be started or reached.
    /// </summary>
    [Serializable]
    public class HyperVExportCannotStartException : Exception
    {
        public HyperVExportCannotStartException(string message)
            : base(message)
        {
        }
    }
}
