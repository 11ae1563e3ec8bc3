using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The paths a volume is mounted at (C:\, D:\Mount\Data\).
    /// </summary>
    public class MountPointsCollection : Collection<string>
    {
    }
}
