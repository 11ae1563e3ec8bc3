using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning
{
    /// <summary>
    /// RAID levels, e.g. those a new virtual disk can be built with.
    /// </summary>
    public class RaidTypeCollection : Collection<RaidType>
    {
    }
}
