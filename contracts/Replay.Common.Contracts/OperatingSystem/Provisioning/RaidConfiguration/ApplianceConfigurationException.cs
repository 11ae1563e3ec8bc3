using System;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration
{
    /// <summary>
    /// The appliance model or its RAID layout could not be determined.
    /// </summary>
    public class ApplianceConfigurationException : Exception
    {
        public ApplianceConfigurationException(string message)
            : base(message)
        {
        }
    }
}
