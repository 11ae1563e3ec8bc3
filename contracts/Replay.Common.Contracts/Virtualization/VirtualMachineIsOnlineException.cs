using System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A machine's configuration cannot change because the machine is not turned off.
    /// </summary>
    [Serializable]
    public class VirtualMachineIsOnlineException : Exception
    {
        public VirtualMachineIsOnlineException(string message)
            : base(message)
        {
        }
    }
}
