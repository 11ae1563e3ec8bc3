using System.Collections.Generic;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// The volumes of a disk set, in the library's order; disposing disposes each.
    /// </summary>
    public class VddkVolumeHandlesCollection : List<IVddkVolumeHandle>, IVddkVolumeHandlesCollection
    {
        public VddkVolumeHandlesCollection(IEnumerable<IVddkVolumeHandle> volumeHandles)
            : base(volumeHandles)
        {
        }

        public void Dispose()
        {
            ForEach(volumeHandle => volumeHandle.Dispose());
        }
    }
}
