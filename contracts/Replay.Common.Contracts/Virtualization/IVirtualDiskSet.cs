using System;
using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A set of opened virtual disks; disposing closes them.
    /// </summary>
    public interface IVirtualDiskSet : IDisposable
    {
        ICollection<IVirtualDiskVolume> GetVolumes();
    }
}
