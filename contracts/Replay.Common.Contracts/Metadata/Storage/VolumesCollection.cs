using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A list of Volume.
    /// </summary>
    public class VolumesCollection : Collection<Volume>
    {
    }
}
