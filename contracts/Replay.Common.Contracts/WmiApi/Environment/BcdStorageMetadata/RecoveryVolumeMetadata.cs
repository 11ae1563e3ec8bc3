namespace Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata
{
    /// <summary>
    /// The recovery sequence of the boot loader and the device options it uses.
    /// </summary>
    public class RecoveryVolumeMetadata
    {
        public string RecoveryGuid { get; set; }

        public string DeviceOptionsGuid { get; set; }

        public string RecoveryPath { get; set; }

        public string DeviceDiskPath { get; set; }
    }
}
