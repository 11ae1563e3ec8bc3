using System.Collections.ObjectModel;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    /// <summary>
    /// Represents a collection of <see cref="IVdsDisk"/> objects.
    /// </summary>
    public class VdsDiskCollection : Collection<IVdsDisk>
    {
    }
}
