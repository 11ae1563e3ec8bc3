namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// An MSFT storage object; ObjectId is the bare id (without its class reference wrapper).
    /// </summary>
    public class StorageObject
    {
        public string ObjectId { get; set; }

        public string UniqueId { get; set; }
    }
}
