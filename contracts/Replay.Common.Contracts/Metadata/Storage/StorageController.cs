namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A SCSI or IDE controller of a machine; Type is "SCSI" or "IDE".
    /// </summary>
    public class StorageController
    {
        public string Type { get; set; }

        public string Description { get; set; }

        public string DriverName { get; set; }

        public string Manufacturer { get; set; }

        public string Name { get; set; }

        public string PlugAndPlayDeviceId { get; set; }
    }
}
