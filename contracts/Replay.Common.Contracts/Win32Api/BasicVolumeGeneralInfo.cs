using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// What GetVolumeInformation and GetDriveType tell of a volume, read together.
    /// </summary>
    public class BasicVolumeGeneralInfo
    {
        public VolumeGeneralInfo VolumeGeneralInfo { get; set; }

        public DriveType DriveType { get; set; }
    }
}
