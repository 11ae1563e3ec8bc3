using System.Collections.Generic;

namespace Replay.Common.Contracts.Storage.Win32Api
{
    /// <summary>
    /// The disk runs a volume occupies, in the order the system gives them.
    /// </summary>
    public interface IVolumeDiskExtents
    {
        IList<IDiskExtent> DiskExtents { get; }
    }
}
