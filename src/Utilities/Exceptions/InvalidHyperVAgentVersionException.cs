using System;
using Replay.Common.Implementation.Virtualization;

namespace Replay.Common.Implementation.Utilities.Exceptions
{
    /// <summary>
    /// The Hyper-V agent answering on a port is not of the version asked for (or too old to
    /// tell its version), so that port is taken by another agent.
    /// </summary>
    [Serializable]
    public class InvalidHyperVAgentVersionException : Exception
    {
        public InvalidHyperVAgentVersionException()
            : base(VirtualizationLocalization.InvalidHyperVAgentVersion)
        {
        }
    }
}
