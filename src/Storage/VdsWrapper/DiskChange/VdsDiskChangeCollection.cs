namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskChange
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// The changes of one disk, in the order they are to run.
    /// </summary>
    public class VdsDiskChangeCollection : Collection<VdsDiskChange>
    {
    }
}
