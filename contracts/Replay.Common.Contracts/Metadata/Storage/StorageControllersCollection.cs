using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A list of StorageController.
    /// </summary>
    public class StorageControllersCollection : Collection<StorageController>
    {
    }
}
