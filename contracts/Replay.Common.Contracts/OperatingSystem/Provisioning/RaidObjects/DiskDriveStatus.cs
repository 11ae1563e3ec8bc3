namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// Status of a physical drive as the RAID controller's WMI provider reports it
    /// (LSIESG_DiskDrive.DiskStatus). The provider's numbering is not documented here: the members
    /// are the ones the code names, numbered in order from Unknown = 0.
    /// </summary>
    public enum DiskDriveStatus : ushort
    {
        Unknown = 0,
        Good,
        UnknownDrive,
        BadLun,
        Missing
    }
}
