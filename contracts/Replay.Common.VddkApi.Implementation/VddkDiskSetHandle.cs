using System;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// Disks opened as one set, by the library's raw handle; disposing closes the set once, as a
    /// disk handle is closed.
    /// </summary>
    public class VddkDiskSetHandle : VddkDiskHandle, IVddkDiskSetHandle
    {
        public VddkDiskSetHandle(IntPtr rawHandle, Action<IntPtr> close)
            : base(null, rawHandle, close)
        {
        }
    }
}
