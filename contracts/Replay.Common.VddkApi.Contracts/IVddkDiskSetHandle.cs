using System;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// Disks opened together as one set (VixMntapi); disposing closes the set.
    /// </summary>
    public interface IVddkDiskSetHandle : IDisposable
    {
    }
}
