using System;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning
{
    /// <summary>
    /// A RAID controller, its storage objects or the automount setting could not do what was asked.
    /// </summary>
    public class RaidException : Exception
    {
        public RaidException(string message)
            : base(message)
        {
        }
    }
}
