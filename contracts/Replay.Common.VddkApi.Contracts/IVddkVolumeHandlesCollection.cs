using System;
using System.Collections.Generic;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// The volumes of a disk set; disposing releases them all.
    /// </summary>
    public interface IVddkVolumeHandlesCollection : IEnumerable<IVddkVolumeHandle>, IDisposable
    {
    }
}
