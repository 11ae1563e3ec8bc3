namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// What GetVolumeInformation tells of a volume.
    /// </summary>
    public class VolumeGeneralInfo
    {
        public string Label { get; set; }

        public string FileSystemName { get; set; }

        public FileSystemFlags FileSystemFlags { get; set; }
    }
}
